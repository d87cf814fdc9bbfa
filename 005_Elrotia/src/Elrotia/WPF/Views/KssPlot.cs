/*
 * Draws a polar light-intensity diagram from a Photometry. Set takes the C0 and C90 sections from
 * KssCurve, picks the value for the outer ring, decides whether only the lower hemisphere is
 * shown, and then asks for a redraw. OnRender draws the grid, the scale label, both curves and the
 * legend from that cached state. Curve maps each angle/value pair onto the plot. Angle 0 points
 * straight down, because y grows downward in WPF, and positive angles go to the right.
 */
using System.Windows;
using System.Windows.Media;
using Elrotia.Domain.Lighting;
using Obvovio.Core.Lighting;

namespace Elrotia.WPF.Views;

/// <summary>
/// Полярная диаграмма силы света по <see cref="KssCurve"/>: C0–C180 сплошной линией, C90–C270 штриховой,
/// с сеткой из четырёх окружностей, лучами через 30° и подписью масштаба.
/// </summary>
public sealed class KssPlot : FrameworkElement
{
    /// <summary>
    /// When both are null there is no diagram, and OnRender prints a message instead.
    /// </summary>
    private IReadOnlyList<(double Angle, double Value)>? _c0, _c90;
    private double _scale;              // значение на внешней окружности сетки
    /// <summary>
    /// True when only angles within ±90° are kept; the plot then becomes a half-disc hanging from
    /// the top edge.
    /// </summary>
    private bool _lower;

    public void Set(Photometry? p)
    {
        // Cleared first, so a null photometry or an empty intensity table leaves the plot in its
        // no-data state.
        _c0 = _c90 = null;
        // Нет таблицы силы света — КСС не строим, вместо диаграммы выводится подпись.
        if (p != null && p.Intensity is { Length: > 0 })
        {
            _c0 = KssCurve.Section(p, 0, 5);
            _c90 = KssCurve.Section(p, 90, 5);
            // The scale comes from the largest value in either section, so both curves share one
            // radius scale.
            _scale = KssCurve.Scale(_c0.Concat(_c90).Max(x => x.Value));
            // Только нижняя полусфера: точки дальше 90° от надира отбрасываются.
            _lower = KssCurve.DownwardOnly(_c0.Concat(_c90), 0.02);
            if (_lower)
            {
                _c0 = _c0.Where(x => Math.Abs(x.Angle) <= 90).ToList();
                _c90 = _c90.Where(x => Math.Abs(x.Angle) <= 90).ToList();
            }
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // The area is too small for a grid and a legend, so nothing is drawn.
        if (w < 40 || h < 40) return;
        var text = TryFindResource("B.Text2") as Brush ?? Brushes.Gray;
        var grid = TryFindResource("B.Border2") as Brush ?? Brushes.DimGray;
        var accent = TryFindResource("B.Accent") as Brush ?? Brushes.RoyalBlue;
        var warn = TryFindResource("B.Warn") as Brush ?? Brushes.Orange;
        double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        FormattedText Txt(string s) => new(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 10.5, text, dip);

        if (_c0 == null || _c90 == null)
        {
            var nc = Txt("КСС нет: файл LDT не прочитан");
            dc.DrawText(nc, new Point((w - nc.Width) / 2, (h - nc.Height) / 2));
            return;
        }

        double reserve = 16;
        // Example for a 300×200 area: the full plot gets r = min(146, 88) = 88 with its centre at
        // y 92; the lower half gets r = min(146, 176) = 146 with its centre 4 px below the top.
        double r = _lower ? Math.Min(w / 2 - 4, h - reserve - 8) : Math.Min(w / 2 - 4, (h - reserve) / 2 - 4);
        var o = _lower ? new Point(w / 2, 4) : new Point(w / 2, (h - reserve) / 2);

        // Сетка: четыре окружности (для нижней полусферы — полуокружности), лучи через 30° и подпись масштаба.
        var gridPen = new Pen(grid, 0.7);
        gridPen.Freeze();
        for (int i = 1; i <= 4; i++)
        {
            double f = r * i / 4;
            if (!_lower)
                dc.DrawEllipse(null, gridPen, o, f, f);
            else
            {
                var sg = new StreamGeometry();
                // On screen, a counterclockwise sweep from the left end passes through the bottom,
                // so this arc is the lower half-circle.
                using (var sc = sg.Open()) { sc.BeginFigure(new Point(o.X - f, o.Y), false, false); sc.ArcTo(new Point(o.X + f, o.Y), new Size(f, f), 0, false, SweepDirection.Counterclockwise, true, false); }
                sg.Freeze();
                dc.DrawGeometry(null, gridPen, sg);
            }
        }
        // In lower mode the rays run at -90, -60, …, 90 from the centre only. In full mode they
        // run from 0 to 150, and each is drawn as a full diameter, which gives 12 directions.
        for (int deg = _lower ? -90 : 0; deg < (_lower ? 91 : 180); deg += 30)
        {
            double rad = deg * Math.PI / 180;
            var d = new Vector(Math.Sin(rad) * r, Math.Cos(rad) * r);
            dc.DrawLine(gridPen, _lower ? o : o - d, o + d);
        }
        var scaleLabel = Txt(_scale.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")));
        // In lower mode the label sits at the right end of the horizontal diameter; in full mode
        // it sits just above the top of the outer circle.
        dc.DrawText(scaleLabel, _lower ? new Point(o.X + r - scaleLabel.Width, o.Y + 1) : new Point(o.X + 3, o.Y - r - 1));

        Curve(dc, _c0, new Pen(accent, 1.8), o, r);
        var dashed = new Pen(warn, 1.6) { DashStyle = new DashStyle(new double[] { 3, 2 }, 0) };
        Curve(dc, _c90, dashed, o, r);

        // The legend sits in the middle of the reserved bottom strip.
        double ly = h - reserve + 8;
        double lx = 4;
        dc.DrawLine(new Pen(accent, 1.8), new Point(lx, ly), new Point(lx + 18, ly));
        var l0 = Txt("C0–C180");
        dc.DrawText(l0, new Point(lx + 22, ly - l0.Height / 2));
        lx += 22 + l0.Width + 14;
        dc.DrawLine(dashed, new Point(lx, ly), new Point(lx + 18, ly));
        var l90 = Txt("C90–C270");
        dc.DrawText(l90, new Point(lx + 22, ly - l90.Height / 2));
    }

    /// <summary>
    /// Points are joined in list order into one open polyline.
    /// </summary>
    private void Curve(DrawingContext dc, IReadOnlyList<(double Angle, double Value)> pts, Pen pen, Point o, double r)
    {
        var g = new StreamGeometry();
        using (var sc = g.Open())
        {
            bool first = true;
            foreach (var (a, v) in pts)
            {
                double rad = a * Math.PI / 180;
                // The radius is r·v/_scale, so a value equal to _scale lands on the outer circle.
                // Example: r 100, _scale 200, v 100 and angle 30° give an offset of 25 to the
                // right and about 43.3 down.
                var pt = new Point(o.X + Math.Sin(rad) * r * v / _scale, o.Y + Math.Cos(rad) * r * v / _scale);
                if (first) { sc.BeginFigure(pt, false, false); first = false; }
                else sc.LineTo(pt, true, true);
            }
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }
}
