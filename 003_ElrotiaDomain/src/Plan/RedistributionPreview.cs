using Elrotia.Domain.Models;

namespace Elrotia.Domain.Plan;

/// <summary>
/// The full result of previewing a redistribution before anything is applied:
/// which moves are valid, the check for each move, the before/after groups,
/// and the per-panel phase/imbalance delta.
/// </summary>
public sealed record RedistributionPreview(
    IReadOnlyList<EpMove> Valid,
    IReadOnlyList<MoveCheck> Checks,
    IReadOnlyList<GroupDelta> Groups,
    IReadOnlyList<PanelDelta> Panels);
