using System.Windows;

namespace Elrotia.WPF
{
    /// <summary>Themed message box — sets Owner so it lands in front (a bare MessageBox.Show can open behind a topmost panel window).</summary>
    public static class UiMessage
    {
        public static MessageBoxResult Show(Window? owner, string text, string caption = "",
            MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None)
            => owner != null
                ? MessageBox.Show(owner, text, caption, button, icon, defaultResult)
                : MessageBox.Show(text, caption, button, icon, defaultResult);
    }
}
