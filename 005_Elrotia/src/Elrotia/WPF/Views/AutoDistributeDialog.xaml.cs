/*
 * Collects the auto-distribution limits from the form and exposes them through Options once OK is
 * pressed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elrotia.Domain.Calculators;
using Size = System.Windows.Size;
namespace Elrotia.WPF.Views;

/// <summary>
/// Ввод ограничений автораспределения (F18, логика портала §3.2). Только цифры.
/// </summary>
public partial class AutoDistributeDialog : Window
{
    public AutoDistributeOptions Options { get; private set; } = new();

    public AutoDistributeDialog() => InitializeComponent();

    /// <summary>
    /// Cancels any typed text that does not parse as an integer, so a lone minus sign or a letter
    /// never reaches the box.
    /// </summary>
    private void Digits(object sender, TextCompositionEventArgs e) =>
        e.Handled = !int.TryParse(e.Text, out _);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Blank, zero, negative or overflowing input fails the parse or the > 0 test and falls
        // back to the defaults: an empty max-count box gives 4, an empty current box gives 16.
        int.TryParse(TxtMaxCount.Text, out int mc);
        int.TryParse(TxtMaxAmp.Text, out int ma);
        Options = new AutoDistributeOptions
        {
            MaxReceiversPerGroup = mc > 0 ? mc : 4,
            MaxGroupCurrentA = ma > 0 ? ma : 16,
            SeparateByCategory = ChkByCategory.IsChecked == true,
            ThreePhaseSeparate = ChkThreePhase.IsChecked == true,
        };
        DialogResult = true;
    }
}
