using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elrotia.Domain.Models;
using Elrotia.WPF.ViewModels;
using TextBox = System.Windows.Controls.TextBox;

namespace Elrotia.WPF.Views;

// Event wiring for the plan insert dialog. A double-click in the tree inserts.
// Legend rows can be marked with ctrl or shift, and a marked selection can be
// dragged. The routes tab works on the groups selected in its grid.
public partial class PlanInsertView : UserControl
{
    PlanNode? _anchor;            // ctrl+shift anchor
    Point? _dragStart;            // press point awaiting a mouse-move

    public PlanInsertView() => InitializeComponent();

    PlanInsertViewModel? Vm => DataContext as PlanInsertViewModel;

    void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        if (Vm is { } vm)
            vm.Selected = e.NewValue as PlanNode;
    }

    void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FindParent<TreeViewItem>(e.OriginalSource as DependencyObject)?.DataContext is not PlanNode node || Vm is not { } vm)
            return;
        vm.Selected = node;
        vm.Insert(false);
        e.Handled = true;        // don't toggle the expander
    }

    // Mark gestures on the legend: ctrl toggles, shift ranges from the anchor
    // (last marked/clicked row), plain selects. MouseMove then carries the
    // marked rows onto the editor as a drag.
    void Tree_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (FindParent<TreeViewItem>(e.OriginalSource as DependencyObject)?.DataContext is not PlanNode node || Vm is not { } vm)
        {
            _dragStart = null;
            return;
        }
        _dragStart = e.GetPosition(Tree);
        var mods = Keyboard.Modifiers;
        if (mods.HasFlag(ModifierKeys.Control))
        {
            // Ctrl+click adds a mark without disturbing what's already marked —
            // seed a mark on the current pick when nothing is marked yet.
            if (vm.Marked.Count == 0 && vm.Selected is { } picked && !ReferenceEquals(picked, node))
                picked.IsMarked = true;
            vm.ToggleMark(node);
            _anchor = node;
            _dragStart = null;
            return;
        }
        if (mods.HasFlag(ModifierKeys.Shift))
        {
            var a = _anchor ?? vm.Selected;
            if (a is not null)
            {
                var rows = vm.Visible().ToList();
                int i = rows.IndexOf(a), j = rows.IndexOf(node);
                if (i >= 0 && j >= 0)
                    vm.Mark(rows.Skip(Math.Min(i, j)).Take(Math.Abs(i - j) + 1), false);
                _dragStart = null; // range selection, not a drag
                return;
            }
        }
        if (!node.IsMarked)
        {
            vm.Mark([node], false);
            _anchor = node;
        }
    }

    // A held pointer that travels far enough starts a drag of whatever is marked.
    void Tree_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart is not { } start || e.LeftButton != MouseButtonState.Pressed || Vm is not { } vm)
            return;
        var pos = e.GetPosition(Tree);
        if (Math.Abs(pos.X - start.X) < SystemParameters.MinimumHorizontalDragDistance * 2
            && Math.Abs(pos.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance * 2)
            return;
        _dragStart = null;
        vm.Drag();
    }

    void Insert_Click(object sender, RoutedEventArgs e) => Vm?.Insert(false);
    void InsertRow_Click(object sender, RoutedEventArgs e) => Vm?.Insert(true);
    void Show_Click(object sender, RoutedEventArgs e) => Vm?.Show();
    void Check_Click(object sender, RoutedEventArgs e) => Vm?.Check();

    void Labels_Click(object sender, RoutedEventArgs e)
        => Vm?.ToggleLabelsRequested?.Invoke();

    // ---- Routes tab.

    // Switch to the routes tab and compute. The first visit to the tab computes
    // in SelectionChanged; later visits and an already shown tab compute directly.
    public void ShowRoutesTab()
    {
        bool computeHere = _routesShown || Tabs.SelectedIndex == 1;
        if (Tabs.SelectedIndex != 1)
            Tabs.SelectedIndex = 1;
        if (computeHere)
            Vm?.CalcRoutes();
    }

    void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.OriginalSource is not TabControl { SelectedIndex: 1 } || _routesShown)
            return;
        if (Vm is not { } vm)
            return;
        _routesShown = true;
        vm.CalcRoutes();
    }
    bool _routesShown;

    IReadOnlyList<PanelGroup> SelectedGroups() =>
        RoutesGrid.SelectedItems.OfType<RouteRow>().Select(r => r.Group).ToList();

    void RoutesCalc_Click(object sender, RoutedEventArgs e) => Vm?.CalcRoutes();
    void RoutesAccept_Click(object sender, RoutedEventArgs e) => Vm?.AcceptRoutes();

    void RoutesAssign_Click(object sender, RoutedEventArgs e)
    {
        var groups = SelectedGroups();
        if (Vm is not { } vm)
            return;
        if (groups.Count == 0)
            vm.RouteStatus = "Выберите в таблице группу (или несколько — для общей трассы в коридоре)";
        else
            vm.AssignRoutesRequested?.Invoke(groups);
    }

    void RoutesUnassign_Click(object sender, RoutedEventArgs e)
        => Vm?.UnassignRoutesRequested?.Invoke(SelectedGroups());

    // ---- Toolbar button menus (each dropdown Button opens its ContextMenu). ----

    // Drawing session keys sent to the plan.
    void SessionUndo_Click(object sender, RoutedEventArgs e) => Vm?.SessionKey("Отменить");
    void SessionFinishLine_Click(object sender, RoutedEventArgs e) => Vm?.SessionKey("Закончить");
    void SessionDone_Click(object sender, RoutedEventArgs e) => Vm?.SessionKey("Готово");
    void SessionWalls_Click(object sender, RoutedEventArgs e) => Vm?.SessionKey("Стены");

    void ConnectScheme_Click(object sender, RoutedEventArgs e) => Vm?.Connect(false);
    void ConnectFree_Click(object sender, RoutedEventArgs e) => Vm?.Connect(true);
    void Cut_Click(object sender, RoutedEventArgs e) => Vm?.Cut();

    void BoxPlace_Click(object sender, RoutedEventArgs e) => Vm?.PlaceBoxesRequested?.Invoke();
    void BoxAuto_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || vm.RoutePanel is not { } panel)
            return;
        vm.AutoBoxesRequested?.Invoke(panel.Model, SelectedGroups());
    }
    void BoxExtra_Click(object sender, RoutedEventArgs e) => Vm?.ExtraBoxesRequested?.Invoke();

    void RoutesRay_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || vm.SelectedRoute is not { } route)
            return;
        vm.RayRequested?.Invoke(route.Group);
    }

    void NewEpBase_Click(object sender, RoutedEventArgs e) => Vm?.NewEpRequested?.Invoke(true);
    void NewEpManual_Click(object sender, RoutedEventArgs e) => Vm?.NewEpRequested?.Invoke(false);
    void NewEpDefine_Click(object sender, RoutedEventArgs e) => Vm?.DefineEpRequested?.Invoke();
    void SegLabels_Click(object sender, RoutedEventArgs e) => Vm?.SegmentLabelsRequested?.Invoke();
    void RouteTag_Click(object sender, RoutedEventArgs e) => Vm?.RouteTagRequested?.Invoke();

    void GroupMap_Click(object sender, RoutedEventArgs e) => Vm?.ToggleGroupMap();
    void Unconnected_Click(object sender, RoutedEventArgs e) => Vm?.ToggleUnconnected();
    void Redistribute_Click(object sender, RoutedEventArgs e) => Vm?.Redistribute(null);
    void GroupFromRoute_Click(object sender, RoutedEventArgs e) => Vm?.GroupFromRouteRequested?.Invoke();

    void Dropdown_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.ContextMenu is { } menu)
        {
            menu.DataContext = b.DataContext;
            menu.PlacementTarget = b;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    void AcceptOne_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm && vm.SelectedRoute is { } row)
            vm.AcceptOnly(row);
    }

    void TreeRoutes_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || vm.Selected?.Group is not { } group)
            return;
        Tabs.SelectedIndex = 1;
        vm.SelectRouteForGroup(group);
    }

    static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null && d is not T)
            d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        return d as T;
    }
}
