/*
 * Dialog that lists layer rows, each with a colour box and a line-weight box, and on Apply records
 * only the layers whose choice differs from what they already have. The constructor builds the
 * layout and links each LayerColorRow to its two boxes in _rows. Both the reset button and Store
 * read that list. Reset changes only what the boxes show. Store, run by Apply just before
 * DialogResult closes the window, rebuilds Chosen from the boxes, so Chosen stays empty when the
 * dialog is cancelled.
 */
namespace Obvovio.Ui;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

// Диалог «Цвета и толщина линий»: слева слои программы, справа выпадающие списки
// с образцом цвета и названиями (из таблицы цветов AutoCAD).
public sealed class LayerColorsWindow : Window
{
    // Палитра: ACI-цвет AutoCAD, русское название, образец цвета для списка.
    static readonly (short Aci, string Name, byte R, byte G, byte B)[] Palette =
    {
        (1,   "красный",            255, 0,   0),
        (30,  "оранжевый",          255, 127, 0),
        (2,   "жёлтый",             255, 255, 0),
        (3,   "зелёный",            0,   255, 0),
        (4,   "голубой",            0,   255, 255),
        (5,   "синий",              0,   0,   255),
        (6,   "фиолетовый",         255, 0,   255),
        (7,   "белый / чёрный — по фону", 255, 255, 255),
        (8,   "тёмно-серый",        128, 128, 128),
        (9,   "серый",              192, 192, 192),
        (116, "тёмно-зелёный",      0,   76,  38),
    };

    // Толщина линий AutoCAD (сотые мм), -3 — «по умолчанию».
    static readonly (int Code, string Name)[] Weights =
    {
        (-3, "по умолчанию"), (9, "0,09 мм"), (13, "0,13 мм"), (18, "0,18 мм"), (25, "0,25 мм"),
        (30, "0,30 мм"), (35, "0,35 мм"), (40, "0,40 мм"), (50, "0,50 мм"), (70, "0,70 мм"),
        (100, "1,00 мм"),
    };

    /// <summary>
    /// One entry in a colour box, shown by SwatchTemplate through its Brush and Label. An Aci of 0
    /// marks the "own colour" entry, which keeps the transparent brush, so its swatch shows only an
    /// outline.
    /// </summary>
    public sealed class Choice
    {
        public short Aci { get; set; }
        public string Label { get; set; } = "";
        public Brush Brush { get; set; } = System.Windows.Media.Brushes.Transparent;
        public override string ToString() => Label;
    }

    /// <summary>
    /// Kept in the order rows were passed in. Each tuple links a source row to the two boxes that
    /// edit it.
    /// </summary>
    readonly List<(LayerColorRow Row, ComboBox Color, ComboBox Weight)> _rows = new();

    /// <summary>Выбор пользователя: сведения только о слоях, что отличаются от умолчания.
    /// Ключ — имя слоя, значение — (аци-цвет, код толщины), где 0 / -3 = «как сейчас / по умолчанию».</summary>
    public Dictionary<string, (short Color, int Weight)> Chosen { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rows with the same Group in a row share one header. A header is added each time Group
    /// differs from the previous row, so a group that appears again later gets a second header.
    /// </summary>
    public LayerColorsWindow(IReadOnlyList<LayerColorRow> rows)
    {
        UiTheme.Apply(this);
        Title = "Цвета и толщина линий";
        Width = 760;
        Height = 640;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // Корень — DockPanel: подсказка сверху, кнопки снизу (они НЕ внутри прокрутки —
        // иначе длинный список слоёв выталкивает их за экран), таблица заполняет середину.
        var dock = new System.Windows.Controls.DockPanel { Margin = new Thickness(14) };

        var hint = new System.Windows.Controls.TextBlock
        {
            Text = "Объекты программы чертятся цветом и толщиной своего слоя: изменение сразу "
                 + "видно у всех таких объектов чертежа. Цвет, которого нет в списке, назначается "
                 + "слою в диспетчере слоёв AutoCAD; отдельному объекту — в его свойствах. "
                 + "Программа их не возвращает.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10),
        };
        // Set as a resource reference, so the colour follows later changes to that resource.
        hint.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "BrushTextSecondary");
        System.Windows.Controls.DockPanel.SetDock(hint, System.Windows.Controls.Dock.Top);
        dock.Children.Add(hint);

        var bar = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 10, 0, 0) };

        var reset = Btn("Цвета по умолчанию", "BtnSecondary");
        reset.ToolTip = "Вернуть в списках цвета и толщины программы. Применяется кнопкой «Применить»";
        // For each row, the colour box selects the palette entry equal to DefaultColor, or keeps
        // its current selection if there is no such entry. For weight, FindIndex returns -1 when
        // the default code is not in Weights, and Math.Max turns that into 0, the "по умолчанию"
        // entry with code -3.
        reset.Click += (_, _) =>
        {
            foreach (var (row, colorBox, weightBox) in _rows)
            {
                // Items is cast to the plain IEnumerable so that LINQ's Cast can read the Choice
                // objects out of it.
                colorBox.SelectedItem = ((System.Collections.IEnumerable)colorBox.Items).Cast<Choice>()
                    .FirstOrDefault(i => i.Aci == row.DefaultColor) ?? colorBox.SelectedItem;
                weightBox.SelectedIndex = Math.Max(0, Array.FindIndex(Weights, w => w.Code == row.DefaultWeight));
            }
        };
        // The reset button docks left. The actions panel is the bar's last child, so it fills the
        // rest of the bar and its right alignment pushes the buttons to the right edge.
        System.Windows.Controls.DockPanel.SetDock(reset, System.Windows.Controls.Dock.Left);
        bar.Children.Add(reset);

        var actions = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        var ok = Btn("Применить", "BtnAccent");
        ok.MinWidth = 120;
        ok.Margin = new Thickness(0, 0, 8, 0);
        // Enter runs Apply and Esc closes the dialog through the cancel button, with no Store
        // call.
        ok.IsDefault = true;
        var cancel = Btn("Отмена", "BtnSecondary");
        cancel.MinWidth = 90;
        cancel.IsCancel = true;
        // Store must run before DialogResult is set, because setting DialogResult closes the
        // window.
        ok.Click += (_, _) => { Store(); DialogResult = true; };
        actions.Children.Add(ok);
        actions.Children.Add(cancel);
        bar.Children.Add(actions);

        System.Windows.Controls.DockPanel.SetDock(bar, System.Windows.Controls.Dock.Bottom);
        // The bar is docked before the ScrollViewer is added, so it stays visible and the
        // ScrollViewer, added last, fills the space between the hint and the bar.
        dock.Children.Add(bar);

        // The label column stretches, while the colour and weight columns have fixed widths of 230
        // and 130.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });

        string? group = null;
        foreach (var item in rows)
        {
            if (item.Group != group) { group = item.Group; Header(grid, group); }

            var colorBox = new ComboBox
            {
                Height = 24,
                Margin = new Thickness(0, 2, 8, 2),
                ItemTemplate = SwatchTemplate(),
                ToolTip = $"Цвет слоя «{item.Layer}»",
            };
            // Each row builds its own list of Choice objects, so selection only has to match
            // within that one box.
            var choices = Palette.Select(p => new Choice
                {
                    Aci = p.Aci,
                    Label = p.Name,
                    Brush = Frozen(p.R, p.G, p.B),
                }).ToList();
            // Если цвет слоя нестандартный — честно показываем «свой», не подменяя на умолчание.
            if (item.Color is { } custom && choices.All(c => c.Aci != custom))
                choices.Insert(0, new Choice { Aci = 0, Label = "свой цвет (из слоёв AutoCAD)" });
            colorBox.ItemsSource = choices;
            // A layer colour that is in the palette selects itself. Any other colour, for example
            // 40, selects the "own colour" entry (Aci 0) inserted above. With no layer colour,
            // DefaultColor is used, and if that is not in the palette the box falls back to
            // choices[0].
            short shown = item.Color is { } current
                ? (choices.Any(c => c.Aci == current) ? current : (short)0)
                : item.DefaultColor;
            colorBox.SelectedItem = choices.FirstOrDefault(c => c.Aci == shown) ?? choices[0];

            var weightBox = new ComboBox { Height = 24, Margin = new Thickness(0, 2, 0, 2) };
            // The weight items are plain strings, so an item's index is also its position in
            // Weights, and Store relies on this to get the code back.
            weightBox.ItemsSource = Weights.Select(w => w.Name).ToList();
            weightBox.ToolTip = $"Толщина слоя «{item.Layer}»";
            // Толщину не из списка не подменяем на умолчание: список остаётся без выбора.
            weightBox.SelectedIndex =
                Array.FindIndex(Weights, w => w.Code == (item.Weight ?? item.DefaultWeight));

            // Headers add grid rows too, so the next free row index is taken from the current
            // count, not from the loop.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new System.Windows.Controls.StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 10, 2),
            };
            label.Children.Add(new System.Windows.Controls.TextBlock { Text = item.Title, TextWrapping = TextWrapping.Wrap });
            // A layer with no Color is shown as having no objects yet.
            var sub = new System.Windows.Controls.TextBlock
            {
                Text = $"слой {item.Layer}" + (item.Color is null ? " — объектов ещё нет" : ""),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
            };
            sub.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "B.Muted");
            label.Children.Add(sub);
            Grid.SetRow(label, row); grid.Children.Add(label);
            Grid.SetRow(colorBox, row); Grid.SetColumn(colorBox, 1); grid.Children.Add(colorBox);
            Grid.SetRow(weightBox, row); Grid.SetColumn(weightBox, 2); grid.Children.Add(weightBox);
            _rows.Add((item, colorBox, weightBox));
        }

        // Horizontal scrolling is turned off so long titles wrap within the label column instead
        // of widening the grid.
        dock.Children.Add(new ScrollViewer
        {
            Content = grid,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });

        Content = dock;
    }

    /// <summary>
    /// Adds a full-width row in upper case using ru-RU rules. It gets a top gap only when it is not
    /// the first row of the grid.
    /// </summary>
    static void Header(Grid grid, string text)
    {
        int r = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new System.Windows.Controls.TextBlock
        {
            Text = (text ?? "").ToUpper(System.Globalization.CultureInfo.GetCultureInfo("ru-RU")),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, r == 0 ? 0 : 10, 0, 4),
        };
        header.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "B.Text2");
        Grid.SetRow(header, r);
        Grid.SetColumnSpan(header, 3);
        grid.Children.Add(header);
    }

    // Пункт списка: квадратик цвета + русское название.
    DataTemplate SwatchTemplate()
    {
        // Built with FrameworkElementFactory, and called once for each colour box. The swatch
        // background binds to Choice.Brush and the text binds to Choice.Label.
        var template = new DataTemplate();
        var panel = new FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
        panel.SetValue(System.Windows.Controls.StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);

        var swatch = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        swatch.SetValue(FrameworkElement.WidthProperty, 14.0);
        swatch.SetValue(FrameworkElement.HeightProperty, 14.0);
        swatch.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        swatch.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        swatch.SetValue(System.Windows.Controls.Border.BorderBrushProperty, UiTheme.Brush("B.Muted"));
        swatch.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
        swatch.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Brush"));

        var text = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("Label"));

        panel.AppendChild(swatch);
        panel.AppendChild(text);
        template.VisualTree = panel;
        return template;
    }

    /// <summary>
    /// A frozen brush cannot be changed, so WPF does not track it for changes.
    /// </summary>
    static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    Button Btn(string text, string style)
    {
        var button = new Button { Content = text, Height = 28, Padding = new Thickness(12, 0, 12, 0) };
        // If the style key is not found, the button keeps its default look.
        if (TryFindResource(style) is Style found) button.Style = found;
        return button;
    }

    void Store()
    {
        // Cleared first, so calling Store again gives only the latest choices.
        Chosen.Clear();
        foreach (var (row, colorBox, weightBox) in _rows)
        {
            // Both the "own colour" entry and an empty selection give 0, which never counts as a
            // colour change.
            var aci = (colorBox.SelectedItem as Choice)?.Aci ?? 0;
            // An empty weight box, meaning the layer's weight is not in the list, falls back to
            // the layer's current weight, so it counts as unchanged.
            var weightCode = weightBox.SelectedIndex < 0
                ? (row.Weight ?? row.DefaultWeight)
                : Weights[weightBox.SelectedIndex].Code;
            // Меняем только то, что реально отличается, чтобы не переписывать слоям их текущий цвет.
            bool changedColor = aci != 0 && (row.Color ?? row.DefaultColor) != aci;
            bool changedWeight = (row.Weight ?? row.DefaultWeight) != weightCode;
            // A layer with no colour yet is always looked at, so that its default values can be
            // written even when nothing was changed.
            if (changedColor || changedWeight || row.Color is null)
            {
                // A layer without objects whose choice still equals both defaults is skipped. For
                // example, with DefaultColor 1 and DefaultWeight -3, picking 1 and "по умолчанию"
                // adds no entry.
                if (row.Color is null && aci == row.DefaultColor && weightCode == row.DefaultWeight) continue;
                // An unchanged colour is stored as 0. For example, a layer with colour 3 and
                // weight 25 that is changed only to 50 mm/100 gives (0, 50).
                Chosen[row.Layer] = (changedColor ? aci : (short)0, weightCode);
            }
        }
    }
}
