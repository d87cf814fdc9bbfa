/*
 * Lets the user pick typical receivers from the shared store and hand them, with quantities, to
 * the main view model. The constructor loads every stored template whose IsIndustrial equals the
 * view model's AddBaseIsProduction flag into _allRows, sorted by name, and fills the group combo.
 * ApplyFilter copies the rows that match the chosen group and search text into the observable
 * _view that the grid shows. Count changes on Row objects and grid selection changes both refresh
 * the counter text through ToInsert. Insert_Click passes the same ToInsert result to
 * AddReceiversFromTemplates and closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;
using Elrotia.WPF.ViewModels;

namespace Elrotia.WPF.Views;

/// <summary>
/// Вставка ЭП из базы ЭП: фильтр по группе и поиск по наименованию,
/// в таблице — кнопка «+1» в строке и ввод количества; нажать «Вставить».
/// </summary>
public partial class InsertReceiversDialog : Window
{
    private readonly MainViewModel _vm;
    private readonly bool _production;
    /// <summary>
    /// Holds every row for the whole dialog; counts live on these objects, so rows hidden by the
    /// filter keep their counts and are still inserted.
    /// </summary>
    private readonly List<Row> _allRows;
    /// <summary>
    /// Visible subset bound to the grid; ApplyFilter clears and refills it rather than replacing
    /// the collection.
    /// </summary>
    private readonly ObservableCollection<Row> _view = new();

    public InsertReceiversDialog(MainViewModel vm, bool forPlan = false)
    {
        InitializeComponent();
        _vm = vm;
        // для плана — тот же словарь ЭП из базы, другие заголовок и кнопка («Новый ЭП на план»)
        if (forPlan)
        {
            Title = "Новый ЭП на план — из базы";
            BtnInsert.Content = "Вставить на план";
        }
        _production = vm.AddBaseIsProduction;
        // The ColKi column is shown only when the production flag is set.
        if (!_production) ColKi.Visibility = Visibility.Collapsed;

        _allRows = Elrotia.Data.TypicalReceiverStore.Shared.All()
            .Where(t => t.IsIndustrial == _production)
            .OrderBy(t => t.Name).Select(t => new Row(t)).ToList();
        // The counter refreshes only on Count changes, not on the Marked notification raised by
        // the same setter.
        foreach (var row in _allRows)
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Row.Count)) UpdateCounter();
            };

        // Id 0 is the "all groups" entry; ApplyFilter treats a selected value of 0 as no group
        // filter, so the initial view shows every row.
        var cats = new List<ReceiverCategory> { new() { Id = 0, Name = "— Все группы —" } };
        cats.AddRange((_production ? Catalogs.Industrial.Concat(Catalogs.FishProcessing) : Catalogs.Building)
            .OrderBy(c => c.Name));
        CmbGroup.ItemsSource = cats;
        CmbGroup.SelectedValue = 0;

        Grid.ItemsSource = _view;
        Grid.SelectionChanged += (_, _) => UpdateCounter();
        ApplyFilter();
        UpdateCounter();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilter();
    private void Filter_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilter();
    private void Filter_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        if (_view == null) return;
        // Any selected value that is not an int also falls back to 0, meaning all groups.
        var gid = CmbGroup.SelectedValue is int i ? i : 0;
        // The search is a trimmed, case-insensitive substring match on DisplayName, e.g. "  pump "
        // matches "Pump unit".
        var q = (TxtSearch?.Text ?? "").Trim();
        IEnumerable<Row> filtered = _allRows;
        if (gid != 0) filtered = filtered.Where(r => r.Tpl.CategoryId == gid);
        if (!string.IsNullOrEmpty(q))
            filtered = filtered.Where(r => r.Tpl.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase));
        _view.Clear();
        foreach (var r in filtered) _view.Add(r);
    }

    private IEnumerable<Row> SelectedRows =>
        Grid.SelectedItems.OfType<Row>();

    /// <summary>Сколько вставится: помеченные в «Кол-во» строки — приоритетнее;
    /// если ничего не помечено — выделенные строки (по одному ЭП на строку).</summary>
    private List<(TypicalReceiver Tpl, int Count)> ToInsert(out bool bySelection)
    {
        // Example: rows with counts 2 and 3 give two entries with bySelection false, and the
        // counter reads positions 2, total 5; with no counts and three selected rows, the result
        // is three entries of count 1 with bySelection true.
        var byCount = _allRows.Where(r => r.Count > 0)
            .Select(r => (r.Tpl, r.Count)).ToList();
        bySelection = byCount.Count == 0;
        return bySelection ? SelectedRows.Select(r => (r.Tpl, 1)).ToList() : byCount;
    }

    private void UpdateCounter()
    {
        if (TxtCounter == null) return;
        var ins = ToInsert(out var sel);
        TxtCounter.Text = ins.Count == 0
            ? "Количество не задано, строки не выделены"
            : sel
                ? $"К вставке — выделенные строки: {ins.Count}, по одному ЭП"
                : $"К вставке: позиций {ins.Count}, всего ЭП {ins.Sum(x => x.Count)}";
    }

    /// <summary>Кнопка «+1» в строке — кол-во этой строки увеличивается на 1.</summary>
    private void PlusRow_Click(object sender, RoutedEventArgs e)
    {
        var row = (sender as FrameworkElement)?.DataContext as Row;
        if (row != null) row.Count++;
    }

    /// <summary>Двойной щелчок по строке (вне ячейки кол-ва) — кол-во строки +1.</summary>
    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double clicks inside the count cell's button or text box are left to those controls, so
        // this handler does not add to their own action.
        if (InCountCell(e.OriginalSource as DependencyObject)) return;
        // SelectedItem is the row that the double click has just selected.
        if (Grid.SelectedItem is Row row) row.Count++;
    }

    /// <summary>Попал ли щелчок в ячейку «Кол-во» (кнопка +1 / поле ввода) — там свои действия.</summary>
    private bool InCountCell(DependencyObject? d)
    {
        // Walks up from the clicked element, using the visual parent for Visual nodes and the
        // logical parent otherwise, and stops at the grid itself, so clicks elsewhere in the row
        // return false.
        while (d != null && d != Grid)
        {
            if (d is ButtonBase or TextBoxBase) return true;
            d = d is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : System.Windows.LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>Кнопка «Выделенным +1» — кол-во каждой выделенной строки +1.</summary>
    private void PlusSelected_Click(object sender, RoutedEventArgs e)
    {
        foreach (var x in Grid.SelectedItems)
            if (x is Row row) row.Count++;
    }

    /// <summary>Очистить «Кол-во» у всех строк (выделение строк не трогает).</summary>
    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Each changed Count raises PropertyChanged, so the counter refreshes once per row that
        // had a nonzero count.
        foreach (var row in _allRows) row.Count = 0;
    }

    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same rule as the counter, so what gets inserted matches the text shown.
        var rows = ToInsert(out _);
        if (rows.Count == 0)
        {
            MessageBox.Show(this, "Нечего вставлять.\n\nУкажите количество у нужных строк («+1» или двойной щелчок по строке) " +
                                   "либо выделите строки в списке (Ctrl/Shift — несколько) — они вставятся по одной.",
                            "Вставка ЭП", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _vm.AddReceiversFromTemplates(rows);
        // Setting DialogResult closes a modally shown window and reports success to the caller.
        DialogResult = true;
    }

    /// <summary>Строка таблицы вставки: ЭП из базы + ввод количества Кол-во.</summary>
    public sealed class Row : INotifyPropertyChanged
    {
        public Row(TypicalReceiver tpl)
        {
            Tpl = tpl;
            // The category name is resolved once; an unknown CategoryId gives an empty string.
            CategoryName = Catalogs.ById(tpl.CategoryId)?.Name ?? "";
        }

        public TypicalReceiver Tpl { get; }
        public string CategoryName { get; }

        private int _count;
        public int Count
        {
            get => _count;
            set
            {
                // Negative input is stored as 0, e.g. -4 becomes 0; an unchanged value raises no
                // notifications.
                var v = value < 0 ? 0 : value;
                if (_count != v)
                {
                    _count = v;
                    OnPropertyChanged();
                    // Marked is derived from the count, so it is announced alongside Count for
                    // bindings.
                    OnPropertyChanged(nameof(Marked));
                }
            }
        }

        /// <summary>Строка «помечена» к вставке (Кол-во &gt; 0).</summary>
        public bool Marked => _count > 0;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies "Count" when this is called from the Count setter without an
        /// argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
