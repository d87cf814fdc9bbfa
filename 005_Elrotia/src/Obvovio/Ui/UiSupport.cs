using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Obvovio.Ui;

/// <summary>Диалоги и вспомогательный UI плагина: окно с телом, кнопки, OK/Отмена, числовое и текстовое поле.</summary>
public static class Ask
{
    /// <summary>Окно-обёртка: тёмная рамка (UiTheme) + тело в Border, Esc=Отмена.</summary>
    public static Window Frame(string title, UIElement body, double width = 420)
    {
        var w = new Window { Title = title, Width = width, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                             WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = false };
        w.Content = new Border { Padding = new Thickness(16), Child = body };
        UiTheme.Apply(w);
        w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.DialogResult = false; };
        // На Loaded: ограничить размер рабочей областью и поставить окно внутрь неё.
        w.Loaded += (_, _) => DialogFit.Fit(w);
        return w;
    }

    /// <summary>Сообщение диалога с прокруткой: на 100% длинный текст не выходит за экран, а уходит в скролл.</summary>
    private static UIElement Message(string message, Thickness margin) => new ScrollViewer
    {
        Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false,
        MaxHeight = Math.Max(240, SystemParameters.WorkArea.Height - 200),
        Margin = margin
    };

    /// <summary>Кнопка из темы: primary — акцент, иначе серый контур (BtnPrimary/BtnSecondary).</summary>
    public static Button Btn(string text, bool primary = false)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), MinWidth = 90 };
        if (UiTheme.Dark[primary ? "BtnPrimary" : "BtnSecondary"] is Style st) b.Style = st;
        return b;
    }

    /// <summary>Сообщение с одной кнопкой «Понятно».</summary>
    public static void Info(string title, string message) => Choice(title, message, "Понятно");

    /// <summary>Подтверждение «Да/Нет».</summary>
    public static bool Confirm(string title, string message, string yes = "Да", string no = "Нет") => Choice(title, message, yes, no) == 0;

    /// <summary>Диалог с произвольными кнопками; возвращает индекс (null — Esc/закрыли крестиком).</summary>
    public static int? Choice(string title, string message, params string[] options)
    {
        int? result = null;
        var body = new StackPanel();
        body.Children.Add(Message(message, new Thickness(0, 0, 0, 12)));
        var row = new WrapPanel();
        Window w = null;
        for (int i = 0; i < options.Length; i++)
        {
            int k = i;
            var b = Btn(options[i], i == 0);
            b.Margin = new Thickness(0, 0, 8, 6);
            b.Click += (_, _) => { result = k; w.DialogResult = true; };
            row.Children.Add(b);
        }
        body.Children.Add(row);
        w = Frame(title, body);
        return ShowModal(w) == true ? result : null;
    }

    /// <summary>Диалог ввода числа в диапазоне [min; max]. (ok, значение): ok=false — отмена.
    /// <paramref name="emptyText"/> — вторая кнопка «значение не задано» (ok без числа).</summary>
    public static (bool ok, double? value) Number(string title, string message, double? value, string unit, double min, double max, string emptyText = null)
    {
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var lbl = new TextBlock { Text = unit, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        DockPanel.SetDock(lbl, Dock.Right);
        row.Children.Add(lbl);
        var box = new TextBox { Text = value?.ToString("0.###", Ru) ?? "", Padding = new Thickness(4, 3, 4, 3) };
        row.Children.Add(box);
        body.Children.Add(row);
        var err = new TextBlock { Foreground = UiTheme.Brush("B.Err"), FontSize = 11, TextWrapping = TextWrapping.Wrap };
        body.Children.Add(err);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var ok = Btn("OK", primary: true); ok.IsDefault = true;
        buttons.Children.Add(ok);
        Button free = null;
        if (emptyText != null) { free = Btn(emptyText, false); buttons.Children.Add(free); }
        var cancel = Btn("Отмена", false); cancel.IsCancel = true; cancel.Margin = new Thickness(0);
        buttons.Children.Add(cancel);
        body.Children.Add(buttons);

        var w = Frame(title, body);
        var result = (false, (double?)null);
        ok.Click += (_, _) =>
        {
            if (double.TryParse(box.Text.Trim().Replace('.', ','), NumberStyles.Float, Ru, out var parsed) && parsed >= min && parsed <= max)
            { result = (true, parsed); w.DialogResult = true; }
            else err.Text = $"Число от {min.ToString("0.##", Ru)} до {max.ToString("0.##", Ru)} {unit}";
        };
        if (free != null) free.Click += (_, _) => { result = (true, null); w.DialogResult = true; };
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return ShowModal(w) == true ? result : (false, null);
    }

    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Диалог ввода текста; validate — проверка (null — значение принято, иначе текст ошибки).
    /// Пустое значение не принимается; null — отмена.</summary>
    public static string Text(string title, string message, string value, Func<string, string> validate = null, string okText = "OK")
    {
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        var box = new TextBox { Text = value ?? "", Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 0, 6) };
        body.Children.Add(box);
        var err = new TextBlock { Foreground = UiTheme.Brush("B.Err"), FontSize = 11, TextWrapping = TextWrapping.Wrap };
        body.Children.Add(err);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var ok = Btn(okText, primary: true); ok.IsDefault = true;
        var cancel = Btn("Отмена", false); cancel.IsCancel = true; cancel.Margin = new Thickness(0);
        buttons.Children.Add(ok); buttons.Children.Add(cancel);
        body.Children.Add(buttons);

        var w = Frame(title, body);
        string result = null;
        ok.Click += (_, _) =>
        {
            var v = box.Text.Trim();
            if (v.Length == 0) { err.Text = "Введите значение"; return; }
            var bad = validate?.Invoke(v);
            if (bad != null) { err.Text = bad; return; }
            result = v; w.DialogResult = true;
        };
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return ShowModal(w) == true ? result : null;
    }

    /// <summary>Как показать окно модально. По умолчанию ShowDialog; хост может подменить способ показа.</summary>
    public static Func<Window, bool?> ShowModal { get; set; } = w => w.ShowDialog();
}

/// <summary>Посадка окна целиком в рабочую область + центр по родителю. Подключается через Register:
/// обработчик Loaded на классе Window для окон из зарегистрированных пространств имён.</summary>
public static class DialogFit
{
    /// <summary>Пространства имён окон, которые подгоняются.</summary>
    private static readonly List<string> Prefixes = new() { "Obvovio.Ui" };
    private static bool _registered;

    /// <param name="namespacePrefixes">пространства имён окон, которые подгонять
    /// (обычно имя плагина).</param>
    public static void Register(params string[] namespacePrefixes)
    {
        lock (Prefixes)
            foreach (var p in namespacePrefixes ?? [])
                if (!string.IsNullOrEmpty(p) && !Prefixes.Contains(p))
                    Prefixes.Add(p);
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => { if (s is Window w && Ours(w)) Fit(w); }));
    }

    /// <summary>Окно наше — если его пространство имён начинается с зарегистрированного префикса.</summary>
    private static bool Ours(Window w)
    {
        var ns = w.GetType().Namespace ?? "";
        lock (Prefixes)
            foreach (var p in Prefixes)
                if (ns.StartsWith(p, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>Ограничить размеры окна рабочей областью и прижать его внутрь неё.</summary>
    public static void Fit(Window w)
    {
        try
        {
            var owner = OwnerRects(w, out var area);
            var maxH = Math.Max(300, area.Height - 40);
            var maxW = Math.Max(400, area.Width - 40);
            if (double.IsInfinity(w.MaxHeight) || w.MaxHeight > maxH) w.MaxHeight = maxH;
            if (double.IsInfinity(w.MaxWidth) || w.MaxWidth > maxW) w.MaxWidth = maxW;
            if (w.MinHeight > maxH) w.MinHeight = maxH;
            if (w.MinWidth > maxW) w.MinWidth = maxW;
            if (w.WindowState != WindowState.Normal) return; // свёрнутое/раскрытое позиции не трогает
            var p = Place(new Rect(w.Left, w.Top, w.ActualWidth, w.ActualHeight), area, owner);
            if (Math.Abs(p.X - w.Left) > 0.5) w.Left = p.X;
            if (Math.Abs(p.Y - w.Top) > 0.5) w.Top = p.Y;
        }
        catch { /* ошибка подгонки не мешает показу окна */ }
    }

    /// <summary>Посадка готового прямоугольника: по центру родителя — если центр окна не в рабочей области, затем
    /// целиком внутрь. Размер прямоугольника не меняется.</summary>
    public static Point Place(Rect win, Rect area, Rect? owner)
    {
        double x = win.Left, y = win.Top;
        if (owner is { } o && !area.Contains(new Point(x + win.Width / 2, y + win.Height / 2)))
        {
            x = o.Left + (o.Width - win.Width) / 2;
            y = o.Top + (o.Height - win.Height) / 2;
        }
        if (y + win.Height > area.Bottom) y = Math.Max(area.Top + 10, area.Bottom - win.Height - 10);
        if (y < area.Top) y = area.Top + 10;
        if (x + win.Width > area.Right) x = Math.Max(area.Left + 10, area.Right - win.Width - 10);
        if (x < area.Left) x = area.Left + 10;
        return new Point(x, y);
    }

    /// <summary>Прямоугольник хозяина в DIP и рабочая область его монитора;
    /// null, если хозяина нет или он невидим/свёрнут — тогда посадка по рабочей области.
    /// Невидимого хозяина заменяет его владелец (не более 4 шагов).</summary>
    private static Rect? OwnerRects(Window w, out Rect area)
    {
        area = SystemParameters.WorkArea; // рабочая область по умолчанию, если хозяина нет
        var owner = new System.Windows.Interop.WindowInteropHelper(w).Owner;
        for (int hops = 0; hops < 4 && owner != IntPtr.Zero && IsWindow(owner) && !IsWindowVisible(owner); hops++)   // невидимый хозяин — берём его владельца
            owner = GetWindow(owner, 4 /*GW_OWNER*/);
        if (owner == IntPtr.Zero || !IsWindow(owner) || !IsWindowVisible(owner) || IsIconic(owner)) return null; // невидимый/свёрнутый хозяин центру не задаёт
        var src = PresentationSource.FromVisual(w);
        if (src?.CompositionTarget == null) return null;
        var toDip = src.CompositionTarget.TransformFromDevice;                 // физический пиксель → DIP (100%=1:1, 150%=1/1.5)
        Rect Dip(RECT q) => new(toDip.Transform(new Point(q.L, q.T)), toDip.Transform(new Point(q.R, q.B)));

        var mi = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
        if (!GetWindowRect(owner, out var rc) || !GetMonitorInfo(MonitorFromWindow(owner, 2 /*NEAREST*/), ref mi)) return null;
        area = Dip(mi.rcWork);                                                 // и монитор родителя, и посадка — в DIP
        var rect = Dip(rc);
        rect.Intersect(area);                                                  // родитель за экраном — центрируем по видимой его части
        return rect.IsEmpty ? area : rect;
    }

    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);                                       // дескриптор ещё жив?
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);                                       // свёрнуто?
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);                                // видимо (не только «не свёрнуто»)?
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr h, uint cmd);                          // владелец окна
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int L, T, R, B; }                           // прямоугольник в физических пикселях
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);                      // окно родителя, физические пиксели
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);                // монитор родителя
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr m, ref MONITORINFO mi);             // рабочая область монитора
    [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }
}

/// <summary>Одна статья справки: команда плагина и подробное объяснение по шагам.</summary>
public sealed class HelpEntry
{
    public string Command = "";
    public string Title = "";
    public string What = "";     // что делает команда
    public string Before = "";   // что нужно выделить до вызова
    public string Result = "";   // что появится
    public string Next = "";     // куда дальше
    public string[] Steps = [];  // нумерованные шаги
}
