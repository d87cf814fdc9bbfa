using Elrotia.Domain.Models;

namespace Elrotia.Domain.Plan;

/// <summary>Move of an electrical receiver to another panel group. When <see cref="Count"/> is set,
/// only that many instances are moved and the rest stay in the original group.</summary>
public sealed record EpMove(
    ElectricalReceiver Receiver,
    PanelGroup To, string Reason,
    Panel? NewGroupIn = null,            // panel in which a new group is created for the move
    int? Count = null,                   // null = all instances
    IReadOnlyList<int>? Instances = null)
{
    public PanelGroup From => Receiver.PanelGroup;
    /// <summary>True when only part of the receiver's quantity is moved.</summary>
    public bool IsPartial => Count is { } c && c < Math.Max(1, Receiver.Quantity);
}

/// <summary>Result of checking a move, with its severity level.</summary>
public sealed record MoveCheck(CheckLevel Level, string Text, EpMove? Move = null);

/// <summary>Predicted values of a group before and after a move.</summary>
public sealed record GroupDelta(
    Panel Panel, int GroupNumber, PanelGroup Group,
    bool IsNew, double KwBefore, double KwAfter, double IBefore, double IAfter,
    int? BreakerBefore, int? BreakerAfter, double? SectionBefore, double? SectionAfter,
    double? DuBefore, double? DuAfter, bool BecomesEmpty)
{
    public bool BreakerChanges => BreakerAfter is not null && BreakerAfter != BreakerBefore;
    public bool SectionChanges => SectionAfter is not null && SectionAfter != SectionBefore;
}
