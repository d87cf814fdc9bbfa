/*
 * Builds app-styled modal question dialogs. Most methods hand their arguments to the shared Ask
 * class and return its result unchanged. Group and ChoiceAtCursor build their own dialogs from
 * Frame and Btn and show them through ShowModal, so that delegate must be set before either is
 * called. Group lets the user pick a panel and then one of its groups, or a new group made by a
 * callback. ChoiceAtCursor moves its window next to the mouse once it has loaded, and keeps it
 * inside the work area of that monitor.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Elrotia.Domain.Models;
using Panel = Elrotia.Domain.Models.Panel;

namespace Elrotia.WPF.Views;

/// <summary>Стилизованные вопросы пользователю: модальные окна в духе приложения (#2-49).</summary>
public static class Ask
{
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint p);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(NativePoint p, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    /// <summary>
    /// Reads and writes the shared delegate directly. Group and ChoiceAtCursor call it with a
    /// null-forgiving operator, so an unset delegate throws there.
    /// </summary>
    public static Func<Window, bool?>? ShowModal
    {
        get => global::Obvovio.Ui.Ask.ShowModal;
        set => global::Obvovio.Ui.Ask.ShowModal = value;
    }

    internal static Window Frame(string title, UIElement body, double width = 420)
        => global::Obvovio.Ui.Ask.Frame(title, body, width);

    internal static Button Btn(string text, bool primary = false)
        => global::Obvovio.Ui.Ask.Btn(text, primary);

    public static bool Confirm(string title, string message,
        string yes = "Да", string no = "Нет")
        => global::Obvovio.Ui.Ask.Confirm(title, message, yes, no);

    /// <summary>Многовариантный выбор.</summary>
    public static int? Choice(string title, string message, params string[] options)
        => global::Obvovio.Ui.Ask.Choice(title, message, options);

    /// <summary>Число (null, если пусто и emptyText==null). (false,_) — отмена.
    /// int-вызовы — через (double?)</summary>
    public static (bool ok, double? value) Number(string title, string message,
        double? value, string unit, double min, double max, string? emptyText = null)
        => global::Obvovio.Ui.Ask.Number(title, message, value, unit, min, max, emptyText);

    /// <summary>Короткий текст; validate возвращает текст ошибки или null.
    /// null — отмена.</summary>
    public static string? Text(string title, string message, string value,
        Func<string, string?>? validate = null)
        => global::Obvovio.Ui.Ask.Text(title, message, value, validate, "OK");

    /// <summary>Выбор группы панели из существующих (+Новая группа).
    /// create(panel) — создать и вернуть.</summary>
    public static PanelGroup? Group(string title, string message,
        IReadOnlyList<Panel> panels, Panel panel, PanelGroup? selected = null,
        Func<Panel, PanelGroup>? create = null)
    {
        // With no panels there is nothing to choose, so no window is built and the result is null.
        if (panels.Count == 0) return null;
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8) });
        var cmbPanel = new ComboBox
        {
            ItemsSource = panels,
            DisplayMemberPath = "Name",
            Margin = new Thickness(0, 0, 0, 6),
        };
        sp.Children.Add(cmbPanel);

        var list = new ListBox { Height = 260 };
        sp.Children.Add(list);

        // Rebuilds the group list for the chosen panel, with groups ordered by GroupNumber. The
        // preselected item is the group that is reference-equal to selected, else the
        // lowest-numbered group, else the new-group entry.
        void FillList()
        {
            var p = cmbPanel.SelectedItem as Panel;
            var items = p == null ? null : p.Groups
                .OrderBy(g => g.GroupNumber)
                .Select(g => (object)new GroupItem(g)).ToList();
            // items is non-null whenever p is non-null, so the insert is safe. The new-group entry
            // appears only when a create callback exists.
            if (p != null && create != null) items!.Insert(0, new NewGroupItem(p));
            list.ItemsSource = items;
            if (items != null)
                list.SelectedItem = items.OfType<GroupItem>().FirstOrDefault(i => ReferenceEquals(i.Group, selected))
                                 ?? items.OfType<GroupItem>().FirstOrDefault()
                                 ?? items.FirstOrDefault();
        }

        // The handler is attached before the panel is preselected, so the list follows that
        // selection. The explicit FillList call also fills the list when SelectionChanged does not
        // fire.
        cmbPanel.SelectionChanged += (_, _) => FillList();
        cmbPanel.SelectedItem = panel ?? panels[0];
        FillList();

        var btns = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0) };
        var ok = Btn("Выбрать", true); ok.IsDefault = true;
        var cancel = Btn("Отмена"); cancel.IsCancel = true; cancel.Margin = new Thickness(0);
        btns.Children.Add(ok); btns.Children.Add(cancel);
        sp.Children.Add(btns);

        var w = Frame(title, sp, 460);
        ok.Click += (_, _) =>
        {
            var sel = list.SelectedItem;
            // Choose closes the dialog only when an item is selected. With an empty list the click
            // does nothing.
            if (sel is GroupItem || sel is NewGroupItem) w.DialogResult = true;
        };
        list.MouseDoubleClick += (_, _) =>
        {
            var sel = list.SelectedItem;
            if (sel is GroupItem || sel is NewGroupItem) w.DialogResult = true;
        };
        if (ShowModal!(w) != true) return null;
        // A new-group choice calls create for the panel shown in the entry. create is non-null
        // here, because that entry is only added when create was given.
        return list.SelectedItem is GroupItem gi ? gi.Group
            : list.SelectedItem is NewGroupItem ni ? create!(ni.Panel)
            : null;
    }

    /// <summary>#2-61: вопрос курсором — окно открывается у курсора
    /// вместо центра
    /// главного окна (большой экран — глаз уходит далеко). null — окно закрыто без выбора.</summary>
    public static int? ChoiceAtCursor(string title, string message, params string[] options)
    {
        // Stays 0 until a button is clicked. It is returned only when DialogResult is true, which
        // only a button click sets.
        int result = 0;
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8) });
        // Declared before the buttons so their click handlers can capture it. It is assigned
        // before the window can be shown, so no click sees it null.
        Window? w = null;
        for (int i = 0; i < options.Length; i++)
        {
            int idx = i;
            var b = Btn(options[i], i == 0);
            b.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            b.Margin = new Thickness(0, 0, 0, 4);
            // The first option is the default button, so Enter picks index 0.
            if (i == 0) b.IsDefault = true;
            b.Click += (_, _) => { result = idx; w!.DialogResult = true; };
            sp.Children.Add(b);
        }
        w = Frame(title, sp, 300);
        // Positioning waits for Loaded, because ActualWidth and ActualHeight, which the clamping
        // needs, are known only after layout.
        w.Loaded += (_, _) =>
        {
            try
            {
                if (!GetCursorPos(out var p)) return;
                var mi = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                // Any failed native call leaves the window where Frame placed it.
                if (!GetMonitorInfo(MonitorFromPoint(p, 2), ref mi)) return;
                // устройства → DIU: точку,
                // ширину, высоту (на 125% иначе
                // сдвиг).
                var dpi = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformFromDevice
                          ?? System.Windows.Media.Matrix.Identity;
                // The window opens 16 device pixels below and right of the cursor. At 125%
                // scaling, a device point of 2000 becomes 1600 DIU.
                var cur = dpi.Transform(new Point(p.X + 16, p.Y + 16));
                var wa0 = dpi.Transform(new Point(mi.Work.Left, mi.Work.Top));
                var wa1 = dpi.Transform(new Point(mi.Work.Right, mi.Work.Bottom));
                // Keeps the window inside the work area. With a 0–1920 area, a width of 300 and
                // cur.X = 1816, Left = max(0, min(1816, 1620)) = 1620.
                w.Left = Math.Max(wa0.X, Math.Min(cur.X, wa1.X - w.ActualWidth));
                w.Top = Math.Max(wa0.Y, Math.Min(cur.Y, wa1.Y - w.ActualHeight));
            }
            catch { /* не Windows/нет доступа — показываем как есть */ }
        };
        return ShowModal!(w) == true ? result : null;
    }

    // --- внутренние модели в выборе группы панели --------------------

    private sealed class GroupItem
    {
        public PanelGroup Group { get; }
        public GroupItem(PanelGroup g) => Group = g;
        public override string ToString()
        {
            var g = Group;
            // Lists at most four receivers, using Position or else Name, and adds an ellipsis
            // after more than four. Six receivers in group 3 give the group number, the count 6,
            // four positions and the ellipsis.
            var names = string.Join(", ", g.Receivers.Take(4).Select(r => r.Position ?? r.Name))
                      + (g.Receivers.Count > 4 ? " …" : "");
            return $"гр.{g.GroupNumber}  ·  {g.Receivers.Count} ЭП"
                 + (names.Length > 0 ? ": поз. " + names : "");
        }
    }

    private sealed class NewGroupItem
    {
        public Panel Panel { get; }
        public NewGroupItem(Panel p) => Panel = p;
        /// <summary>
        /// Shows the number the new group would get, taken from Panel.FreeGroupNumber.
        /// </summary>
        public override string ToString() => $"+ Новая группа {Panel.Name} (гр. {Panel.FreeGroupNumber()})";
    }

    /// <summary>
    /// The field order follows the native monitor-info layout. Size must hold the struct's byte
    /// size before GetMonitorInfo is called.
    /// </summary>
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Edges are in device pixels. Right and Bottom are transformed as the far corner of the work
    /// area.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
