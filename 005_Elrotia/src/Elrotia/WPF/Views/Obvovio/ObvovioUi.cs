/*
 * These are static helpers that tab buttons call from their click handlers. Vm climbs from the
 * sender through logical parents, then visual parents, and stops at the first FrameworkElement
 * whose DataContext is the shell model. When the climb reaches a ContextMenu it jumps to that
 * menu's PlacementTarget. Act takes the action name from Tag and the argument from the element's
 * DataContext. Dropdown opens a button's context menu beneath it. Conv holds one-way converters
 * for bindings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Elrotia.WPF.ViewModels;

namespace Elrotia.WPF.Views.Obvovio;

/// <summary>
/// Общие обработчики кнопок вкладок: находят модель оболочки по дереву элементов
/// и передают ей действие из Tag.
/// </summary>
public static class ObvovioUi
{
    public static ObvovioShellViewModel? Vm(object? sender)
    {
        // A null or non-DependencyObject sender gives null at once.
        DependencyObject? node = sender as DependencyObject;
        while (node is not null)
        {
            if (node is FrameworkElement fe && fe.DataContext is ObvovioShellViewModel vm) return vm;
            // The walk carries on from the element the menu is placed on, so menu items find the
            // model of the view they were opened from.
            if (node is ContextMenu menu)
            {
                node = menu.PlacementTarget;
                continue;
            }
            // The logical parent comes first. The visual parent is the fallback for elements that
            // have no logical parent. A non-Visual node with no logical parent ends the walk, and
            // the result is null.
            node = LogicalTreeHelper.GetParent(node)
                  ?? (node is Visual ? VisualTreeHelper.GetParent(node) : null);
        }
        return null;
    }

    /// <summary>Запуск действия с параметром из кнопки (Tag) либо из DataContext.</summary>
    public static void Act(object? sender, object? arg = null)
    {
        // Only elements whose Tag holds a string act; anything else is ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not string action) return;
        // An explicit arg wins; otherwise the element's DataContext is used. If that DataContext
        // is the shell model itself, null is passed instead, so a button inside an item template
        // gets that item while a button directly on the shell gets nothing.
        Vm(sender)?.Act(action, arg ?? (fe.DataContext is ObvovioShellViewModel ? null : fe.DataContext));
    }

    public static void Dropdown(object? sender)
    {
        // This needs a Button that has a ContextMenu.
        if (sender is not Button b || b.ContextMenu is not { } m) return;
        // The DataContext is copied so that the menu's bindings, and ObvovioUi.Vm, see the same
        // context as the button.
        m.DataContext = b.DataContext;
        m.PlacementTarget = b;
        m.Placement = PlacementMode.Bottom;
        m.IsOpen = true;
    }
}

/// <summary>
/// Every converter is one-way; ConvertBack returns Binding.DoNothing, so a two-way binding leaves
/// its source unchanged.
/// </summary>
public static class Conv
{
    public static readonly IValueConverter NotNullToVisible = new LambdaConverter(v => v is null ? Visibility.Collapsed : Visibility.Visible);
    public static readonly IValueConverter NotEmptyToVisible = new LambdaConverter(v => string.IsNullOrEmpty(v as string) ? Visibility.Collapsed : Visibility.Visible);
    public static readonly IValueConverter NullToVisible = new LambdaConverter(v => v is null ? Visibility.Visible : Visibility.Collapsed);
    /// <summary>
    /// Any value that is not an int collapses the element, both here and in NotZeroToVisible, so
    /// null hides both.
    /// </summary>
    public static readonly IValueConverter ZeroToVisible = new LambdaConverter(v => v is int i && i == 0 ? Visibility.Visible : Visibility.Collapsed);
    public static readonly IValueConverter NotZeroToVisible = new LambdaConverter(v => v is int i && i != 0 ? Visibility.Visible : Visibility.Collapsed);
    /// <summary>True → Collapsed, false → Visible: спрятать панель, пока идёт работа.</summary>
    public static readonly IValueConverter InvertBoolToVisible = new LambdaConverter(v => v is bool b && b ? Visibility.Collapsed : Visibility.Visible);
    /// <summary>
    /// This always uses the ru-RU format, whatever the binding culture: 12.5 becomes "12,50", and a
    /// value that is not a double becomes "".
    /// </summary>
    public static readonly IValueConverter Kw = new LambdaConverter(v => v is double d ? d.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) : "");
    /// <summary>
    /// 12.34 becomes "12,3 м", 3.0 becomes "3 м", and a value that is not a double becomes "".
    /// </summary>
    public static readonly IValueConverter Meters = new LambdaConverter(v => v is double d ? d.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " м" : "");

    private sealed class LambdaConverter(Func<object?, object?> f) : IValueConverter
    {
        /// <summary>
        /// targetType, parameter and culture are ignored; the lambda alone decides the result.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => f(value);
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
    }
}
