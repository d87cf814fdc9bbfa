/*
 * Draws a line icon: OnRender gets the geometry for Kind from IconSet, scales it from a 24-unit
 * canvas to Size and strokes it with Foreground. Measuring always asks for a Size-by-Size square.
 * A change to Kind, Size or Foreground redraws the icon, and a change to Size also measures it
 * again.
 */
namespace Obvovio.Ui.Controls;

using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

// Пиктограмма линейного стиля. Рисуется векторно.
// Стиль — круглые концы, штрих 1,6 на холсте в 24 ед.
public class Ico : FrameworkElement
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(Ico),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(Ico),
            new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Added as an owner of the text foreground with Inherits, so the icon uses its container's
    /// text colour unless the colour is set directly.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(Ico),
            new FrameworkPropertyMetadata(System.Windows.Media.Brushes.Gray,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    public Ico()
    {
        VerticalAlignment = System.Windows.VerticalAlignment.Center;
        SnapsToDevicePixels = true;
    }

    /// <summary>
    /// Ignores the available space, so a Size of 16 always requests 16×16.
    /// </summary>
    protected override Size MeasureOverride(Size available) => new(Size, Size);

    protected override void OnRender(DrawingContext dc)
    {
        var geometry = IconSet.Get(Kind);
        // When no geometry comes back, nothing is drawn but the control still takes up its Size
        // square.
        if (geometry is null) return;

        // The pen is scaled along with the geometry: at Size 16 the scale is 16/24 ≈ 0.667, so the
        // 1.6 stroke comes out about 1.07 units wide.
        double scale = Size / 24.0;
        var pen = new Pen(Foreground, 1.6)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawGeometry(null, pen, geometry);
        dc.Pop();
    }
}
