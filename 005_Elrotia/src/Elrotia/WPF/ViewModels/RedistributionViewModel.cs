/*
 * Backs a dialog that previews moving electrical receivers between panels and groups before
 * anything changes. It is built either from a ready list of moves or from receivers the user
 * selected, for whom it picks a target panel and group and rebuilds the move rows whenever that
 * choice changes. Ticking a row's Apply box calls Recalc. Recalc sends the ticked moves to
 * Redistribution.Preview and refreshes the row errors, group deltas, phase-load text, check text
 * and button text from the result. That result is kept in _preview, which CanApply and Apply read,
 * and Apply passes its valid moves to MainViewModel.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;

namespace Elrotia.WPF.ViewModels;

/// <summary>Диалог: куда вынести оборудование с `Ось` и как распределить остальное (§4.18).</summary>
public partial class RedistributionViewModel : ObservableObject
{
    public MainViewModel Main { get; }
    public string Title { get; }
    /// <summary>
    /// Rows are subscribed to RowChanged in AddRow. RebuildManual unsubscribes them before
    /// clearing, so discarded rows cannot trigger Recalc.
    /// </summary>
    public ObservableCollection<MoveRow> Moves { get; } = new();
    public ObservableCollection<GroupDeltaRow> Groups { get; } = new();

    [ObservableProperty] private string _panelsText = "";
    [ObservableProperty] private string _checksText = "";
    [ObservableProperty] private bool _hasErrors;
    [ObservableProperty] private bool _deleteEmpty;
    [ObservableProperty] private bool _autoPick = true;
    [ObservableProperty] private string _applyText = "Применить";

    /// <summary>Возможные целевые щиты — combobox «Куда выносить» (§4.18.13).</summary>
    public bool ManualTarget => _manualEps != null;
    /// <summary>
    /// Builds a new list from Main.Panels on every read.
    /// </summary>
    public IReadOnlyList<Panel> TargetPanels => Main.Panels.Select(p => p.Model).ToList();

    /// <summary>
    /// Set only by the manual constructor. RebuildManual does nothing while it is null.
    /// </summary>
    private readonly IReadOnlyList<ElectricalReceiver>? _manualEps;
    [ObservableProperty] private Panel? _targetPanel;
    /// <summary>
    /// Index into the target panel's groups sorted by GroupNumber. An index equal to the group
    /// count selects the trailing new-group entry, and -1 means there is no panel.
    /// </summary>
    [ObservableProperty] private int _targetGroupIndex = -1;
    public ObservableCollection<string> TargetGroups { get; } = new();
    private const string NewGroup = "новая группа";
    private RedistributionPreview? _preview;

    public RedistributionViewModel(MainViewModel main,
        IEnumerable<EpMove> moves, string title)
    {
        Main = main;
        Title = title;
        foreach (var m in moves) AddRow(m);
        Recalc();
    }

    /// <summary>Ручной перенос выделенного оборудования (§4.18.13): назначение — щит/группа,
    /// дорешивание идёт по тем же правилам, что авто. <paramref name="selectedInstances"/> —
    /// отмеченные пользователем экземпляры составных ЭП (§4.3В.8): перенесёнными считаются
    /// ровно они (иначе — по канбанам).</summary>
    public RedistributionViewModel(MainViewModel main,
        IReadOnlyList<ElectricalReceiver> eps, Panel? suggest,
        IReadOnlyDictionary<int, IReadOnlyList<int>>? selectedInstances = null)
    {
        Main = main;
        _manualEps = eps;
        _selectedInstances = selectedInstances;
        Title = $"В щит / в группу — ЭП: {eps.Count}";
        // Chooses the panel holding most receivers, taken from the receiver's group, then its
        // panel, then a lookup by PanelId. With three receivers in A and one in B, A wins. Because
        // GroupBy keeps first-seen order and the sort is stable, a tie goes to the panel seen
        // first.
        var own = eps.Select(e => e.PanelGroup?.Panel
                ?? e.Panel ?? TargetPanels.FirstOrDefault(p => p.Id == e.PanelId))
            .Where(p => p != null).GroupBy(p => p!)
            .OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault();
        // Most frequent current group, limited to the chosen panel's groups. Ties go to the lower
        // GroupNumber.
        _suggestGroup = eps.Select(e => e.PanelGroup)
            .Where(g => g != null && (own == null || own.Groups.Contains(g)))
            .GroupBy(g => g!).OrderByDescending(x => x.Count()).ThenBy(x => x.Key.GroupNumber)
            .Select(x => x.Key).FirstOrDefault();
        // Must come last, because the change handler reads _suggestGroup and _selectedInstances
        // and builds the rows. If no panel exists, the value stays null, no rows are built and
        // _preview stays null.
        TargetPanel = own ?? suggest ?? TargetPanels.FirstOrDefault();
    }

    private readonly IReadOnlyDictionary<int, IReadOnlyList<int>>? _selectedInstances;
    private readonly PanelGroup? _suggestGroup;

    partial void OnTargetPanelChanged(Panel? value)
    {
        TargetGroups.Clear();
        if (value != null)
        {
            foreach (var g in value.Groups.OrderBy(x => x.GroupNumber))
                TargetGroups.Add($"гр.{g.GroupNumber}"
                    + (string.IsNullOrWhiteSpace(g.Description) ? "" : " — " + g.Description)
                    + $" ({g.Receivers.Count} ЭП)");
            // Always added last, so its index equals the panel's group count.
            TargetGroups.Add(NewGroup);
        }
        var dsorted = value?.Groups.OrderBy(x => x.GroupNumber).ToList();
        var idx = _suggestGroup != null && dsorted != null
            ? dsorted.IndexOf(_suggestGroup) : -1;
        // If the suggested group is not in this panel, the new-group entry is selected. For a
        // panel with 3 groups, TargetGroups has 4 entries and the index is 3. With no panel, the
        // index is -1.
        TargetGroupIndex = idx >= 0 ? idx : TargetGroups.Count - 1;
        // Called explicitly because an unchanged index raises no change callback.
        RebuildManual();
    }

    partial void OnTargetGroupIndexChanged(int value) => RebuildManual();

    private void RebuildManual()
    {
        if (_manualEps == null || TargetPanel == null) return;
        var ts = TargetPanel.Groups.OrderBy(x => x.GroupNumber).ToList();
        // Both -1 and the new-group index fall outside ts and give no group.
        var tg = TargetGroupIndex >= 0 && TargetGroupIndex < ts.Count ? ts[TargetGroupIndex] : null;
        foreach (var r in Moves) r.PropertyChanged -= RowChanged;
        Moves.Clear();
        foreach (var e in _manualEps)
        {
            // §4.3В.8: отмеченные экземпляры составного ЭП — по отметке, иначе канбаны (null)
            IReadOnlyList<int>? inst;
            // Instances the user marked for this receiver, or null when nothing was marked.
            var picked = _selectedInstances != null
                && _selectedInstances.TryGetValue(e.Id, out inst) ? inst : null;
            // A partial count is passed only when fewer instances than the receiver's Quantity
            // were marked. Quantity 4 with 2 marked gives 2, and all 4 marked gives null.
            int? need = picked != null && e.Quantity > 1 && picked.Count < e.Quantity
                ? picked.Count : null;
            // Without a group, the panel itself is passed as the destination, which covers the
            // new-group case.
            AddRow(new EpMove(e, tg, "выделен на плане",
                tg == null ? TargetPanel : null, need, picked));
        }
        Recalc();
    }

    private void AddRow(EpMove m)
    {
        var r = new MoveRow(m);
        r.PropertyChanged += RowChanged;
        Moves.Add(r);
    }
    /// <summary>
    /// Only Apply changes recalculate. Recalc's own Error writes use a different property name, so
    /// they do not loop back.
    /// </summary>
    private void RowChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == "Apply") Recalc(); }

    public void Recalc()
    {
        // Unticked rows are left out of the preview entirely.
        var moves = Moves.Where(r => r.Apply).Select(r => r.Move).ToList();
        _preview = Redistribution.Preview(Main.Panels.Select(p => p.Model), moves);

        // §4.18.3: «нужная группа занята» — ошибка по этому переносу (строка не отмечается)
        foreach (var r in Moves)
            r.Error = _preview.Checks
                .Where(c => c.Level == CheckLevel.Error && c.Move == r.Move)
                .Select(c => c.Text).FirstOrDefault() ?? "";

        Groups.Clear();
        foreach (var d in _preview.Groups.OrderBy(d => d.Panel.Name)
                                         .ThenBy(d => d.GroupNumber))
            Groups.Add(new GroupDeltaRow(d));

        PanelsText = string.Join("\n", _preview.Panels.Select(p =>
            $"{p.Panel.Name}: L1 {F(p.L1b)} → {F(p.L1a)} · L2 {F(p.L2b)} → {F(p.L2a)} · L3 {F(p.L3b)} → {F(p.L3a)} кВт · " +
            $"небаланс {p.ImbBefore:0} % → {p.ImbAfter:0} %" + Currents(p)));

        ChecksText = string.Join("\n", _preview.Checks.Select(c =>
            (c.Level == CheckLevel.Error ? "✕ " : c.Level == CheckLevel.Warning ? "⚠ " : "• ")
            + c.Text + (c.Level == CheckLevel.Error ? " — не будет применено" : "")));
        HasErrors = _preview.Checks.Any(c => c.Level == CheckLevel.Error);
        // Counts only the moves the preview accepted, so the button text shows how many will
        // actually be applied.
        ApplyText = _preview.Valid.Count > 0
            ? $"Применить ({_preview.Valid.Count})"
            : "Нечего переносить";
    }

    private static readonly System.Globalization.CultureInfo Ru =
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// Up to two decimals in the Russian culture, so 1.5 prints with a decimal comma.
    /// </summary>
    private static string F(double v) => v.ToString("0.##", Ru);

    /// <summary>§4.17.1: те же токи, что в главном расчёте (одна ф-я PhaseCurrent) —
    /// считаются ПОСЛЕ переноса и в кВт распределении (shareAfter).</summary>
    private static string Currents(PanelDelta p)
    {
        // The average uses the loads before the move, while the printed currents use the phase
        // loads after it.
        var avg = (p.L1b + p.L2b + p.L3b) / 3;
        string I(double kw) => PhaseImbalance.PhaseCurrent(
            p.Panel.SymmetricCurrentA, kw, avg, p.ShareAfter).ToString("0.0", Ru);
        // Returns empty for a single-phase panel, a non-positive symmetric current, or an average
        // load of zero or less.
        if (!p.Panel.IsThreePhase || p.Panel.SymmetricCurrentA <= 0 || avg <= 0) return "";
        return $" · ≈ IL1 {I(p.L1a)} · IL2 {I(p.L2a)} · IL3 {I(p.L3a)} А" +
               $" · порог {p.Panel.PhaseImbalanceLimitPercent:0} % (СП 4.04.04 п. 9.6.6)";
    }

    /// <summary>
    /// False when there is no preview yet or it holds no valid moves.
    /// </summary>
    public bool CanApply => _preview?.Valid?.Count > 0;

    /// <summary>§4.18.13: чем именно заблокировано применение — диагностика кнопки.</summary>
    public string NothingToApplyReason
    {
        get
        {
            if (!Moves.Any(r => r.Apply))
                return "Не отмечено ни одного переноса (галочки в списке).";
            // Distinct error texts of ticked rows that the preview rejected.
            var hard = Moves.Where(r => r.Apply && r.HasError)
                .Select(r => r.Error).ToList();
            // Ticked rows without errors whose receiver already sits in the destination group.
            var inTarget = Moves
                .Where(r => r.Apply && !r.HasError
                            && r.Move.To != null && r.Move.Receiver.PanelGroup == r.Move.To)
                .Select(r => "поз." + PlanLinker.PositionOf(r.Move.Receiver)).ToList();
            var parts = new List<string>();
            if (inTarget.Count > 0)
                parts.Add("Уже в выбранной группе: " + string.Join(", ", inTarget)
                          + " — переносить нечего. Выберите другую группу.");
            if (hard.Count > 0)
                parts.Add("Нельзя перенести:\n" + string.Join("\n", hard.Distinct()));
            // The sections are separated by a blank line.
            return parts.Count > 0 ? string.Join("\n\n", parts) : "Переносить нечего.";
        }
    }

    /// <summary>
    /// Returns 0 when no preview exists; otherwise returns MainViewModel's result for the valid
    /// moves, the DeleteEmpty flag and the AutoPick flag.
    /// </summary>
    public int Apply() => _preview == null ? 0
        : Main.ApplyRedistribution(_preview.Valid, DeleteEmpty, AutoPick);
}
