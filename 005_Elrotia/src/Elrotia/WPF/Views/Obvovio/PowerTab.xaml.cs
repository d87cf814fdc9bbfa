using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Elrotia.WPF.ViewModels;

namespace Elrotia.WPF.Views.Obvovio;

public partial class PowerTab : UserControl
{
    public PowerTab()
    {
        InitializeComponent();
        // The card must never push the element list off the tab: the card grows with
        // the window only up to HALF of it, whatever cards are added later — and then its list scrolls on.
        SizeChanged += (_, _) =>
            CardScroll.MaxHeight = Math.Max(160, ActualHeight * 0.5);
    }

    ObvovioShellViewModel? Vm => ObvovioUi.Vm(this);
    void Act_Click(object sender, RoutedEventArgs e) => ObvovioUi.Act(sender);

    /// <summary>Single-click on a tree row selects its panel in the app, unless it is already the selected one.</summary>
    void NetTree_Selected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is not PanelTreeNodeViewModel { Panel: { } p } || Vm is not { } vm) return;
        if (vm.Main.SelectedPanel != p) vm.Main.SelectPanelCommand.Execute(p);
    }

    /// <summary>Double-click opens the panel: select it in the app, and switch to the panels tab.</summary>
    void NetTree_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (NetTree.SelectedItem is not PanelTreeNodeViewModel { Panel: { } p, Group: null } || Vm is not { } vm) return;
        vm.Main.SelectPanelCommand.Execute(p);
        vm.Tab = ObvovioTab.Panels;
    }

    /// <summary>Right-click a panel in the tree: "Питается от ▸" — the supply circuit as a menu: every other panel's
    /// own groups plus a «＋ новая группа в …» bottom row, the current supply marked, «отключить» below. Groups the
    /// panel cannot be connected to are shown disabled with the reason.</summary>
    void NetTree_RightDown(object sender, MouseButtonEventArgs e)
    {
        var item = FindParent<TreeViewItem>(e.OriginalSource as DependencyObject);
        if (item?.DataContext is not PanelTreeNodeViewModel { Panel: { } child, Group: null } node || Vm is not { } vm)
            return;
        item.IsSelected = true;
        e.Handled = true;
        var main = vm.Main;

        var supply = new MenuItem { Header = "Питается от" };
        foreach (var panel in main.Panels.Where(p => p != child))
        {
            var parent = new MenuItem { Header = panel.Name };
            foreach (var group in panel.Model.Groups.OrderBy(g => g.GroupNumber))
            {
                var cannot = main.CannotConnect(child, group) ?? "";
                var item2 = new MenuItem
                {
                    Header = $"гр.{group.GroupNumber}" + (group.Description is { Length: > 0 } gd ? $"  {gd}" : "")
                           + (cannot.Length > 0 ? $"  — {cannot}" : ""),
                    IsEnabled = cannot.Length == 0,
                    IsChecked = child.Model.SupplyGroupId == group.Id,
                };
                item2.Click += (_, _) => Say(main.ConnectPanel(child, group));
                parent.Items.Add(item2);
            }

            if (parent.Items.Count > 0)
                parent.Items.Add(new Separator());

            var fresh = new MenuItem { Header = "＋ новая группа в " + panel.Name };
            fresh.Click += (_, _) => Say(main.ConnectPanelNewGroup(child, panel));
            parent.Items.Add(fresh);
            supply.Items.Add(parent);
        }

        if (child.Model.SupplyGroupId is not null)
        {
            supply.Items.Add(new Separator());
            var off = new MenuItem { Header = "отключить (не питается ни от кого)" };
            off.Click += (_, _) => Say(main.ConnectPanel(child, null));
            supply.Items.Add(off);
        }

        var m = new ContextMenu { PlacementTarget = item, Placement = PlacementMode.Right };
        m.Items.Add(supply);
        m.Items.Add(new Separator());
        var setMain = new MenuItem
        {
            Header = node.IsMain ? "Главный щит — снять отметку" : "Сделать главным (вводным) щитом",
        };
        setMain.Click += (_, _) => main.SetMainPanel(child, !child.Model.IsMain);
        m.Items.Add(setMain);
        var intake = new MenuItem { Header = "Главный щит и ввод…" };
        intake.Click += (_, _) => vm.Act("ui:intake", child);
        m.Items.Add(intake);
        var open = new MenuItem { Header = "Открыть щит" };
        open.Click += (_, _) => { main.SelectPanelCommand.Execute(child); vm.Tab = ObvovioTab.Panels; };
        m.Items.Add(open);
        m.IsOpen = true;

    }

    void Say(string? error)
    {
        if (error is not null)
            UiMessage.Show(Window.GetWindow(this), error, "Питается от", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Walks UP the visual tree to the nearest matching element.</summary>
    static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null && d is not T)
            d = d is Visual
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        return d as T;
    }
}
