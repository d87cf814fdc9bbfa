/*
 * Value converters for WPF bindings: bool negation, null and bool to Visibility, and number-text
 * conversion in ru-RU format that also accepts a dot as the decimal separator.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Elrotia.WPF.Converters;

/// <summary>Инверсия bool в обе стороны.</summary>
public sealed class NotBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not boolean true, including null, converts to true.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

/// <summary>null → Collapsed, иначе Visible.</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is null ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>true → Visible, иначе Collapsed; параметр «invert» — наоборот.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Compares the value with whether the parameter is "invert": true without the parameter gives
    /// Visible, and true with it gives Collapsed.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value is true) != (parameter as string == "invert") ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value is Visibility.Visible) != (parameter as string == "invert");
}

/// <summary>Число ↔ текст: принимает и запятую, и точку; пусто — null (для double?), неверный ввод не пишется.</summary>
public sealed class FlexibleNumberConverter : IValueConverter
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Non-formattable values, including null, show as empty text; with the default format 1.5
    /// shows as "1,5" and 2.0 as "2".
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IFormattable f ? f.ToString(parameter as string ?? "0.###", Ru) : "";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var s = (value as string ?? "").Trim().Replace('.', ',');
        // Cleared text writes null only to a nullable target; for a non-nullable one the source
        // keeps its value.
        if (s.Length == 0) return Nullable.GetUnderlyingType(targetType) != null ? null : Binding.DoNothing;
        if (!double.TryParse(s, NumberStyles.Float, Ru, out var d)) return Binding.DoNothing;
        var t = Nullable.GetUnderlyingType(targetType) ?? targetType;
        // Int targets are rounded with Math.Round's default to-even rule, so 2.5 becomes 2 and 3.5
        // becomes 4; any other type gets the double.
        return t == typeof(int) ? (int)Math.Round(d) : t == typeof(decimal) ? (decimal)d : d;
    }
}
