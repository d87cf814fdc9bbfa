/*
 * Tab code-behind that passes each action-button click, with its sender, to ObvovioUi.Act.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elrotia.WPF.Views.Obvovio;

public partial class BasesTab : UserControl
{
    public BasesTab()
    {
        InitializeComponent();
    }

    private void Act_Click(object sender, RoutedEventArgs e) => ObvovioUi.Act(sender);
}
