/*
 * Shows records of one of two built-in reference sections, filtered by industry and search text,
 * and returns the row the user picks as Selected. The section combo drives ApplyRazdel, which
 * swaps the Ki and Kc columns and rebuilds the industry list. After that, every filter change
 * reruns Reload into the grid's collection. The _ready flag suppresses reloads while controls are
 * being set up, so each setup ends with a single Reload.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.WPF.Views;

/// <summary>
/// Выбор записи из зашитых справочников по разделу, отрасли и строке поиска.
/// </summary>
public partial class SpravochnikPickerDialog : Window
{
    private readonly ObservableCollection<SpravochnikRecord> _rows = new();
    private bool _ready;
    private readonly string? _defaultIndustry;

    public SpravochnikPickerDialog(int razdel = 1, string? defaultIndustry = null)
    {
        InitializeComponent();
        _defaultIndustry = defaultIndustry;
        Grid.ItemsSource = _rows;
        // Any razdel other than 2 opens section 1. Setting the index raises Razdel_Changed while
        // _ready is still false, so ApplyRazdel runs only once, from the next lines.
        CmbRazdel.SelectedIndex = razdel == 2 ? 1 : 0;
        _ready = true;
        ApplyRazdel();
    }

    public SpravochnikPickerDialog(SpravochnikKind kind, string? defaultIndustry) : this((int)kind, defaultIndustry) { }

    /// <summary>Выбранная запись.</summary>
    public SpravochnikRecord? Selected { get; private set; }

    private int Razdel => CmbRazdel.SelectedIndex == 1 ? 2 : 1;

    private void Razdel_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) ApplyRazdel();
    }

    private void ApplyRazdel()
    {
        if (ColKi != null) ColKi.Visibility = Razdel == 1 ? Visibility.Visible : Visibility.Collapsed;
        if (ColKc != null) ColKc.Visibility = Razdel == 2 ? Visibility.Visible : Visibility.Collapsed;
        // Refilling the industry combo raises its selection event, and clearing _ready stops that
        // event from reloading before the default industry is chosen.
        _ready = false;
        var industries = new List<string> { "— Все отрасли —" };
        industries.AddRange(IndustrialReference.Industries(Razdel));
        CmbIndustry.ItemsSource = industries;
        // A default industry that is absent from this section's list falls back to index 0, the
        // all-industries entry.
        var i = _defaultIndustry == null ? 0 : industries.FindIndex(s => s == _defaultIndustry);
        CmbIndustry.SelectedIndex = i >= 0 ? i : 0;
        _ready = true;
        Reload();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) { if (_ready) Reload(); }
    private void Filter_Changed(object sender, SelectionChangedEventArgs e) { if (_ready) Reload(); }
    private void Filter_Changed(object sender, TextChangedEventArgs e) { if (_ready) Reload(); }

    private void Reload()
    {
        // Index 0 is the all-industries entry and maps to a null industry filter, which passes
        // every industry to Search.
        var industry = CmbIndustry.SelectedIndex > 0 ? CmbIndustry.SelectedItem as string : null;
        var query = TxtSearch.Text?.Trim() ?? "";
        _rows.Clear();
        foreach (var r in IndustrialReference.Search(Razdel, industry, query))
            _rows.Add(r);
        if (TxtCount != null) TxtCount.Text = $"Записей: {_rows.Count}";
    }

    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Pick();

    private void Pick_Click(object sender, RoutedEventArgs e) => Pick();

    private void Pick()
    {
        if (Grid.SelectedItem is not SpravochnikRecord r)
        {
            MessageBox.Show(this, "Выберите строку справочника.", "Справочник",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Selected = r;
        DialogResult = true;
    }
}

/// <summary>Какой справочник открыть: значение — номер раздела.</summary>
public enum SpravochnikKind { Receiver = 1, AggregateNode = 2 }
