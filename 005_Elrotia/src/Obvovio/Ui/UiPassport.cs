using System.Windows;
using Elrotia.WPF;
using Obvovio.Core.Licensing;
using Obvovio.Core.Support;

namespace Obvovio.Ui;

/// <summary>
/// Паспорт оформления окон Шины: тёмная тема.
/// </summary>
internal static class UiPassport
{
    public static ResourceDictionary Theme() => ObvovioTheme.Dark;
}
