namespace Obvovio.Ui.Controls;

using System.Windows;
using System.Windows.Media;

/// <summary>Подсветка выделения без фокуса: слабый голубой тинт и светлый текст
/// вместо стоковых системных кистей.</summary>
public sealed class InactiveSelectionBrushes : ResourceDictionary
{
    public InactiveSelectionBrushes()
    {
        if (Equals(SystemColors.InactiveSelectionHighlightBrushKey,
                   SystemColors.ControlBrushKey))
        {
            return;
        }

        this[SystemColors.InactiveSelectionHighlightBrushKey] = Frozen(
            Color.FromArgb(0x2A, 0x4C, 0x8D, 0xFF)); // слабый голубой тинт

        this[SystemColors.InactiveSelectionHighlightTextBrushKey] = Frozen(
            Color.FromRgb(0xE6, 0xE9, 0xEE));
    }

    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
