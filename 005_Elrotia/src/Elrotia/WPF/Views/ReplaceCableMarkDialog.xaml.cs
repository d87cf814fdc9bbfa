/*
 * Bulk-replaces the cable mark of groups in the selected panel or in all panels. The constructor
 * fills the source list (a catch-all plus the marks in use), the target list (the catalog) and the
 * scope; every change reruns UpdateInfo to preview the count. OK passes source, target, scope and
 * the repick flag to ReplaceCableMark and closes only if some group changed.
 */
using System.Windows;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;
using Elrotia.WPF.ViewModels;

namespace Elrotia.WPF.Views;

/// <summary>Замена марки кабеля массово (E3): «Заменить марки линий либо вместе с кабелями»
/// — в текущем щите или сразу по всем щитам.</summary>
public partial class ReplaceCableMarkDialog : Window
{
    private const string AnyMark = "— любая —";
    private readonly MainViewModel _vm;

    public ReplaceCableMarkDialog(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;

        var used = vm.Panels.SelectMany(p => p.Groups).Select(g => g.CableType).Distinct().OrderBy(s => s).ToList();
        CmbFrom.ItemsSource = new[] { AnyMark }.Concat(used).ToList();
        // When exactly one mark is in use it is preselected at index 1, just after the catch-all;
        // otherwise the catch-all is selected.
        CmbFrom.SelectedIndex = used.Count == 1 ? 1 : 0;

        var catalog = CableCatalog.All().Select(m => m.Name).ToList();
        CmbTo.ItemsSource = catalog;
        // The target defaults to the first catalog mark not already in use, or to the first
        // catalog entry if every mark is used.
        CmbTo.SelectedItem = catalog.FirstOrDefault(m => !used.Contains(m)) ?? catalog.FirstOrDefault();

        if (vm.SelectedPanel is { } sp)
        {
            RbPanel.Content = "Текущий щит «" + sp.Name + "»";
            RbPanel.IsChecked = true;
        }
        else
        {
            RbPanel.IsEnabled = false;
            RbPanel.Content = "Текущий щит (не выбран)";
            RbAll.IsChecked = true;
        }
        UpdateInfo();
    }

    private string? From =>
        CmbFrom.SelectedItem is string s && s != AnyMark ? s : null;

    private PanelViewModel? Scope =>
        RbPanel.IsChecked == true ? _vm.SelectedPanel : null;

    private void Changed(object sender, RoutedEventArgs e) => UpdateInfo();

    private void UpdateInfo()
    {
        // Returns early if handlers fire while the window is still being built and these controls
        // are not yet assigned.
        if (TxtInfo is null || CmbTo is null) return;
        var to = CmbTo.SelectedItem as string;
        var scope = Scope;
        // Groups already on the target mark are skipped: with any source and target X, groups
        // marked A, X and B give a count of 2.
        var count = (scope?.Groups ?? _vm.Panels.SelectMany(x => x.Groups)).Count(g =>
            (From is null || g.CableType == From) && g.CableType != to);
        TxtInfo.Text = count == 0
            ? "Групп для замены нет."
            : $"Будет изменено групп: {count}. Отмена — Ctrl+Z одним шагом.";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (CmbTo.SelectedItem is not string to) return;
        var (changed, repicked) = _vm.ReplaceCableMark(From, to, Scope, ChkRepick.IsChecked == true);
        if (changed == 0) { TxtInfo.Text = "Групп для замены нет."; return; }
        DialogResult = true;
    }
}
