/*
 * Keeps the training-mode checkbox and the shared UiState.Training flag in step in both
 * directions.
 */
using System.Windows;
using System.Windows.Controls;
using Elrotia.WPF.Help;

namespace Elrotia.WPF.Views.Obvovio;

/// <summary>«Сервис» — режим подсказок и справка.</summary>
public partial class ServiceTab : UserControl
{
    /// <summary>
    /// True while Refresh sets the checkbox itself, so Training_Changed does not write that value
    /// back to UiState.
    /// </summary>
    private bool _sync;

    public ServiceTab()
    {
        InitializeComponent();
        Loaded += (_, _) => Refresh();
        // Changes that arrive before the tab is loaded are skipped; the Loaded handler picks up
        // the current value later.
        UiState.TrainingChanged += () => { if (IsLoaded) Refresh(); };
    }

    private void Refresh()
    {
        _sync = true;
        try { TrainingBox.IsChecked = UiState.Training; }
        finally { _sync = false; }

        CommandHelp.Apply(this);
    }

    private void Training_Changed(object sender, RoutedEventArgs e)
    {
        if (!_sync) UiState.Training = TrainingBox.IsChecked == true;
    }

    private void Act_Click(object sender, RoutedEventArgs e) => ObvovioUi.Act(sender);
}
