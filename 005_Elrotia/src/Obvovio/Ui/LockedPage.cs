/*
 * Builds the scrollable page shown for a section the current key doesn't open: a lock icon, a
 * heading, an optional description and lock reason, explanatory notes and buttons. All texts come
 * from Sections calls for the same section. CanRequest decides both the wording of the main note
 * and whether a request button is added.
 */
using System.Windows;
using System.Windows.Controls;
using Obvovio.Core.Support;
using Obvovio.Ui.Controls;

namespace Obvovio.Ui
{
    // Что видит пользователь, когда раздел не из его ключа.
    public sealed class LockedPage : ScrollViewer
    {
        public LockedPage(string section)
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Focusable = false;
            StackPanel st = new StackPanel { Margin = new Thickness(14, 14, 14, 14) };
            Ico lockIco = new Ico { Kind = "lock", Size = 28, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
            // A resource reference rather than a fixed brush, so the icon colour follows theme
            // changes.
            lockIco.SetResourceReference(Ico.ForegroundProperty, "B.Warn");
            st.Children.Add(lockIco);
            st.Children.Add(new TextBlock { Text = "Раздел " + Sections.Title(section) + " закрыт ключом",
                FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            string desc = Sections.Description(section);
            // The description is shown only when it differs from the title, with the leading title
            // and any spaces or dashes cut off; for example, "X — y" with title "X" gives "y". The
            // following line then sets the bottom margin of whichever child came last, the note or
            // the heading.
            if (desc != Sections.Title(section))
                st.Children.Add(Note(desc.Substring(Sections.Title(section).Length).TrimStart(' ', '—')));
            ((FrameworkElement)st.Children[st.Children.Count - 1]).Margin = new Thickness(0, 0, 0, 8);
            string lockReason = Sections.LockReason(section);
            // The lock reason appears only when it is non-empty, in the warning brush.
            if (lockReason.Length > 0)
            {
                TextBlock reason = new TextBlock { Text = lockReason, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
                reason.SetResourceReference(TextBlock.ForegroundProperty, "B.Warn");
                st.Children.Add(reason);
            }
            bool canRequest = Sections.CanRequest(section);
            st.Children.Add(Note(canRequest
                ? "Ключ действует, но этого раздела в нём нет. Попросите автора добавить раздел к ключу: ключ менять не нужно, раздел откроется при следующей проверке ключа."
                : "Введите ключ доступа или строку активации, которую прислал автор программы."));
            st.Children.Add(Note("Кнопки раздела на ленте — серые, с замком: щелчок по ним тоже откроет окно ключа. Как только ключ подтвердит доступ, раздел откроется сам — перезапускать AutoCAD не нужно."));
            WrapPanel row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            Button keyBtn = new Button { Content = "Ключ доступа…", Margin = new Thickness(0, 0, 8, 6),
                MinWidth = 120, ToolTip = "Окно ключа: что открывает ключ, ввести ключ или строку активации." };
            // The style is applied only when the Dark dictionary holds a Style under that key;
            // otherwise the button keeps its default look.
            if (UiTheme.Dark["BtnP"] is Style st1) keyBtn.Style = st1;
            keyBtn.Click += (_, __) => Sections.OpenKey(section);
            row.Children.Add(keyBtn);
            if (canRequest)
            {
                Button req = new Button { Content = "Запросить раздел", Margin = new Thickness(0, 0, 8, 6),
                    MinWidth = 120, ToolTip = "Письмо автору программы: добавить к вашему ключу раздел " + Sections.Description(section) + "." };
                req.Click += (_, __) => Sections.Request(section);
                row.Children.Add(req);
            }
            st.Children.Add(row);
            Content = st;
        }

        /// <summary>
        /// Notes also use a resource reference for their colour, so they follow theme swaps like
        /// the icon does.
        /// </summary>
        private static TextBlock Note(string text)
        {
            TextBlock tb = new TextBlock { Text = text, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8) };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "B.Text2");
            return tb;
        }
    }
}
