/*
 * Asks how many of the available units to take, starting from 1. Typing is limited to digits, and
 * Confirm accepts only a value from 1 up to the available count before closing.
 */
using System.Windows;
using System.Windows.Input;

namespace Elrotia.WPF.Views;

/// <summary>Маленький диалог количества автомата: «Сколько взять? из N»,
/// 1 — по умолчанию. Неверное число подсвечивается, Enter подтверждает.</summary>
public partial class QuantityDialog : Window
{
    /// <summary>
    /// Stays 0 unless Confirm accepts a value, so read it only after ShowDialog returns true.
    /// </summary>
    public int Result { get; private set; }

    readonly int _available;

    public QuantityDialog(string epName, int available)
    {
        InitializeComponent();
        _available = available;
        TxtLabel.Text = epName ?? "";
        TxtMax.Text = $"из {available}";
        TxtQty.Text = available == 1 ? "1" : "1";
        TxtQty.Focus();
        TxtQty.SelectAll();
        BtnOk.IsEnabled = true;
    }

    /// <summary>
    /// Rejects any typed chunk that does not parse as an integer, such as letters or a minus sign;
    /// the range is checked later in Confirm.
    /// </summary>
    void TxtQty_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !int.TryParse(e.Text, out _);

    void TxtQty_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Confirm();
    }

    void BtnOk_Click(object sender, RoutedEventArgs e) => Confirm();

    void Confirm()
    {
        // With 3 available, "0" or "4" marks the box with the error brush and keeps the dialog
        // open, while "2" sets Result to 2 and closes it.
        if (int.TryParse(TxtQty.Text, out var n) && n > 0 && n <= _available)
        {
            Result = n;
            DialogResult = true;
        }
        else
        {
            TxtQty.BorderBrush = ObvovioTheme.Brush("B.Err");
            TxtQty.Focus();
        }
    }
}
