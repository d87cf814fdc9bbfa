/*
 * Tab code-behind that passes the clicked sender to ObvovioUi: Act for action buttons, Dropdown
 * for dropdown clicks.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elrotia.WPF.Views.Obvovio;

public partial class DocsTab : UserControl
{
    public DocsTab()
    {
        InitializeComponent();
    }

    private void Act_Click(object sender, RoutedEventArgs e) => ObvovioUi.Act(sender);
    private void Dropdown_Click(object sender, RoutedEventArgs e) => ObvovioUi.Dropdown(sender);
}
