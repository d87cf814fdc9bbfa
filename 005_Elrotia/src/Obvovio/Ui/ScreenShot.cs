using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obvovio.Ui;

/// <summary>Снимок главного окна для отзыва и его сжатие в JPEG.</summary>
public static class ScreenShot
{
    /// <summary>Снимок главного окна приложения (null — окна нет или снять не удалось).</summary>
    public static BitmapSource? CaptureMainWindow()
    {
        try
        {
            var w = Application.Current?.MainWindow;
            if (w == null || w.ActualWidth < 1 || w.ActualHeight < 1) return null;
            var bmp = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(w);
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>JPEG не шире <paramref name="maxWidth"/> и не больше <paramref name="maxBytes"/>: качество снижается до укладки.</summary>
    public static byte[]? ToJpeg(BitmapSource? shot, int maxWidth, int maxBytes)
    {
        if (shot == null) return null;
        BitmapSource src = shot.PixelWidth > maxWidth
            ? new TransformedBitmap(shot, new ScaleTransform((double)maxWidth / shot.PixelWidth, (double)maxWidth / shot.PixelWidth))
            : shot;
        for (int q = 90; q >= 30; q -= 15)
        {
            var enc = new JpegBitmapEncoder { QualityLevel = q };
            enc.Frames.Add(BitmapFrame.Create(src));
            using var ms = new MemoryStream();
            enc.Save(ms);
            if (ms.Length <= maxBytes || q - 15 < 30) return ms.Length <= maxBytes ? ms.ToArray() : null;
        }
        return null;
    }
}
