using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Elrotia.WPF;

/// <summary>Тёмная тема окна: словарь Styles/Dark.xaml и тёмная системная шапка (DWM).</summary>
public static class DarkChrome
{
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    public static void Apply(Window w)
    {
        ObvovioTheme.Apply(w);
        w.SourceInitialized += (_, _) =>
        {
            try { int on = 1; DwmSetWindowAttribute(new WindowInteropHelper(w).Handle, 20, ref on, sizeof(int)); }
            catch { /* не Windows 10/11 — шапка остаётся светлой */ }
        };
    }
}
