/*
 * Builds a modal dialog entirely in code that asks once per group how to route it: along walls or
 * straight through the room, the minimum clearance from a door edge, and whether to avoid transit
 * through certain rooms. Every control starts from the previous Choice. OK validates the clearance
 * and, if valid, builds a new Choice; Cancel or closing leaves the result null.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;
using GridLength = System.Windows.GridLength;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Size = System.Windows.Size;
namespace Elrotia.WPF.Views;

/// <summary>Первый запуск проекта: один вопрос про группу, а не про каждый щит.</summary>
public static class AutoRouteDialog
{
    public sealed record Choice(bool AlongWalls, double DoorClearM, bool NoTransit);

    public static Choice? Show(string group, string info, Choice was)
    {
        // ru-RU formats the clearance with a decimal comma, e.g. 0.2 shows as "0,20"; parsing
        // below accepts either comma or dot.
        var inv = CultureInfo.GetCultureInfo("ru-RU");
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = group, FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        });
        panel.Children.Add(new TextBlock
        {
            Text = info, TextWrapping = TextWrapping.Wrap, Opacity = 0.75,
            Margin = new Thickness(0, 0, 0, 10)
        });
        // Both radio buttons sit in the same parent panel without a GroupName, so WPF makes them
        // mutually exclusive.
        var walls = new RadioButton
        {
            Content = "Вдоль стен — по контуру помещения на отступе",
            IsChecked = was.AlongWalls, Margin = new Thickness(0, 0, 0, 4)
        };
        var through = new RadioButton
        {
            Content = "Напрямую через помещение — прямыми углами (не ложится — вдоль стен)",
            IsChecked = !was.AlongWalls
        };
        panel.Children.Add(walls);
        panel.Children.Add(through);

        var door = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        door.Children.Add(new TextBlock
        {
            Text = "Проход сквозь стену — от края двери не ближе, м:",
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        });
        var clear = new TextBox { Text = was.DoorClearM.ToString("0.00", inv), Width = 70, Padding = new Thickness(4, 3, 4, 3),
            ToolTip = "Над дверью — перемычка: сквозь стену у проёма не проходим (заказчик: 15–25 см)" };
        door.Children.Add(clear);
        panel.Children.Add(door);

        var noTransit = new CheckBox
        {
            Content = "Не вести транзитом через помещения категорий А, Б, В1–В4, склады и кладовые",
            IsChecked = was.NoTransit, Margin = new Thickness(0, 10, 0, 0),
            ToolTip = "Правило заказчика. В норме найдено только про кладовые и склады: " +
                "ТКП 339-2022 п. 8.4.12 — открытая транзитная прокладка через них не допускается. " +
                "Помещение с ЭП этой группы входит в путь всегда."
        };
        panel.Children.Add(noTransit);
        // Stays collapsed until OK sees an invalid clearance.
        var error = new TextBlock
        {
            Text = "Отступ от двери — число от 0 до 2 м.", Foreground = Brushes.IndianRed,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed
        };
        panel.Children.Add(error);

        // IsDefault lets Enter press OK and IsCancel lets Escape press Cancel.
        var ok = Ask.Btn("Проложить", true);
        ok.IsDefault = true;
        ok.Margin = new Thickness(0, 0, 8, 0);
        var cancel = Ask.Btn("Отмена", false);
        cancel.IsCancel = true;
        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);

        var w = Ask.Frame("Проложить группу", panel, 560);
        // Stays null unless OK passes validation, so cancelling or closing the window returns
        // null.
        Choice? res = null;
        ok.Click += (_, _) =>
        {
            // Commas become dots and the text is parsed with the invariant culture: "0,15" gives
            // 0.15 and is kept, while "2.5" is above 2 and is rejected.
            var ok0 = double.TryParse((clear.Text ?? "").Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double m)
                && !(m < 0.0 || m > 2.0);
            // An invalid value shows the message, selects the text for retyping and returns
            // without closing the dialog.
            if (!ok0)
            {
                error.Visibility = Visibility.Visible;
                clear.Focus(); clear.SelectAll(); return;
            }
            // The radio state is read from the walls button alone, since the other button is its
            // exact complement.
            res = new Choice(walls.IsChecked == true, m, noTransit.IsChecked == true);
            w.DialogResult = true;
        };
        cancel.Click += (_, _) => w.DialogResult = false;
        Ask.ShowModal(w);
        return res;
    }
}
