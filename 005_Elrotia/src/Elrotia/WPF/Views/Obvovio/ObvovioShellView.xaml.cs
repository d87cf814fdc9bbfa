/*
 * Code-behind for the switchboard tab: it attaches help hints to action buttons and passes clicks
 * on to the shell view model. Help is applied again on Loaded, when Help.UiState raises
 * TrainingChanged, and when the model's Tab changes, because the tab's buttons are rebuilt. The
 * PropertyChanged subscription follows every DataContext swap. Clicks on buttons that carry a Tag
 * go through ObvovioUi. A click on the caption builds a panel and group menu from vm.Main on the
 * spot. Selection-action buttons pass their Tag and the selection handle to
 * SelectionActionRequested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Elrotia.WPF.ViewModels;
using Elrotia.WPF.Help;

namespace Elrotia.WPF.Views.Obvovio;

/// <summary>
/// UI for the Щиток ribbon. Click actions receive the current view model.
/// </summary>
public partial class ObvovioShellView : System.Windows.Controls.UserControl
{
    public ObvovioShellView()
    {
        InitializeComponent();

        // The tree walk needs the visual tree to exist, so the first pass waits for Loaded.
        Loaded += (_, _) => ApplyHelp();
        DataContextChanged += (_, e) =>
        {
            // Unhooking the previous model stops it from calling this view after a swap, and stops
            // its event from keeping this view reachable.
            if (e.OldValue is ObvovioShellViewModel old) old.PropertyChanged -= Vm_PropertyChanged;
            if (e.NewValue is ObvovioShellViewModel vm) vm.PropertyChanged += Vm_PropertyChanged;
        };
        // This is skipped while the view is not loaded; the Loaded handler covers that case later.
        Help.UiState.TrainingChanged += () => { if (IsLoaded) ApplyHelp(); };
    }

    private ObvovioShellViewModel? Vm => DataContext as ObvovioShellViewModel;

    /// <summary>
    /// При переключении вкладки её кнопки строятся заново, поэтому подсказки
    /// навешиваются повторно, когда разметка уже загружена.
    /// </summary>
    private void Vm_PropertyChanged(object sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // This is deferred at Loaded priority so that it runs after the new tab's buttons have
        // been generated, not inside the property setter.
        if (e.PropertyName == nameof(ObvovioShellViewModel.Tab))
            Dispatcher.BeginInvoke(ApplyHelp,
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Обходит визуальное дерево и навешивает подсказки на все кнопки,
    /// у которых в Tag записано действие.
    /// </summary>
    private void ApplyHelp()
    {
        // This is a breadth-first walk over the visual tree, starting at this control.
        var queue = new System.Collections.Generic.Queue<DependencyObject>();
        queue.Enqueue(this);
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            // Only buttons whose Tag is a string get help, but the walk still goes into the
            // children of every node.
            if (node is ButtonBase b && b.Tag is string) Elrotia.WPF.Help.CommandHelp.Apply(b);

            // Children are counted only for Visual nodes; any other node is treated as a leaf.
            int count = node is Visual ? VisualTreeHelper.GetChildrenCount(node) : 0;
            for (int i = 0; i < count; i++)
                queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
    }

    private void Act_Click(object sender, RoutedEventArgs e) => ObvovioUi.Act(sender);

    private void Dropdown_Click(object sender, RoutedEventArgs e) => ObvovioUi.Dropdown(sender);

    // Меню выбора щита и группы по щелчку на подписи.
    private void Context_Click(object sender, MouseButtonEventArgs e)
    {
        // Both the shell model and a FrameworkElement to anchor the menu to are needed; otherwise
        // the click is ignored.
        if (Vm is not { } vm || sender is not FrameworkElement el) return;

        var menu = new ContextMenu { PlacementTarget = el, Placement = PlacementMode.Bottom };

        // Each panel becomes a checkable item, ticked when it is the selected panel, and choosing
        // it runs SelectPanelCommand.
        foreach (var pnl in vm.Main.Panels)
        {
            var menuItem = new MenuItem { Header = pnl.Name, IsChecked = pnl == vm.Main.SelectedPanel };
            var p = pnl;
            menuItem.Click += (_, _) => vm.Main.SelectPanelCommand.Execute(p);
            menu.Items.Add(menuItem);
        }

        // Group items follow a separator, and only when the selected panel has groups; group 3
        // named "Освещение" reads "гр.3  Освещение".
        if (vm.Main.SelectedPanel is { } sel && sel.Groups.Count > 0)
        {
            menu.Items.Add(new Separator());
            foreach (var grp in sel.Groups)
            {
                var menuItem = new MenuItem
                {
                    Header = $"гр.{grp.GroupNumber}  {grp.Name}",
                    IsChecked = grp == vm.Main.SelectedGroup
                };
                var g = grp;
                menuItem.Click += (_, _) => vm.SelectGroup(g);
                menu.Items.Add(menuItem);
            }
        }

        // A disabled placeholder is added so the menu never opens empty.
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuItem { Header = "В проекте нет щитов", IsEnabled = false });

        // Because PlacementTarget is set, the menu opens just below the clicked caption.
        menu.IsOpen = true;
    }

    private void NextHide_Click(object sender, RoutedEventArgs e) => Vm?.HideNext();

    private void SelAct_Loaded(object sender, RoutedEventArgs e)
    {
        // Each selection-action button gets help as it loads, apart from the ApplyHelp tree walk.
        if (sender is DependencyObject d) Elrotia.WPF.Help.CommandHelp.Apply(d);
    }

    private void SelAct_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when there is no selection.
        if (Vm is not { } vm || vm.Selection is not { } sel) return;
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        // The action name comes from the button's Tag, and the selection's handle goes with it;
        // without a subscriber nothing is raised.
        vm.SelectionActionRequested?.Invoke(tag, sel.Handle);
    }
}
