/*
 * Edits through a RedistributionViewModel. Apply checks CanApply first and shows the model's
 * reason if there is nothing to apply; otherwise it applies the changes, stores the returned count
 * and closes with true.
 */
using System.Windows;

namespace Elrotia.WPF.Views;

public partial class RedistributionDialog : Window
{
    public RedistributionDialog(ViewModels.RedistributionViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    /// <summary>
    /// Zero unless Apply_Click succeeds.
    /// </summary>
    public int Applied { get; private set; }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.RedistributionViewModel vm) { DialogResult = false; return; }
        if (!vm.CanApply)
        {
            MessageBox.Show(this, vm.NothingToApplyReason, "Изменения распределения", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Applied = vm.Apply();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
