/*
 * Shows a notice about a newer release built from a ReleaseInfo. It lists the new version, its
 * date if known, the installed version and a scrollable list of changes when there are any.
 * Download opens UpdateCheck.PageUrl and closes the window, and Later just closes it. Whichever
 * way the window closes, a checked "don't remind" box records the release version in
 * UpdateCheck.SkippedVersion.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Obvovio.Core.Licensing;
using Obvovio.Core.Support;

namespace Obvovio.Ui;

/// <summary>
/// Окно уведомления о новой версии программы.
/// </summary>
public sealed class UpdateWindow : ObvovioWindow
{
    public UpdateWindow(ReleaseInfo release)
        : base("вышла новая версия", 560)
    {
        {
            var body = new StackPanel();
            body.Children.Add(new TextBlock
            {
                Text = "Вышла " + ModuleData.Name + " бета " + release.Version
                    + (release.Date.Length > 0 ? " от " + release.Date : ""),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            var cur = new TextBlock
            {
                Text = "У вас установлена " + Obvovio.Core.Licensing.LicenseManager.VersionText + ".",
                Margin = new Thickness(0, 2, 0, 10)
            };
            cur.SetResourceReference(TextBlock.ForegroundProperty, "B.Muted");
            body.Children.Add(cur);

            // The header and the list are added only when there is at least one change.
            if (release.Changes.Count > 0)
            {
                body.Children.Add(new TextBlock
                {
                    Text = "Что нового:",
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 4)
                });
                var changes = new StackPanel();
                foreach (string ch in release.Changes)
                    changes.Children.Add(new TextBlock
                    {
                        Text = "• " + ch,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 5)
                    });
                // The height is capped at 260, so a long change list scrolls instead of stretching
                // the window.
                body.Children.Add(new ScrollViewer
                {
                    Content = changes,
                    MaxHeight = 260,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                });
            }

            body.Children.Add(MakeNote(
                "«Скачать» откроет страницу программы. Перед установкой закройте AutoCAD; чертежи и настройки сохраняются.", 10));

            var skip = new CheckBox
            {
                Content = "Не напоминать о версии " + release.Version,
                Margin = new Thickness(0, 10, 0, 0)
            };
            skip.SetResourceReference(Control.ForegroundProperty, "B.Text");
            body.Children.Add(skip);

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            Button download = MakeButton("Скачать", primary: true);
            download.Margin = new Thickness(0, 0, 8, 0);
            // Enter activates Download, and Esc activates Later through IsCancel.
            download.IsDefault = true;
            Button later = MakeButton("Позже", width: 90);
            later.IsCancel = true;
            row.Children.Add(download);
            row.Children.Add(later);
            body.Children.Add(row);
            SetBody(body);

            download.Click += (_, _) => { OpenUrl(UpdateCheck.PageUrl); Close(); };
            later.Click += (_, _) => Close();
            // Closing fires for Download, Later and the title-bar close alike, so the skip choice
            // is saved on every path, including after Download.
            Closing += (_, _) => { if (skip.IsChecked == true) UpdateCheck.SkippedVersion = release.Version; };
        }
    }
}
