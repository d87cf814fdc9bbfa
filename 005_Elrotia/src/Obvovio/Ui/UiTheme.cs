using System.Windows;
using System.Windows.Media;

namespace Obvovio.Ui;

/// <summary>Тёмная тема окон модуля: тот же словарь Styles/Dark.xaml, что и у <see cref="Elrotia.WPF.ObvovioTheme"/>.</summary>
public static class UiTheme
{
    public static ResourceDictionary Dark => Elrotia.WPF.ObvovioTheme.Dark;
    public static void Apply(Window w) => Elrotia.WPF.ObvovioTheme.Apply(w);
    public static SolidColorBrush Brush(string key) => Elrotia.WPF.ObvovioTheme.Brush(key);
}
