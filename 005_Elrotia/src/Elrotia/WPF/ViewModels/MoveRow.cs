/*
 * Wraps an EpMove as a row with an apply flag (on by default) and an error message. The text
 * properties describe the moved receiver, its source and its target.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;

namespace Elrotia.WPF.ViewModels;

/// <summary>Строка окна «Уложить нарисованное в проект»: перенос с отметкой «закинуть».</summary>
public partial class MoveRow : ObservableObject
{
    public MoveRow(EpMove m) { Move = m; }
    public EpMove Move { get; }
    [ObservableProperty] private bool _apply = true;
    [ObservableProperty] private string _error = "";
    /// <summary>
    /// HasError is computed from Error, so it must be raised whenever Error changes.
    /// </summary>
    partial void OnErrorChanged(string value) => OnPropertyChanged(nameof(HasError));
    /// <summary>
    /// Whole moves show "×N" only when Quantity exceeds 1. Partial moves show "Count из Quantity"
    /// instead.
    /// </summary>
    public string EpText => $"поз.{PlanLinker.PositionOf(Move.Receiver)} {Move.Receiver.Name} "
        + $"{Move.Receiver.PowerKw.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"))} кВт"
        + (!Move.IsPartial && Move.Receiver.Quantity > 1 ? $" ×{Move.Receiver.Quantity}" : "")
        + (Move.IsPartial ? $" — {Move.Count} из {Move.Receiver.Quantity} шт. (позиция разделится)" : "");
    /// <summary>
    /// Trim removes the leading space when the group has no panel. With no source group, the text
    /// falls back to the receiver's panel or "не распределён".
    /// </summary>
    public string FromText => Move.From is PanelGroup f ? $"{f.Panel?.Name} гр.{f.GroupNumber}".Trim()
        : Move.Receiver.Panel is { } p ? p.Name + ", без группы" : "не распределён";
    /// <summary>
    /// With no target group, a non-null NewGroupIn means a new group in that panel.
    /// </summary>
    public string ToText => Move.To is PanelGroup t ? $"{t.Panel?.Name} гр.{t.GroupNumber}".Trim()
        : Move.NewGroupIn is { } p ? p.Name + ", новая группа" : "—";
    public string Reason => Move.Reason;
    public bool HasError => Error.Length > 0;
}
