/*
 * Code-behind for the routes tab. Most buttons forward directly to the plan view model, and each
 * call uses ?. so a click does nothing when no view model is found. Handlers that act on several
 * groups take them from the RouteRow items selected in the grid. Changing the grid selection also
 * selects the matching group in the main view model, keeping the two views aligned.
 */
using System.Windows.Controls;
using Elrotia.Domain.Models;
using Elrotia.WPF.ViewModels;

namespace Elrotia.WPF.Views.Obvovio;

/// <summary>Вкладка «Трассы (ЭП)»: назначение, прокладка, ручные режимы, авто.</summary>
public partial class RoutesTab : UserControl
{
    public RoutesTab() => InitializeComponent();

    /// <summary>
    /// Looked up again on every access, so handlers that use it more than once capture it first
    /// with a pattern.
    /// </summary>
    private PlanInsertViewModel? Vm => ObvovioUi.Vm(this)?.Plan;
    /// <summary>
    /// OfType skips any selected items that are not RouteRow, and ToList makes a snapshot, so later
    /// changes to the selection do not alter the list handed to an event.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<PanelGroup> SelectedGroups()
        => RoutesGrid.SelectedItems.OfType<RouteRow>().Select(r => r.Group).ToList();

    private void Dropdown_Click(object sender, System.Windows.RoutedEventArgs e) => ObvovioUi.Dropdown(sender);
    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reads the plan's SelectedRoute instead of the event arguments, and returns if either it
        // or the view model is missing.
        if (ObvovioUi.Vm(this) is not { } vm || vm.Plan.SelectedRoute is not { } route) return;
        // Searches the groups of every panel for the one whose Model is the route's group and
        // takes the first match, or null if none matches.
        var group = vm.Main.Panels.SelectMany(p => p.Groups).FirstOrDefault(x => x.Model == route.Group);
        // The reference check skips SelectGroup when that group is already the selected one.
        if (group is not null && !ReferenceEquals(vm.Main.SelectedGroup, group)) vm.SelectGroup(group);
    }

    private void RoutesCalc_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.CalcRoutes();
    private void RoutesAccept_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.AcceptRoutes();
    private void RoutesAssign_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        var sel = SelectedGroups();
        // With nothing selected, the user gets a status hint and the assign event is not raised.
        if (sel.Count == 0)
        {
            vm.RouteStatus = "Выберите в таблице группу (или несколько — для общей трассы в коридоре)";
            return;
        }
        vm.AssignRoutesRequested?.Invoke(sel);
    }
    private void RoutesUnassign_Click(object sender, System.Windows.RoutedEventArgs e)
        => Vm?.UnassignRoutesRequested?.Invoke(SelectedGroups());
    private void SessionUndo_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.SessionKey("Отменить");
    private void SessionFinishLine_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.SessionKey("Закончить");
    private void SessionDone_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.SessionKey("Готово");
    private void SessionWalls_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.SessionKey("Стены");
    /// <summary>
    /// The boolean argument is the only thing that separates the two connect modes, as with
    /// AutoRoute below.
    /// </summary>
    private void ConnectScheme_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.Connect(false);
    private void ConnectFree_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.Connect(true);
    private void Cut_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.Cut();
    private void AutoRoute_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.AutoRoute(false);
    private void AutoRoutePanel_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.AutoRoute(true);
    private void BoxPlace_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.PlaceBoxesRequested?.Invoke();
    private void BoxExtra_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.ExtraBoxesRequested?.Invoke();
    private void SegLabels_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.SegmentLabelsRequested?.Invoke();
    private void RouteTag_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.RouteTagRequested?.Invoke();
    private void GroupMap_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.ToggleGroupMap();
    private void Unconnected_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.ToggleUnconnected();
    private void Redistribute_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.Redistribute();
    private void GroupFromRoute_Click(object sender, System.Windows.RoutedEventArgs e) => Vm?.GroupFromRouteRequested?.Invoke();
    private void BoxAuto_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Runs only when a route panel is set; it passes that panel's model and the selected
        // groups, which may be an empty list.
        if (Vm is { RoutePanel: { } panel } vm) vm.AutoBoxesRequested?.Invoke(panel.Model, SelectedGroups());
    }
    private void RoutesRay_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Ray and accept-one act on the single SelectedRoute, not on the grid's multi-selection.
        if (Vm is { SelectedRoute: { } route } vm) vm.RayRequested?.Invoke(route.Group);
    }
    private void AcceptOne_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Vm is { SelectedRoute: { } route } vm) vm.AcceptOnly(route);
    }
}
