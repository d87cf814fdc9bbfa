/*
 * Code-behind for the rooms tab: room buttons read a command name from the clicked element's Tag,
 * and double-clicking the list zooms to the selected room. Both paths raise the view model's
 * RoomActionRequested event with that command and a room handle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elrotia.WPF.Views.Obvovio;

/// <summary>Вкладка «Помещения (ЭП)».</summary>
public partial class RoomsTab : UserControl
{
    public RoomsTab() => InitializeComponent();

    private void Act_Click(object sender, System.Windows.RoutedEventArgs e)
        => ObvovioUi.Act(sender);
    private void Room_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var vm = ObvovioUi.Vm(this);
        // Nothing happens without a view model or a string Tag; with no room selected, handle 0 is
        // sent.
        if (vm is null || (sender as FrameworkElement)?.Tag is not string cmd) return;
        vm.RoomActionRequested?.Invoke(cmd, vm.Rooms.Selected?.Handle ?? 0);
    }
    private void List_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // двойной клик = «Приблизить» помещение
        var vm = ObvovioUi.Vm(this);
        if (vm?.Rooms?.Selected is { } room) vm.RoomActionRequested?.Invoke("EL_OBVOVIO_ZOOM", room.Handle);
    }
}
