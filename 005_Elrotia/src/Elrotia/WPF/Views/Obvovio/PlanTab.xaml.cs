/*
 * Code-behind for a tree of plan nodes. Mouse handlers turn clicks into selection, marking,
 * insertion and dragging on the plan view model reached through ObvovioUi.Vm, and the toolbar
 * buttons forward to its methods and events. Preview mouse-down sets the anchor and the drag start
 * point that mouse-move later reads. Ctrl and Shift clicks clear that start point, so they never
 * begin a drag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Elrotia.WPF.ViewModels;

namespace Elrotia.WPF.Views.Obvovio;

public partial class PlanTab : UserControl
{
    /// <summary>
    /// Last row clicked plainly or with Ctrl. Shift ranges run from it, falling back to Selected
    /// while it is null.
    /// </summary>
    PlanNode? _anchor;
    /// <summary>
    /// Tree-relative point of a mouse-down that may start a drag; null means no drag is pending.
    /// </summary>
    Point? _dragStart;

    /// <summary>
    /// Null when no view model is attached, so every handler checks it before acting.
    /// </summary>
    PlanInsertViewModel? Plan => ObvovioUi.Vm(this)?.Plan;

    public PlanTab() { InitializeComponent(); }
    /// <summary>The tab that was last dragged — so a drop on the host knows where it came from.</summary>
    public static PlanTab? Current { get; private set; }

    void Act_Click(object sender, RoutedEventArgs e) => ObvovioUi.Act(sender);
    void Dropdown_Click(object sender, RoutedEventArgs e) => ObvovioUi.Dropdown(sender);
    void FloorEdit_Click(object sender, RoutedEventArgs e)
        => ObvovioUi.Vm(this)?.Act("cmd:EL_FLOOR_EDIT");

    void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    { if (Plan is { } p) p.Selected = e.NewValue as PlanNode; }

    void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FindParent<TreeViewItem>(e.OriginalSource as DependencyObject)?.DataContext is not PlanNode n
            || Plan is not { } p) return;
        // The row under the pointer becomes Selected first, so Insert(false) works on it just as
        // the Insert button would.
        p.Selected = n; p.Insert(false); e.Handled = true;
    }

    void Tree_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (FindParent<TreeViewItem>(e.OriginalSource as DependencyObject)?.DataContext is not PlanNode n
            || Plan is not { } p) { _dragStart = null; return; }
        _dragStart = e.GetPosition(Tree);
        var m = Keyboard.Modifiers;
        if (m.HasFlag(ModifierKeys.Control))
        {
            // On the first Ctrl-click, the previously selected row is also marked, so the old
            // selection plus the clicked row form the set.
            if (p.Marked.Count == 0 && p.Selected is { } s && s != n) s.IsMarked = true;
            p.ToggleMark(n);
            _anchor = n;
            _dragStart = null;
        }
        else if (m.HasFlag(ModifierKeys.Shift) && (_anchor ?? p.Selected) is { } anchor)
        {
            // The range follows the visible order: anchor at index 2 and click at index 5 gives
            // Skip(2).Take(4), rows 2 to 5, and Min/Abs make it work in either direction. If
            // either row is not visible, the marks stay unchanged.
            var row = p.Visible().ToList();
            var i0 = row.IndexOf(anchor);
            var i1 = row.IndexOf(n);
            if (i0 >= 0 && i1 >= 0) p.Mark(row.Skip(Math.Min(i0, i1))
                .Take(Math.Abs(i0 - i1) + 1));
            _dragStart = null;
        }
        else if (!n.IsMarked)
        {
            // A plain click on an unmarked row replaces the marks with that row; clicking a marked
            // row keeps the whole set so it can be dragged.
            p.Mark([n]);
            _anchor = n;
        }
    }

    void Tree_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart is not { } s || e.LeftButton != MouseButtonState.Pressed || Plan is not { } p) return;
        var pos = e.GetPosition(Tree);
        // The drag starts only once the pointer moves past twice the system minimum drag distance
        // on either axis.
        if (Math.Abs(pos.X - s.X) < SystemParameters.MinimumHorizontalDragDistance * 2
            && Math.Abs(pos.Y - s.Y) < SystemParameters.MinimumVerticalDragDistance * 2) return;
        // Cleared first, so further moves during the same press don't call Drag again.
        _dragStart = null;
        Current = this;
        p.Drag();
    }

    /// <summary>Right-click: marked rows keep the mark — the context actions work on it — else select the row.</summary>
    void Tree_PreviewRightDown(object sender, MouseButtonEventArgs e)
    {
        var item = FindParent<TreeViewItem>(e.OriginalSource as DependencyObject);
        if (item?.DataContext is not PlanNode n || Plan is not { } p) return;
        if (!n.IsMarked) { p.Mark([n]); _anchor = n; }
        // Moves the tree's own selection to the clicked row, so the context actions see it.
        item.IsSelected = true;
        p.Selected = n;
    }

    void Insert_Click(object sender, RoutedEventArgs e) => Plan?.Insert(false);
    void InsertRow_Click(object sender, RoutedEventArgs e) => Plan?.Insert(true);
    void Show_Click(object sender, RoutedEventArgs e) => Plan?.Show();
    void Check_Click(object sender, RoutedEventArgs e) => Plan?.Check();
    void Labels_Click(object sender, RoutedEventArgs e) => Plan?.ToggleLabelsRequested?.Invoke();
    void NewEpBase_Click(object sender, RoutedEventArgs e) => Plan?.NewEpRequested?.Invoke(true);
    void NewEpManual_Click(object sender, RoutedEventArgs e) => Plan?.NewEpRequested?.Invoke(false);
    void NewEpDefine_Click(object sender, RoutedEventArgs e) => Plan?.DefineEpRequested?.Invoke();

    /// <summary>Opens the route tab on the route of the selected row's group.</summary>
    void TreeRoutes_Click(object sender, RoutedEventArgs e)
    {
        // Both a view model and a group on the selected row are required; otherwise the tab does
        // not switch.
        if (ObvovioUi.Vm(this) is not { } vm || vm.Plan.Selected?.Group is not { } g) return;
        vm.Tab = ObvovioTab.Routes;
        vm.Plan.SelectRouteForGroup(g);
    }

    /// <summary>Walks UP the visual tree to the nearest matching element.</summary>
    static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        // Visual and Visual3D elements climb the visual tree. Other elements, such as content
        // elements, climb the logical tree, because VisualTreeHelper.GetParent accepts only
        // visuals.
        while (d is not null && d is not T)
            d = d is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        return d as T;
    }
}
