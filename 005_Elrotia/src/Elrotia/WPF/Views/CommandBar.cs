using System.Windows;
using System.Windows.Controls;

namespace Elrotia.WPF.Views;

/// <summary>
/// Плавающая панель кнопок над окном чертежа на время команды: подпись с текущим значением и ряд кнопок;
/// нажатие сообщает ключ кнопки (ввод для команды) через <see cref="Pressed"/>.
/// </summary>
public class CommandBar : Window
{
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    private readonly TextBlock _value = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
    private readonly Dictionary<string, Button> _buttons = new();

    /// <summary>Нажата кнопка с этим ключом.</summary>
    public event Action<string>? Pressed;

    public CommandBar(string title)
    {
        Title = title;
        _title.Text = title;
        WindowStyle = WindowStyle.ToolWindow; ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false;
        ObvovioTheme.Apply(this);
        _row.Children.Add(_title);
        _row.Children.Add(_value);
        Content = _row;
    }

    public Button Add(string text, string key, string tip, bool primary)
    {
        var b = Ask.Btn(text, primary);
        b.Margin = new Thickness(0, 0, 6, 0);
        b.ToolTip = tip;
        b.Click += (_, _) => Pressed?.Invoke(key);
        _row.Children.Add(b);
        _buttons[key] = b;
        return b;
    }

    public void SetText(string title, string value = "")
    {
        _title.Text = title;
        _value.Text = value;
    }

    public void SetEnabled(bool enabled, params string[] keys)
    {
        foreach (var k in keys.Length == 0 ? _buttons.Keys.ToArray() : keys)
            if (_buttons.TryGetValue(k, out var b)) b.IsEnabled = enabled;
    }

    /// <summary>Над окном чертежа: левый верхний угол (x, y), не шире окна.</summary>
    public void PlaceOver(double x, double y, double width)
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
        MaxWidth = Math.Max(200, width);
        Left = x + 6;
        Top = y;
    }
}
