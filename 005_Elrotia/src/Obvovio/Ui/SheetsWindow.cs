/*
 * A WPF dialog that edits the shared stamp fields and the title and order of sheets, and hands
 * them back through Data and Sheets when the user confirms. The constructor builds the layout,
 * fills the text boxes from the given StampData through Fill, and wraps each SheetEntry in a Row
 * keyed by its document suffix. Move swaps neighbouring rows only within one key and renumbers
 * every group from 1. Ok commits any pending grid edit, reads the boxes into a new StampData, and
 * writes numbers and trimmed titles back into the original entries. When an editCard callback is
 * supplied, the fields are read-only and change only through that callback's result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Obvovio.Core.Sheets;

namespace Obvovio.Ui;

/// <summary>
/// Листы и общие поля штампов. Название и порядок листов задаются здесь.
/// Поля штампа — объект, организация, шифр, разработал… — при открытии из проекта вводятся в окне «Проект»
/// и общие для всех разделов.
/// </summary>
public sealed class SheetsWindow : Window
{
    /// <summary>
    /// Data stays an empty StampData and Sheets stays empty until Ok runs, so callers should read
    /// them only after the dialog returns true.
    /// </summary>
    public StampData Data { get; private set; } = new();
    public IReadOnlyList<SheetEntry> Sheets { get; private set; } = Array.Empty<SheetEntry>();

    /// <summary>
    /// Appended to the source text in the intro line, both at construction and after the project
    /// callback.
    /// </summary>
    private const string Tail =
        " Название и порядок листов задаются здесь; номера, «Листов» на первом листе и общие поля запишутся во все штампы.";

    /// <summary>
    /// Grid rows in document order, which Move swaps in place; a List raises no change events, so
    /// the grid is refreshed by hand.
    /// </summary>
    private readonly List<Row> _rows;
    /// <summary>
    /// Returns a fresh card and its source description; when it is present, the stamp boxes are
    /// locked.
    /// </summary>
    private readonly Func<(StampData Card, string Source)>? _editCard;
    private readonly DataGrid _grid = new();
    private readonly TextBlock _intro = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
    private readonly TextBlock _counter = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
    /// <summary>
    /// Stamp text boxes by field key such as "object" or "code"; Fill, V and the locking loop index
    /// by these keys, so a key not created in Fields throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, TextBox> _boxes = new();

    public SheetsWindow(StampData data, IReadOnlyList<SheetEntry> sheets, string source, Func<(StampData Card, string Source)>? editCard = null)
    {
        UiTheme.Apply(this);
        Title = "Листы и штампы";
        Width = 980;
        Height = 700;
        MinWidth = 820;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        _editCard = editCard;
        _intro.SetResourceReference(TextBlock.ForegroundProperty, "BrushTextSecondary");
        _counter.SetResourceReference(TextBlock.ForegroundProperty, "BrushTextSecondary");

        var root = new DockPanel { Margin = new Thickness(12) };

        var head = new Border { Margin = new Thickness(0, 0, 0, 10), CornerRadius = new CornerRadius(3) };
        // Theme styles are applied only if the resource is found; otherwise WPF defaults stay.
        if (TryFindResource("PanelHeader") is Style headStyle) head.Style = headStyle;
        var headText = new TextBlock { Text = "Листы и штампы", FontSize = 14 };
        if (TryFindResource("PanelHeaderText") is Style htStyle) headText.Style = htStyle;
        head.Child = headText;
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        // Fields must run before Fill below, because Add creates the boxes that Fill writes into.
        var fields = Fields();
        DockPanel.SetDock(fields, Dock.Top);
        root.Children.Add(fields);

        var intro = new DockPanel { Margin = new Thickness(0, 4, 0, 8) };
        if (editCard != null)
        {
            var card = Btn("Проект…", "BtnSecondary");
            card.VerticalAlignment = VerticalAlignment.Top;
            card.ToolTip = "Объект, адрес, шифр, стадия, заказчик, организация, подписи и дата вводятся в окне «Проект» — один раз для всех разделов";
            card.Click += (_, _) =>
            {
                var (c, src) = editCard();
                Fill(c);
                _intro.Text = src + Tail;
            };
            DockPanel.SetDock(card, Dock.Right);
            intro.Children.Add(card);
        }
        // Added last so the DockPanel gives the text all width left beside the right-docked
        // button.
        intro.Children.Add(_intro);
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);

        var buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal };
        var ok = Btn("Записать в штампы", "BtnAccent");
        ok.Width = 170;
        ok.Margin = new Thickness(0, 0, 8, 0);
        ok.IsDefault = true;
        var cancel = Btn("Отмена", "BtnSecondary");
        cancel.Width = 90;
        cancel.IsCancel = true;
        // Cancel needs no handler: IsCancel closes the dialog with a false result, leaving Data
        // and Sheets at their defaults.
        ok.Click += (_, _) => Ok();
        btnRow.Children.Add(ok);
        btnRow.Children.Add(cancel);
        DockPanel.SetDock(btnRow, Dock.Right);
        buttons.Children.Add(btnRow);
        // Last child of its panel, so the counter fills the space to the left of the buttons.
        buttons.Children.Add(_counter);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        var move = new StackPanel { Margin = new Thickness(8, 0, 0, 0), Width = 96 };
        var up = Btn("Выше", "BtnSecondary");
        up.Margin = new Thickness(0, 0, 0, 6);
        up.ToolTip = "Лист раньше в документе — номера пересчитаются";
        var down = Btn("Ниже", "BtnSecondary");
        down.ToolTip = "Лист позже в документе — номера пересчитаются";
        up.Click += (_, _) => Move(-1);
        down.Click += (_, _) => Move(1);
        move.Children.Add(up);
        move.Children.Add(down);
        DockPanel.SetDock(move, Dock.Right);
        root.Children.Add(move);

        if (TryFindResource("ObvovioDataGrid") is Style gridStyle) _grid.Style = gridStyle;
        _grid.RowHeight = 28;
        _grid.AutoGenerateColumns = false;
        _grid.CanUserAddRows = false;
        _grid.CanUserDeleteRows = false;
        _grid.CanUserSortColumns = false;
        _grid.SelectionMode = DataGridSelectionMode.Single;
        _grid.SelectionUnit = DataGridSelectionUnit.FullRow;
        // Only the title column is editable; document, number, place and format are shown
        // read-only.
        _grid.Columns.Add(Col("Документ", nameof(Row.Document), 150, readOnly: true));
        _grid.Columns.Add(Col("Лист", nameof(Row.Number), 50, readOnly: true));
        // Long titles are cut with an ellipsis and the full title appears as a tooltip.
        var cellStyle = new Style(typeof(TextBlock));
        cellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        cellStyle.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(Row.Title))));
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Наименование листа",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            Binding = new Binding(nameof(Row.Title)) { Mode = BindingMode.TwoWay },
            ElementStyle = cellStyle
        });
        _grid.Columns.Add(Col("Где", nameof(Row.Where), 170, readOnly: true));
        _grid.Columns.Add(Col("Формат", nameof(Row.Format), 80, readOnly: true));
        // Added last so the grid takes whatever space the top, bottom and right panels leave.
        root.Children.Add(_grid);

        Content = root;
        Fill(data);
        // The boxes are filled first and then locked, since in this mode their values come only
        // from the project card.
        if (editCard != null)
            foreach (var box in _boxes.Values)
            {
                box.IsReadOnly = true;
                box.Opacity = 0.8;
                box.ToolTip = "Вводится в окне «Проект»";
            }

        // An empty suffix marks the main set; a suffix such as ".СО" gives "приложение «СО»".
        // Numbers are taken from the entries as given and are recomputed only when Move runs.
        _rows = sheets.Select(e =>
        {
            var suffix = SheetStamps.Suffix(e.Frame.Document);
            return new Row
            {
                Entry = e,
                Key = suffix,
                Document = suffix.Length == 0 ? "основной комплект" : "приложение «" + suffix.TrimStart('.') + "»",
                Number = e.Number,
                Title = e.Title,
                Format = e.Frame.Format,
                Where = e.Frame.InModel ? "модель" : "вкладка «" + e.Frame.Space + "»"
            };
        }).ToList();
        _grid.ItemsSource = _rows;
        _intro.Text = source + Tail;
        Count();
    }

    /// <summary>
    /// Tuples of box key, caption and tooltip; an empty tooltip means none. Left pairs go into
    /// columns 0–1 and right pairs into columns 2–3, on rows 1–5.
    /// </summary>
    private static readonly (string, string, string)[] LeftFields =
    {
        ("building", "Здание (сооружение)", ""),
        ("org", "Организация", ""),
        ("code", "Обозначение документа", "Основной комплект, например «15-26 ЭОМ». У спецификации окончание «.СО» добавится само"),
        ("designer", "Разработал", ""),
        ("norm", "Нормоконтроль", ""),
    };
    private static readonly (string, string, string)[] RightFields =
    {
        ("stage", "Стадия", ""),
        ("date", "Дата подписей", "Как в штампе: месяц.год, например 10.26"),
        ("chief", "ГИП", ""),
        ("checker", "Проверил", ""),
        ("approver", "Утвердил", ""),
    };

    /// <summary>
    /// Columns are a 150-wide label, a star box, a 110-wide label and a 200-wide box. Row 0 holds
    /// the object box across three columns, so the six rows must cover 1 plus the longer field
    /// array.
    /// </summary>
    private Grid Fields()
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        foreach (double w in new[] { 150d, -1, 110, 200 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });
        for (var i = 0; i < 6; i++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Add(grid, 0, 0, "object", "Объект строительства", string.Empty, span: 3);
        for (var i = 0; i < LeftFields.Length; i++)
            Add(grid, i + 1, 0, LeftFields[i].Item1, LeftFields[i].Item2, LeftFields[i].Item3);
        for (var i = 0; i < RightFields.Length; i++)
            Add(grid, i + 1, 2, RightFields[i].Item1, RightFields[i].Item2, RightFields[i].Item3);
        return grid;
    }

    /// <summary>
    /// Puts the label in col and the box in col+1 across span columns. Left boxes (col 0, span 1)
    /// get a right margin of 14, while the object box (0+3) and right boxes (2+1) reach column 3
    /// and get 0. A repeated key replaces the earlier box in _boxes.
    /// </summary>
    private void Add(Grid grid, int row, int col, string key, string caption, string tip, int span = 1)
    {
        var label = new TextBlock
        {
            Text = caption,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "BrushTextSecondary");
        Grid.SetRow(label, row);
        Grid.SetColumn(label, col);
        grid.Children.Add(label);

        var box = new TextBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, col + span < 3 ? 14 : 0, 2)
        };
        if (tip.Length > 0) box.ToolTip = tip;
        Grid.SetRow(box, row);
        Grid.SetColumn(box, col + 1);
        Grid.SetColumnSpan(box, span);
        grid.Children.Add(box);
        _boxes[key] = box;
    }

    private Button Btn(string text, string style)
    {
        var b = new Button { Content = text, Height = 28 };
        if (TryFindResource(style) is Style s) b.Style = s;
        return b;
    }

    private static DataGridTextColumn Col(string header, string path, double width, bool readOnly) => new()
    {
        Header = header,
        Width = new DataGridLength(width),
        IsReadOnly = readOnly,
        Binding = new Binding(path)
    };

    /// <summary>
    /// Values are trimmed before they go into the new StampData.
    /// </summary>
    private string V(string key) => _boxes[key].Text.Trim();

    private void Fill(StampData d)
    {
        _boxes["object"].Text = d.Object;
        _boxes["building"].Text = d.Building;
        _boxes["stage"].Text = d.Stage;
        _boxes["org"].Text = d.Organization;
        _boxes["date"].Text = d.Date;
        _boxes["code"].Text = d.Code;
        _boxes["chief"].Text = d.ChiefEngineer;
        _boxes["designer"].Text = d.Designer;
        _boxes["checker"].Text = d.Checker;
        _boxes["norm"].Text = d.NormController;
        _boxes["approver"].Text = d.Approver;
    }

    /// <summary>
    /// Groups appear in first-appearance order; for example three main-set rows and two ".СО" rows
    /// give "Листов: основной комплект — 3; СО — 2". The layout-tab count is added only when it is
    /// above zero.
    /// </summary>
    private void Count()
    {
        var groups = _rows.GroupBy(r => r.Key).ToList();
        var layout = _rows.Count(r => !r.Entry.Frame.InModel);
        _counter.Text = "Листов: " + string.Join("; ", groups.Select(g => (g.Key.Length == 0 ? "основной комплект" : g.Key.TrimStart('.')) + " — " + g.Count()))
            + (layout > 0 ? $" (на вкладках листов — {layout})" : "");
    }

    private void Move(int step)
    {
        // Items.Refresh is not allowed while a row is being edited, so any edit in progress is
        // committed first.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        if (_grid.SelectedItem is not Row row) return;
        var index = _rows.IndexOf(row);
        var target = index + step;
        // A sheet cannot cross into another document: moving the last main-set row down onto an
        // appendix row does nothing.
        if (target < 0 || target >= _rows.Count || _rows[target].Key != row.Key) return;
        (_rows[index], _rows[target]) = (_rows[target], _rows[index]);
        // GroupBy keeps list order within each group, so every document is renumbered 1, 2, 3… in
        // its new order.
        foreach (var group in _rows.GroupBy(r => r.Key))
        {
            var number = 1;
            foreach (var r in group) r.Number = number++;
        }
        // Row raises no change events, so the grid is re-read; reselecting and scrolling keep the
        // moved row under the user's eye.
        _grid.Items.Refresh();
        _grid.SelectedItem = row;
        _grid.ScrollIntoView(row);
    }

    private void Ok()
    {
        // Commits a title still being typed so it reaches Row.Title before being copied.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        Data = new StampData
        {
            Object = V("object"),
            Building = V("building"),
            Stage = V("stage"),
            Organization = V("org"),
            Date = V("date"),
            Code = V("code"),
            ChiefEngineer = V("chief"),
            Designer = V("designer"),
            Checker = V("checker"),
            NormController = V("norm"),
            Approver = V("approver")
        };
        // The SheetEntry objects passed to the constructor are updated in place; a null title
        // becomes empty before trimming.
        foreach (var r in _rows)
        {
            r.Entry.Number = r.Number;
            r.Entry.Title = (r.Title ?? string.Empty).Trim();
        }
        Sheets = _rows.Select(r => r.Entry).ToList();
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>
    /// Binding source for one grid line; Entry links back to the sheet that Ok updates.
    /// </summary>
    public sealed class Row
    {
        public SheetEntry Entry { get; set; } = null!;
        public string Key { get; set; } = "";
        public string Document { get; set; } = "";
        public int Number { get; set; }
        public string Title { get; set; } = "";
        public string Where { get; set; } = "";
        public string Format { get; set; } = "";
    }
}
