/*
 * A WPF dialog that lists equipment records from reference library 1 for a chosen industry,
 * narrows them by group and search text, and lets the user edit power, phase and count per row
 * before handing the selected rows to the main view model. The constructor picks the industry and
 * then calls LoadIndustry, which rebuilds _all and the group list. ApplyFilter then refills the
 * bound _rows from _all. The count summary is recalculated whenever the grid selection or any
 * row's Count changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;
using Elrotia.WPF.ViewModels;

namespace Elrotia.WPF.Views;

/// <summary>Диалог «Вставка из справочника оборудования»: выбор позиций слева,
/// редактирование Pн/фаз/кол-ва справа, вставка всех заполненных строк
/// через IndustrialReference.Search по встроенным справочным библиотекам.</summary>
public partial class ProductionInsertDialog : Window
{
    private readonly MainViewModel _vm;
    /// <summary>Строки грида (Row — INPC класс, обновлять точечно).</summary>
    private readonly ObservableCollection<Row> _rows = new();
    /// <summary>Текущая выборка по отрасли (без учёта группы и строки поиска).</summary>
    private readonly List<Row> _all = new();
    /// <summary>
    /// Stays false until the constructor has set the initial industry, so the SelectionChanged
    /// raised by that assignment is ignored and LoadIndustry runs only once, explicitly.
    /// </summary>
    private bool _ready;

    public ProductionInsertDialog(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        Grid.ItemsSource = _rows;
        Grid.SelectionChanged += (_, _) => UpdateCount();

        CmbIndustry.ItemsSource = IndustrialReference.Industries(1);
        // An empty project industry gives index 0. A name not in the list makes FindIndex return
        // -1, which the next line also turns into 0.
        int ix = string.IsNullOrEmpty(vm.ProjectIndustry) ? 0
            : IndustrialReference.Industries(1).ToList().FindIndex(s => s == vm.ProjectIndustry);
        CmbIndustry.SelectedIndex = ix >= 0 ? ix : 0;
        _ready = true;
        LoadIndustry();
    }

    private void Industry_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        LoadIndustry();
    }

    private void LoadIndustry()
    {
        string industry = CmbIndustry.SelectedItem as string ?? "";
        _all.Clear();
        foreach (var rec in IndustrialReference.Search(1, industry, null))
        {
            var row = new Row(rec);
            // Lets edits to Count in the grid refresh the summary text. Each industry load creates
            // new Row objects, so these handlers belong only to the current rows.
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Row.Count)) UpdateCount(); };
            _all.Add(row);
        }

        var groups = _all.Select(r => r.Rec.Group).Where(g => !string.IsNullOrWhiteSpace(g))
            .Distinct().OrderBy(g => g).ToList();
        // Index 0 is the placeholder meaning all groups, and ApplyFilter treats any index of 0 or
        // less as no group filter.
        LstGroups.ItemsSource = new[] { "— Все группы —" }.Concat(groups).ToList();
        LstGroups.SelectedIndex = 0;
        ApplyFilter();
    }

    private void Group_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        ApplyFilter();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        ApplyFilter();
    }

    /// <summary>Перебор _all по выбранной группе и подстроке поиска.</summary>
    private void ApplyFilter()
    {
        string? group = LstGroups.SelectedIndex > 0 ? LstGroups.SelectedItem as string : null;
        string q = TxtSearch.Text?.Trim() ?? "";

        // The same collection is cleared and refilled, so the grid's ItemsSource assignment from
        // the constructor stays valid.
        _rows.Clear();
        foreach (var r in _all)
        {
            if (group != null && r.Rec.Group != group) continue;
            // A case-insensitive substring match, so a query "нас" keeps "Насос".
            if (q.Length > 0 && !r.Equipment.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
            _rows.Add(r);
        }
        UpdateCount();
    }

    /// <summary>Выделенные строки грида.</summary>
    private IEnumerable<Row> SelectedRows => Grid.SelectedItems.OfType<Row>();

    private void UpdateCount()
    {
        // Rows with Count 0 are left out. For example, selected rows with counts 2, 0 and 3 give 2
        // positions and 5 in total.
        var active = SelectedRows.Where(r => r.Count > 0).ToList();
        TxtCount.Text = $"Выделено позиций: {active.Count}, всего ЭП: {active.Sum(r => r.Count)}";
    }

    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        // Rows with Power 0 are dropped here, even though UpdateCount still counts them.
        var items = SelectedRows.Where(r => r.Count > 0 && r.Power > 0)
            .Select(r => (r.Rec, r.Power, r.Phase, r.Count)).ToList();
        if (items.Count == 0)
        {
            MessageBox.Show(this, "Выделите оборудование в списке (Ctrl/Shift — несколько). Кол-во по умолчанию 1; укажите Pн.",
                "Вставка из справочника", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _vm.AddSpravochnikReceivers(items);
        // Setting DialogResult closes the dialog, and ShowDialog returns true.
        DialogResult = true;
    }

    /// <summary>Обёртка над записью справочника для редактирования Pн/фаз/кол-ва в гриде.</summary>
    public sealed class Row : System.ComponentModel.INotifyPropertyChanged
    {
        public Row(SpravochnikRecord r) { Rec = r; }

        public SpravochnikRecord Rec { get; }
        public string Equipment => Rec.Equipment;
        public string KiText => Rec.KiText ?? "—";
        public string CosText => Rec.CosText ?? "—";

        private double _power = 1;
        /// <summary>
        /// Negative input is clamped to 0. The event is raised even when the value is unchanged.
        /// </summary>
        public double Power { get => _power; set { _power = value < 0 ? 0 : value; OnPropertyChanged(); } }

        private int _phase = 3;
        /// <summary>
        /// Only 1 is kept as is; any other value, such as 2, is stored as 3.
        /// </summary>
        public int Phase { get => _phase; set { _phase = value == 1 ? 1 : 3; OnPropertyChanged(); } }

        private int _count = 1;
        public int Count { get => _count; set { _count = value < 0 ? 0 : value; OnPropertyChanged(); } }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the property name, so the Count setter raises "Count", which
        /// is the name the handler in LoadIndustry checks for.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}
