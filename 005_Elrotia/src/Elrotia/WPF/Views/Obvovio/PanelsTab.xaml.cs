/*
 * Code-behind for the panels tab that routes UI events to the shell view model and its Main view
 * model. It covers picking a panel, rebalancing phases, opening or collapsing group rows, deleting
 * groups, and moving receivers between groups and the free list. Editing a common RCD shows a
 * modal dialog. Only after confirmation does it push an undo snapshot, apply the dialog and
 * rearrange the RCD groups, so the edit can be undone. The arrow on a free receiver builds a menu
 * of the selected panel's groups on the fly.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Elrotia.Domain.Calculators;
using Elrotia.WPF.ViewModels;

namespace Elrotia.WPF.Views.Obvovio;

/// <summary>Вкладка «Щиты»: список щитов, группы, дерево выбранного щита, управление фазами.</summary>
public partial class PanelsTab
{
    public PanelsTab()
    {
        InitializeComponent();
    }

    private ObvovioShellViewModel? Vm => ObvovioUi.Vm(this);

    private void Act_Click(object sender, RoutedEventArgs e) => ObvovioUi.Act(sender);

    private void Dropdown_Click(object sender, RoutedEventArgs e) => ObvovioUi.Dropdown(sender);

    private void Panel_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (Vm is not { } shell)
            return;

        // The reference check skips the command when the combo already shows the panel the view
        // model has selected, for example when the selection change came from the view model
        // itself.
        if (CmbPanel.SelectedItem is PanelViewModel p && !ReferenceEquals(p, shell.Main.SelectedPanel))
            shell.Main.SelectPanelCommand.Execute(p);
    }

    private void Rebalance_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } shell)
            return;

        shell.Main.RebalancePhasesCommand.Execute(null);
    }

    /// <summary>Клик по строке-полоске группы — выбрать группу и раскрыть/свернуть её дерево.</summary>
    private void GroupRow_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PanelGroupViewModel grp || Vm is not { } shell)
            return;

        // Clicking a row both selects the group and toggles it, so a second click on the same row
        // collapses it again.
        shell.SelectGroup(grp);
        grp.IsOpen = !grp.IsOpen;
    }

    /// <summary>Клик по «общее УЗО» у полоски группы — диалог параметров общего УЗО.</summary>
    private void RcdInfo_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // не сворачивать/разворачивать полоску
        if ((sender as FrameworkElement)?.DataContext is not PanelGroupViewModel grp || Vm is not { } shell)
            return;
        var panel = grp.Model.Panel;
        // CommonRcd.Of is only queried when the group belongs to a panel. If there is no common
        // RCD, there is nothing to edit.
        var parentRcd = panel != null ? CommonRcd.Of(grp.Model) : null;
        if (panel == null || parentRcd == null)
            return;

        // The panel's view model is found by model identity because ArrangeRcdGroups works on the
        // view model, not the model.
        var panelVm = shell.Main.Panels.FirstOrDefault(p => ReferenceEquals(p.Model, panel));
        if (panelVm == null)
            return;

        var dlg = new CommonRcdDialog(panel, parentRcd);
        if (Ask.ShowModal(dlg) != true)
            return;

        // The snapshot is taken after confirmation but before Apply. Undo then restores the state
        // before the dialog, and a cancelled dialog leaves the history untouched.
        shell.Main.PushUndoSnapshot();
        dlg.Apply(panel, parentRcd);
        shell.Main.ArrangeRcdGroups(panelVm, $"{parentRcd.Name}: параметры общего УЗО изменены");
    }

    private void CollapseAll_Click(object sender, RoutedEventArgs e)
    {
        // Only the selected panel's groups are collapsed.
        if (Vm?.Main.SelectedPanel is { } pvm)
            foreach (var g in pvm.Groups)
                g.IsOpen = false;
    }

    private void GroupDelete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is PanelGroupViewModel g)
            Vm?.Act("ui:groupDel", g);
    }

    private void GroupEpRemove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ReceiverItemViewModel ep)
            Vm?.Main.RemoveFromGroupCommand.Execute(ep.Model);
    }

    private void PoolReturn_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ReceiverItemViewModel ep)
            Vm?.Main.ReturnToFreeListCommand.Execute(ep);
    }

    /// <summary>«→» у свободного ЭП: меню групп выбранного щита — ЭП назначается в выбранную группу.</summary>
    private void PoolToGroup_Click(object sender, RoutedEventArgs e)
    {
        // A menu is built only when the sender is a button bound to a free receiver and a panel is
        // selected.
        if (sender is not Button { DataContext: ReceiverItemViewModel ep } btn || Vm?.Main is not { SelectedPanel: { } panel } vm)
            return;

        var menu = new ContextMenu { PlacementTarget = btn, Placement = PlacementMode.Bottom };
        foreach (var grp in panel.Groups)
        {
            var g = grp;
            var item = new MenuItem { Header = $"гр.{g.GroupNumber}  {g.Name}" };
            // Each item assigns the same receiver to its own group when clicked.
            item.Click += (_, _) => vm.AssignEpToGroup(ep, g);
            menu.Items.Add(item);
        }

        // With no groups a disabled hint item is added, so the opened menu still explains why
        // nothing can be chosen.
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuItem { Header = "В щите нет групп — «+ Группа»", IsEnabled = false });

        // The menu is opened in code below the button instead of being attached as the button's
        // ContextMenu.
        menu.IsOpen = true;
    }
}
