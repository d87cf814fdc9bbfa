/*
 * Rebuilds the checks tab from the main view model's protocol, showing every row that did not pass
 * and counting the failed ones.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Elrotia.Domain.Calculators;

namespace Elrotia.WPF.ViewModels;

/// <summary>Вкладка «Проверки»: протокол расчёта открытого проекта, на виду — всё, что не «норма».</summary>
public partial class ChecksViewModel(MainViewModel main) : ObservableObject
{
    public ObservableCollection<CheckRow> Rows { get; } = new();

    [ObservableProperty] private int _failCount;
    [ObservableProperty] private string _summary = "";

    public void Refresh()
    {
        Rows.Clear();
        IReadOnlyList<CheckRow> all = Array.Empty<CheckRow>();
        // A protocol error is logged, and the tab then shows an empty list instead of throwing.
        try { if (main.HasActiveProject) all = main.BuildProtocol(); }
        catch (Exception ex) { Dbg.Error("Проверки: протокол", ex); }
        foreach (var r in all.Where(r => r.Status != CheckStatus.Pass)) Rows.Add(r);
        // FailCount counts only Fail rows, while Rows also holds the other non-pass statuses.
        FailCount = all.Count(r => r.Status == CheckStatus.Fail);
        Summary = main.HasActiveProject ? Protocol.Summary(all) : "";
    }
}
