/*
 * Shows the items of a technologists' task in a grid so the user can tick which ones go into the
 * project. The constructor builds one Row per input item, keeps the item's original position in
 * Index, and sorts the rows. Every tick change or bulk action recomputes the counter and enables
 * OK only while at least one row is ticked. On OK, Accepted receives the original indices and
 * cleaned names of the ticked rows, and DialogResult is set to true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Elrotia.Domain.Plan;

namespace Elrotia.WPF.Views;

/// <summary>
/// Импорт ЭП по заданию технологов: отмечаются позиции задания, которые переносятся в проект.
/// Позиции с пометкой «проверить» стоят в начале списка.
/// </summary>
public partial class TxImportDialog : Window
{
    public const string DefaultName = "ЭП по заданию ТХ";

    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private readonly List<Row> _rows;

    public bool PlaceSymbols => ChkPlace.IsChecked == true;

    public bool HideTask => ChkHide.IsChecked == true;

    /// <summary>Отмеченные: позиция задания и наименование.</summary>
    public IReadOnlyList<(int index, string name)> Accepted { get; private set; } = Array.Empty<(int, string)>();

    public TxImportDialog(IReadOnlyList<TxTaskItem> items, string layer, int skipped, int done = 0,
        IReadOnlyList<string>? notes = null)
    {
        InitializeComponent();

        // Index is taken before sorting, so Accepted still points at positions in items after the
        // rows are reordered. Every row starts ticked. Doubt joins notes[i] (used only when notes
        // exists and has an entry at i) followed by the item's own doubts, drops empty parts and
        // separates the rest with "; ". Doubtful looks only at the item's own doubts, so a row
        // with just a note sorts first but is not counted as doubtful. OrderBy on Doubt.Length ==
        // 0 puts false first, so rows with any doubt text lead, then rows are ordered by name
        // ignoring case.
        _rows = items.Select((x, i) => new Row
            {
                Index = i,
                Take = true,
                Name = x.Name.Length > 0 ? x.Name : DefaultName,
                Quantity = x.Quantity,
                Phase = x.PhaseCount,
                Kw = x.PowerKw ?? 0,
                Connect = ConnectText(x.Connect),
                Height = x.HeightM?.ToString("0.##", Ru) ?? "",
                Doubt = string.Join("; ", new[] { notes is not null && i < notes.Count ? notes[i] : null }
                    .Concat(x.Doubts).Where(s => !string.IsNullOrEmpty(s))),
                Doubtful = x.Doubts.Count > 0,
                Raw = x.Raw,
                Position = x.Position ?? "",
                Source = x.NameFromSpec ? "спецификация" : x.Name.Length > 0 ? "задание" : "",
            }).OrderBy(r => r.Doubt.Length == 0).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        Grid.ItemsSource = _rows;

        // Counts the non-empty notes, shown as items changed since the previous transfer.
        var changed = notes?.Count(n => !string.IsNullOrEmpty(n)) ?? 0;
        var fromSpec = items.Count(x => x.NameFromSpec);
        TxtIntro.Text = $"Слой «{layer}»: записей с мощностью — {items.Count}"
            + (changed > 0 ? $" (из них изменено после прошлого переноса — {changed})" : "")
            + (fromSpec > 0 ? $"; наименований из спецификации технологов — {fromSpec}" : "")
            + (done > 0 ? $"; перенесено раньше и не изменилось — {done} (в списке их нет)" : "")
            + (skipped > 0 ? $"; без мощности (не ЭП) пропущено — {skipped}" : "")
            + ". Запись «2х…» идёт в проект одной строкой с суммарной мощностью. "
            + "Чего в задании нет (cos φ, характерная группа) — принимается по умолчанию, правится в проекте.";
        Count();
    }

    /// <summary>
    /// Any enum value not listed, including ones added later, falls back to "не указано".
    /// </summary>
    public static string ConnectText(TxConnect c) => c switch
    {
        TxConnect.Outlet => "розетка",
        TxConnect.Cable => "кабельный вывод",
        TxConnect.Box => "коробка",
        TxConnect.Ceiling => "вывод с потолка",
        _ => "не указано",
    };

    private void Count()
    {
        var took = _rows.Where(r => r.Take).ToList();
        var doubtful = took.Count(r => r.Doubtful);
        // Each ticked row adds Kw times its quantity, with a quantity below 1 treated as 1: Kw 2.5
        // with quantity 0 gives 2.5, and with quantity 3 gives 7.5.
        TxtCounter.Text = took.Count > 0
            ? $"Отмечено: {took.Count} из {_rows.Count}, суммарно {took.Sum(r => r.Kw * Math.Max(1, r.Quantity)).ToString("0.##", Ru)} кВт"
              + (doubtful > 0 ? $"; с пометкой «проверить» — {doubtful}" : "")
            : "Ничего не отмечено";
        BtnOk.IsEnabled = took.Count > 0;
    }

    private void Take_Click(object sender, RoutedEventArgs e) => Count();

    private void All_Click(object sender, RoutedEventArgs e) => SetAll(_ => true);

    /// <summary>
    /// Ticks exactly the rows without doubts of their own and unticks the rest.
    /// </summary>
    private void NoDoubt_Click(object sender, RoutedEventArgs e) => SetAll(r => !r.Doubtful);

    private void SetAll(Func<Row, bool> take)
    {
        // An edit still open in the grid is committed first, so it is written to its Row before
        // the ticks are overwritten.
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        foreach (var r in _rows)
            r.Take = take(r);
        // Row raises no change notifications, so the grid has to be refreshed to redraw the new
        // tick states.
        Grid.Items.Refresh();
        Count();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Commits a name still being edited in a cell so it reaches Accepted; blank names fall
        // back to DefaultName, and other names are trimmed.
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
        Accepted = _rows.Where(r => r.Take)
            .Select(r => (r.Index, string.IsNullOrWhiteSpace(r.Name) ? DefaultName : r.Name.Trim())).ToList();
        DialogResult = true;
    }

    /// <summary>Строка таблицы.</summary>
    public sealed class Row
    {
        public int Index { get; set; }
        public bool Take { get; set; }
        public int Quantity { get; set; }
        public int Phase { get; set; }
        public double Kw { get; set; }
        public bool Doubtful { get; set; }
        public string Name { get; set; } = "";
        public string Connect { get; set; } = "";
        public string Height { get; set; } = "";
        public string Doubt { get; set; } = "";
        public string Position { get; set; } = "";
        public string Source { get; set; } = "";
        public string Raw { get; set; } = "";
    }
}
