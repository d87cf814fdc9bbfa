/*
 * Tab code-behind that forwards action clicks to ObvovioUi.Act and refreshes the view model's
 * checks.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elrotia.WPF.Views.Obvovio;

public partial class ChecksTab : UserControl
{
    public ChecksTab()
    {
        InitializeComponent();
    }

    private void Act_Click(object sender, RoutedEventArgs e) => ObvovioUi.Act(sender);

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        var vm = ObvovioUi.Vm(this);
        // Does nothing when no view model is found.
        vm?.Checks.Refresh();
    }
}
