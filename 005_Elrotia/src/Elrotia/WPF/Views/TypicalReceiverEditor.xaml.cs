/*
 * Edits the shared library of typical receiver templates in a grid, filtered by domain (building
 * or production), group and a name search. Changing the domain rebuilds the category column and
 * group filter, then Reload refills the observable row collection from the store. Two flags stop
 * handlers from running while the code itself changes controls: _ready during construction, and
 * _buildingGroups while the group list or the filters are reset. System templates cannot be edited
 * or deleted. Add and Duplicate store a new template, clear the filters, reload and select the new
 * row.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Elrotia.Data;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.WPF.Views;

/// <summary>
/// Редактор библиотеки типовых ЭП. Шаблоны дополняются и редактируются прямо из программы,
/// без сборки: новое оборудование добавляется сразу.
/// </summary>
public partial class TypicalReceiverEditor : Window
{
    /// <summary>
    /// Stays false until the constructor has set the domain, so the SelectionChanged raised by
    /// setting SelectedIndex does nothing, and ApplyDomain runs once, called directly.
    /// </summary>
    private bool _ready;
    private readonly TypicalReceiverStore _store = TypicalReceiverStore.Shared;
    private readonly ObservableCollection<TypicalReceiver> _rows = new();

    public TypicalReceiverEditor(bool production = false)
    {
        InitializeComponent();
        Grid.ItemsSource = _rows;
        // Домен выбирается сразу — окно открывается в той области, из которой его позвали.
        CmbDomain.SelectedIndex = production ? 1 : 0;
        _ready = true;
        ApplyDomain();
    }

    /// <summary>
    /// Index 1 of the domain combo is production; any other index counts as building.
    /// </summary>
    private bool IsProduction => CmbDomain.SelectedIndex == 1;

    private void Domain_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) ApplyDomain();
    }

    private void ApplyDomain()
    {
        // The production domain merges two catalogs, Industrial and FishProcessing, into one list
        // of kinds.
        var cats = (IsProduction
            ? Catalogs.Industrial.Concat(Catalogs.FishProcessing)
            : Catalogs.Building).ToList();

        // «Вид» — одна колонка для осветительных и производственных ЭП: список её значений у шаблона свой.
        ColCategory.ItemsSource = cats;

        // Кри относится только к производственным ЭП — у осветительного он не используется, и колонка уходит.
        if (ColKi != null) ColKi.Visibility = IsProduction ? Visibility.Visible : Visibility.Collapsed;

        BuildGroups(cats);
        Reload();
    }

    private bool _buildingGroups;

    private void BuildGroups(IReadOnlyList<ReceiverCategory> cats)
    {
        // Replacing ItemsSource and SelectedIndex raises Group_Changed; the flag makes those calls
        // skip Reload, because ApplyDomain reloads once afterwards. The entry with Id 0 stands for
        // "all groups".
        _buildingGroups = true;
        var items = new List<ReceiverCategory> { new() { Id = 0, Name = "Все группы" } };
        items.AddRange(cats.OrderBy(c => c.Name));
        CmbGroup.ItemsSource = items;
        CmbGroup.SelectedIndex = 0;
        _buildingGroups = false;
    }

    /// <summary>
    /// Any SelectedValue that is not an int, including a missing combo, gives 0, which Reload
    /// treats as no group filter.
    /// </summary>
    private int SelectedGroupId => CmbGroup?.SelectedValue is int id ? id : 0;

    private void Reload()
    {
        var query = TxtSearch?.Text?.Trim() ?? "";
        var groupId = SelectedGroupId;
        _rows.Clear();

        // Keeps templates of the current domain, the selected group (none when 0) and names
        // containing the query ignoring case, listing system templates before user ones and each
        // part by name.
        var list = _store.All()
            .Where(t => t.IsIndustrial == IsProduction)
            .Where(t => groupId == 0 || t.CategoryId == groupId)
            .Where(t => string.IsNullOrWhiteSpace(query) || t.Name.Contains(query, System.StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => t.IsSystem ? 0 : 1).ThenBy(t => t.Name);
        foreach (var t in list)
            _rows.Add(t);
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        if (_ready && !_buildingGroups) Reload();
    }

    private void Group_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_ready && !_buildingGroups) Reload();
    }

    private void Grid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (e.Row.Item is TypicalReceiver t && t.IsSystem)
            e.Cancel = true;   // эталонные шаблоны не правятся; для своего — «Дублировать» и правка копии
    }

    private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits and system rows are not saved.
        if (e.EditAction != DataGridEditAction.Commit) return;
        if (e.Row.Item is not TypicalReceiver t || t.IsSystem) return;
        // Сохраняем чуть позже: к моменту этого события значение ещё не записано в объект.
        Dispatcher.BeginInvoke(new System.Action(() => _store.Update(t)),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // The defaults depend on the domain: production gets three phases and Ki 0.5, building
        // gets one phase and no Ki.
        var groupId = IsProduction ? 2001 : 14;
        var created = _store.Add(new TypicalReceiver
        {
            Name = "Новый ЭП",
            PowerKw = 1.0,
            Phase = IsProduction ? 3 : 1,
            Cos = 0.85,
            CategoryId = groupId,
            Ki = IsProduction ? 0.5 : null,
        });
        // Filters are cleared before reloading so the new row is in the list when SelectRow looks
        // for it.
        ResetFilters();
        Reload();
        SelectRow(created.Id);
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not TypicalReceiver src)
        {
            MessageBox.Show(this, "Выберите шаблон для копирования.", "Дублировать",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The copy is marked non-system, so it can be edited and deleted, unlike its source.
        var copy = src.Clone();
        copy.Name = src.Name + " (копия)";
        copy.IsSystem = false;
        var created = _store.Add(copy);
        ResetFilters();
        Reload();
        SelectRow(created.Id);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not TypicalReceiver t)
        {
            MessageBox.Show(this, "Выберите шаблон.", "Удалить",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (t.IsSystem)
        {
            MessageBox.Show(this, "Системные шаблоны удалять нельзя. Сделайте копию и правьте её.",
                "Удалить", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this, $"Удалить шаблон «{t.Name}»?", "Удалить",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // The row is removed from the store and from the bound collection directly, without a
            // full Reload.
            _store.Delete(t.Id);
            _rows.Remove(t);
        }
    }

    /// <summary>Новый шаблон попадает в фильтр «Все группы» с пустым поиском — иначе сохранённая строка
    /// могла бы выпасть из вида сразу после SelectRow.</summary>
    private void ResetFilters()
    {
        // Suppresses Search_Changed and Group_Changed while the filters are reset, so only the
        // caller's following Reload runs.
        _buildingGroups = true;
        if (TxtSearch != null) TxtSearch.Text = "";
        if (CmbGroup != null && CmbGroup.Items.Count > 0) CmbGroup.SelectedIndex = 0;
        _buildingGroups = false;
    }

    private void SelectRow(int id)
    {
        var row = _rows.FirstOrDefault(r => r.Id == id);
        // If the row is not in the current list, nothing is selected.
        if (row == null) return;
        Grid.SelectedItem = row;
        Grid.ScrollIntoView(row);
    }
}
