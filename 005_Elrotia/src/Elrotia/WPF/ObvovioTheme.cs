/*
 * Lazily loads one shared dark resource dictionary and merges it into windows, binding their
 * background and text colors to its keys, while Brush reads colors from the same instance.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elrotia.WPF
{
    /// <summary>Core palette + loader for Styles/Dark.xaml.</summary>
    public static class ObvovioTheme
    {
        private static ResourceDictionary? _dark;

        /// <summary>
        /// Built on first access and then reused, so the Contains check in Apply matches by
        /// reference and never merges it twice.
        /// </summary>
        public static ResourceDictionary Dark =>
            _dark ??= new ResourceDictionary
            {
                Source = new System.Uri("pack://application:,,,/Elrotia.UI;component/Styles/Dark.xaml")
            };

        public static void Apply(Window w)
        {
            if (!w.Resources.MergedDictionaries.Contains(Dark))
                w.Resources.MergedDictionaries.Add(Dark);
            w.SetResourceReference(Control.BackgroundProperty, "B.Bg");
            w.SetResourceReference(Control.ForegroundProperty, "B.Text");
            w.UseLayoutRounding = true;
            System.Windows.Media.TextOptions.SetTextFormattingMode(w, System.Windows.Media.TextFormattingMode.Display);
        }

        /// <summary>
        /// Returns Gray when the key is absent or its value is not a solid brush.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush Brush(string key)
            => Dark[key] as System.Windows.Media.SolidColorBrush ?? System.Windows.Media.Brushes.Gray;
    }
}
