/*
 * Builds a modal dialog entirely in code that collects the settings for copying a floor plan as a
 * repeat: the copy's name, which panels go onto it, and whether rooms carry over. The constructor
 * lays out the controls and wires their events. After ShowDialog returns true, the caller reads
 * CopyName, AllPanels, PanelIds, Rooms and PickRequested. The dialog returns true in two cases:
 * the confirm button with a non-blank name, or the "pick on plan" button. PickRequested tells
 * these two cases apart, so the caller must check it before treating the result as a finished
 * choice. The dialog must be shown with ShowDialog, because its handlers set DialogResult, which
 * WPF rejects on a modeless window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elrotia.WPF.Views
{
    /// <summary>
    /// Копирование плана как повтора: имя, какие щиты положить, переносить ли
    /// помещения и какое выделение показать на копии.
    /// </summary>
    public sealed class PlanCopyDialog : System.Windows.Window
    {
        readonly System.Windows.Controls.TextBox _name;
        readonly System.Windows.Controls.RadioButton _all, _some, _none;
        readonly System.Windows.Controls.CheckBox _rooms;
        /// <summary>
        /// Pairs each panel id with its checkbox, in the order of the panels list, so PanelIds can
        /// map checked boxes back to ids.
        /// </summary>
        readonly System.Collections.Generic.List<(int Pid,
            System.Windows.Controls.CheckBox Box)> _boxes = new();

        /// <summary>
        /// Only the pick button sets this to true. It stays false when the dialog closes through
        /// the confirm button.
        /// </summary>
        public bool PickRequested { get; private set; }

        /// <summary>
        /// The picked argument must not be null, because the caption below reads picked.Length. A
        /// non-empty value is shown in bold as the current selection. An empty value shows a muted
        /// hint instead.
        /// </summary>
        public PlanCopyDialog(string masterTitle, string defaultName,
            System.Collections.Generic.IReadOnlyList<(int Id, string Name)> panels,
            string picked = "")
        {
            _name = new System.Windows.Controls.TextBox
            { Margin = new System.Windows.Thickness(0, 2, 0, 10), Height = 24 };
            // The three radio buttons share no GroupName. They exclude each other only because
            // they are all direct children of panelLay, so any other RadioButton added there would
            // join the same group.
            _all = new System.Windows.Controls.RadioButton
            {
                Content = "Все щиты плана — и те, что появятся позже",
                Margin = new System.Windows.Thickness(0, 2, 0, 4),
                IsChecked = true
            };
            _some = new System.Windows.Controls.RadioButton
            {
                Content = "Только отмеченные:",
                Margin = new System.Windows.Thickness(0, 0, 0, 4)
            };
            _none = new System.Windows.Controls.RadioButton
            {
                Content = "Без щитов — только план",
                Margin = new System.Windows.Thickness(0, 0, 0, 4)
            };
            _rooms = new System.Windows.Controls.CheckBox
            {
                Content = new System.Windows.Controls.TextBlock
                {
                    Text = "Помещения: контуры и номера в кружках — заданные и те, что "
                         + "зададут позже",
                    TextWrapping = System.Windows.TextWrapping.Wrap
                },
                IsChecked = true,
                Margin = new System.Windows.Thickness(0, 8, 0, 0)
            };
            Title = "Копия плана этажа";
            Width = 440;
            SizeToContent = System.Windows.SizeToContent.Height;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            ObvovioTheme.Apply(this);
            var panelLay = new System.Windows.Controls.StackPanel();
            panelLay.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Ведущий план: " + masterTitle, FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 10)
            });
            panelLay.Children.Add(new System.Windows.Controls.TextBlock { Text = "Название копии:" });
            _name.Text = defaultName;
            panelLay.Children.Add(_name);
            panelLay.Children.Add(new System.Windows.Controls.TextBlock { Text = "Щиты на копии:" });
            panelLay.Children.Add(_all);
            panelLay.Children.Add(_some);
            var list = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20, 0, 0, 4) };
            foreach (var (pid, pname) in panels)
            {
                // Every box starts checked but disabled, which matches the default "all panels"
                // choice. The Checked handlers are attached only later in the constructor, so
                // UpdatePanelBoxes does not run for this initial state.
                var cb = new System.Windows.Controls.CheckBox
                {
                    Content = pname, IsChecked = true, Margin = new System.Windows.Thickness(0, 1, 0, 1),
                    IsEnabled = false
                };
                _boxes.Add((pid, cb));
                list.Children.Add(cb);
            }
            // With no panels, _boxes stays empty. Choosing "only marked" then yields an empty
            // PanelIds with AllPanels false, the same result as choosing no panels.
            if (panels.Count == 0)
                list.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "на ведущем плане щитов пока нет", Foreground = ObvovioTheme.Brush("B.Muted")
                });
            panelLay.Children.Add(new System.Windows.Controls.ScrollViewer
            {
                Content = list, MaxHeight = 180, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            });
            panelLay.Children.Add(_none);
            panelLay.Children.Add(_rooms);
            panelLay.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Выбранное на плане:", Margin = new System.Windows.Thickness(0, 10, 0, 2)
            });
            var pickRow = new System.Windows.Controls.DockPanel();
            var pick = new System.Windows.Controls.Button
            {
                Content = "Указать на плане…", Padding = new System.Windows.Thickness(10, 3, 10, 3),
                Margin = new System.Windows.Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            // A style is applied only when the resource is found. Otherwise the button keeps the
            // default WPF look.
            if (TryFindResource("BtnSecondary") is System.Windows.Style ps) pick.Style = ps;
            // The button is docked right and added before the text. Because DockPanel fills the
            // remaining space with its last child by default, the caption wraps in whatever width
            // is left.
            System.Windows.Controls.DockPanel.SetDock(pick, System.Windows.Controls.Dock.Right);
            pickRow.Children.Add(pick);
            pickRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = picked.Length > 0 ? picked
                    : "ничего — выделите на плане электроприёмники и щиты, которые показать на копии",
                TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = picked.Length > 0 ? ObvovioTheme.Brush("B.Text") : ObvovioTheme.Brush("B.Muted"),
                FontWeight = picked.Length > 0 ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal
            });
            panelLay.Children.Add(pickRow);
            // This closes the dialog with a true result without checking the name, so a blank name
            // can come back here.
            pick.Click += (_, _) => { PickRequested = true; DialogResult = true; };
            panelLay.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Щиты, электроприёмники и помещения на копии — повторы: стоят там же, "
                     + "где на ведущем плане. Сдвинули, изменили или удалили на ведущем — "
                     + "то же на копии; на копии их не двигают, а линии подключать и "
                     + "освещение считать можно. В экспликации, длинах и спецификации всё "
                     + "считается один раз. Дальше укажите место копии на чертеже.",
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = ObvovioTheme.Brush("B.Text2"), Margin = new System.Windows.Thickness(0, 6, 0, 0)
            });
            _all.Checked += (_, _) => UpdatePanelBoxes();
            _some.Checked += (_, _) => UpdatePanelBoxes();
            _none.Checked += (_, _) => UpdatePanelBoxes();
            var row = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 12, 0, 0)
            };
            var ok = new System.Windows.Controls.Button
            {
                Content = "Указать место…", Padding = new System.Windows.Thickness(12, 5, 12, 5),
                Margin = new System.Windows.Thickness(0, 0, 8, 0), MinWidth = 110, IsDefault = true
            };
            var cancel = new System.Windows.Controls.Button
            {
                Content = "Отмена", Padding = new System.Windows.Thickness(12, 5, 12, 5),
                MinWidth = 90, IsCancel = true
            };
            if (TryFindResource("BtnPrimary") is System.Windows.Style prim) ok.Style = prim;
            if (TryFindResource("BtnSecondary") is System.Windows.Style sec) cancel.Style = sec;
            row.Children.Add(ok);
            row.Children.Add(cancel);
            panelLay.Children.Add(row);
            Content = new System.Windows.Controls.Border { Padding = new System.Windows.Thickness(16), Child = panelLay };
            // A name that is empty after trimming leaves the dialog open with no message. For
            // example, "   " trims to "", so nothing happens.
            ok.Click += (_, _) => { if (CopyName.Length > 0) DialogResult = true; };
            // Escape closes the dialog with false, and so does the Cancel button through IsCancel.
            KeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };
        }

        /// <summary>
        /// Surrounding whitespace is removed, so "  Plan 2  " gives "Plan 2".
        /// </summary>
        public string CopyName => _name.Text.Trim();
        /// <summary>
        /// IsChecked is nullable, and comparing it with true treats null as unchecked.
        /// </summary>
        public bool AllPanels => _all.IsChecked == true;
        public bool Rooms => _rooms.IsChecked == true;

        /// <summary>Выбранные щиты; пусто — "все" или без щитов (смотря по AllPanels).</summary>
        public System.Collections.Generic.List<int> PanelIds
        {
            get
            {
                // Outside "only marked" mode the box states are ignored and a fresh empty list is
                // returned. AllPanels then decides between every panel and none.
                if (_some.IsChecked != true) return new System.Collections.Generic.List<int>();
                // Ids come out in the original panel order. A duplicate id in the input would
                // appear twice if both of its boxes are checked.
                return _boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Pid).ToList();
            }
        }

        private void UpdatePanelBoxes()
        {
            // Boxes are editable only in "only marked" mode. Disabling them keeps their checked
            // state, so the earlier choice returns if the user switches back.
            foreach (var (_, b) in _boxes) b.IsEnabled = _some.IsChecked == true;
        }
    }
}
