using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Obvovio.Ui
{
    // Возвращает фокус ввода в чертёж после щелчков, выбора в списках и закрытия меню
    // в палитре модуля, если фокус не в поле ввода: иначе набранные буквы уходят в палитру.
    public static class PaletteFocus
    {
        static readonly List<WeakReference<FrameworkElement>> Views =
            new List<WeakReference<FrameworkElement>>();

        public static void Attach(FrameworkElement view)
        {
            if (Views.Count == 0)
                EventManager.RegisterClassHandler(typeof(ContextMenu),
                    ContextMenu.ClosedEvent, new RoutedEventHandler(MenuClosed));
            Views.Add(new WeakReference<FrameworkElement>(view));
            view.AddHandler(Button.ClickEvent, new RoutedEventHandler((_, __) => Later(view)), true);
            view.AddHandler(Control.MouseDoubleClickEvent,
                new System.Windows.Input.MouseButtonEventHandler((_, __) => Later(view)), true);
            // Выбор в нередактируемом списке после закрытия выпадающей части.
            view.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, e) =>
                {
                    ComboBox box = e.OriginalSource as ComboBox;
                    if (box != null && !box.IsEditable && !box.IsDropDownOpen) Later(view);
                }), true);
            // Щелчок левой кнопкой по строке списка, таблицы или дерева.
            view.AddHandler(UIElement.PreviewMouseUpEvent,
                new System.Windows.Input.MouseButtonEventHandler((_, e) =>
                {
                    if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
                    for (DependencyObject item = e.OriginalSource as DependencyObject;
                         item != null && item != view; item = Parent(item))
                    {
                        if (item is ListBoxItem || item is DataGridRow || item is TreeViewItem)
                        {
                            Later(view);
                            break;
                        }
                    }
                }), true);
        }

        // Закрытие контекстного меню, открытого над палитрой.
        private static void MenuClosed(object sender, RoutedEventArgs e)
        {
            Visual origin = (sender as ContextMenu)?.PlacementTarget;
            if (origin == null) return;
            foreach (WeakReference<FrameworkElement> item in Views)
            {
                FrameworkElement view;
                if (item.TryGetTarget(out view) && view.IsAncestorOf(origin))
                {
                    Later(view);
                    break;
                }
            }
        }

        private static void Later(FrameworkElement view)
        {
            view.Dispatcher.BeginInvoke((Action)(() => Now(view)),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        public static Action ToDrawing { get; set; }
        public static int Returned { get; private set; }

        // Возвращает фокус в чертёж, если он остался в палитре и не в поле ввода.
        public static bool Now(FrameworkElement view)
        {
            if (ToDrawing == null || !ShouldReturn(view)) return false;
            try
            {
                ToDrawing();
                Returned++;
                return true;
            }
            catch { return false; }
        }

        static bool ShouldReturn(FrameworkElement view)
        {
            // Открыт модальный диалог: фокус остаётся в нём.
            if (ComponentDispatcher.IsThreadModal) return false;
            // Мышь захвачена: действие мышью ещё не закончено.
            if (Mouse.Captured != null) return false;
            DependencyObject focused = Keyboard.FocusedElement as DependencyObject;
            if (focused == null) return true;          // фокус неизвестен — система могла его «убрать»
            if (!view.IsKeyboardFocusWithin) return false; // фокус вне палитры — не трогаем
            return !IsTextInput(focused);                  // в поле ввода фокус нужен
        }

        // Поле ввода, редактируемый или раскрытый список, открытое меню.
        public static bool IsTextInput(DependencyObject d)
        {
            for (DependencyObject p = d; p != null; p = Parent(p))
                if (p is TextBox || p is PasswordBox ||
                    (p is ComboBox box && (box.IsEditable || box.IsDropDownOpen)) ||
                    (p is ContextMenu menu && menu.IsOpen))
                    return true;
            return false;
        }

        // Родитель по визуальному дереву, иначе по логическому.
        static DependencyObject Parent(DependencyObject x)
        {
            DependencyObject p = x is Visual || x is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(x) : null;
            return p != null ? p : System.Windows.LogicalTreeHelper.GetParent(x);
        }
    }
}
