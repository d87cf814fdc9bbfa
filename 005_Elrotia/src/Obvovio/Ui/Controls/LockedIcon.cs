/*
 * Builds a "locked" variant of an icon as a frozen size×size bitmap. The source is rasterized and
 * each pixel is turned into a dimmed gray. The result is then redrawn with a dark rounded badge in
 * the lower-right quarter, carrying IconSet's "lock" outline. A null source, a non-positive size
 * or any exception along the way yields null.
 */
namespace Obvovio.Ui.Controls;

using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>Иконка «заблокировано»: исходная пиктограмма обесцвечивается и
/// приглушается, в правый нижний угол накладывается золотой замок.</summary>
public static class LockedIcon
{
    public static BitmapSource? Make(ImageSource source, int size)
    {
        if (source == null || size <= 0)
        {
            return null;
        }

        try
        {
            // 1) Исходная иконка в пиксели нужного размера.
            DrawingVisual icon = new();
            using (DrawingContext d = icon.RenderOpen())
            {
                d.DrawImage(source, new Rect(0, 0, size, size));
            }

            RenderTargetBitmap raster = new(size, size, 96, 96, PixelFormats.Pbgra32);
            raster.Render(icon);
            // Pbgra32 stores 4 bytes per pixel in B, G, R, A order, so size 16 gives a 64-byte
            // stride and a 1024-byte buffer.
            int stride = size * 4;
            byte[] px = new byte[stride * size];
            raster.CopyPixels(px, stride, 0);

            // 2) Каждый пиксель — в оттенки серого и приглушить,
            // чтобы иконка смотрелась неактивной.
            for (int i = 0; i < px.Length; i += 4)
            {
                // Luma weights are applied in B, G, R order. The channels are premultiplied and
                // the weights sum to 1, so l never exceeds alpha, and scaling both by 0.55 keeps
                // gray within alpha. Opaque white becomes 140,140,140,140.
                double l = (0.114 * px[i]) + (0.587 * px[i + 1]) + (0.299 * px[i + 2]);
                byte v = (byte)Math.Min(255, l * 0.55);
                px[i] = px[i + 1] = px[i + 2] = v;
                px[i + 3] = (byte)(px[i + 3] * 0.55);
            }

            BitmapSource dimmed = BitmapSource.Create(
                size, size, 96, 96, PixelFormats.Pbgra32, null, px, stride);

            // 3) Золотой замок на тёмной плашке в правом нижнем углу.
            DrawingVisual lav = new();
            using (DrawingContext d = lav.RenderOpen())
            {
                d.DrawImage(dimmed, new Rect(0, 0, size, size));
                // The badge takes half the icon, rounded: size 16 gives s = 8, r = (8, 8, 8, 8)
                // and a corner radius of 1.6.
                double s = Math.Round(size * 0.5);
                Rect r = new(size - s, size - s, s, s);
                d.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(51, 51, 51)), null,
                    r, s * 0.2, s * 0.2);

                Geometry? g = IconSet.Get("lock");
                if (g != null)
                {
                    // Maps the 24-unit lock into the badge. The pen width of 2.6 is in icon units
                    // and shrinks with k, to about 0.87 px when s = 8. The scale, pushed last,
                    // applies first: points are scaled, then moved to r's corner.
                    double k = s / 24.0;
                    Pen pen = new(new SolidColorBrush(Color.FromRgb(242, 179, 61)), 2.6)
                    {
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round,
                        LineJoin = PenLineJoin.Round,
                    };
                    d.PushTransform(new TranslateTransform(r.X, r.Y));
                    d.PushTransform(new ScaleTransform(k, k));
                    d.DrawGeometry(null, pen, g);
                    d.Pop();
                    d.Pop();
                }
            }

            RenderTargetBitmap outBmp = new(size, size, 96, 96, PixelFormats.Pbgra32);
            outBmp.Render(lav);
            outBmp.Freeze();
            return outBmp;
        }
        catch
        {
            // Any failure is reported as null, the same as invalid input.
            return null;
        }
    }
}
