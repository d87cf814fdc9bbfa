/*
 * Builds a modal window that lists plan groups as grid rows, each with a keep flag the user can
 * change. A line under the grid shows a running total. Every action button closes the window with
 * DialogResult true and records its Outcome in Result. The caller then reads Result, Rows and
 * TrimAxes after ShowDialog returns to decide whether to apply, preview or pick on the drawing.
 * Cancel and Escape close the window with false, so Result keeps its default, Cancel. The only
 * event a row raises is for Keep, and that event is what refreshes the total.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Elrotia.Domain.Plan;
using Elrotia.WPF;
using Obvovio.Ui.Controls;

namespace Elrotia.WPF.Views;

/// <summary>строка таблицы чистки плана: слой, что это, сколько объектов, на что похоже, оставить ли</summary>
public sealed class PlanCleanRow : INotifyPropertyChanged
{
    /// <summary>
    /// Key is copied from the group but never shown in the grid; the other text and count fields
    /// fill read-only columns and never change after the initializer.
    /// </summary>
    public string Key { get; init; } = "";
    public string Layer { get; init; } = "";
    public string What { get; init; } = "";
    public int Count { get; init; }
    public string Kind { get; init; } = "";
    public string Note { get; init; } = "";

    private bool _keep;

    public bool Keep
    {
        get => _keep;
        set
        {
            // Raising only on a real change means setting a row to the value it already has does
            // not recompute the total.
            if (_keep == value)
                return;
            _keep = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Keep)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>окно проверки чистки плана: сначала показывает список вместо того чтобы убирать сразу.<para/>
/// «Посмотреть на плане» закрывает окно, убираемое гаснет на чертеже.<para/>
/// «Убрать как это» и «Оставить как это» тоже закрывают окно: на чертеже щёлкают объект, и его группа
/// убирается или остаётся</summary>
public sealed class PlanCleanDialog : Window
{
    public enum Outcome
    {
        /// <summary>
        /// Cancel is the first member, so it is the value Result holds when the window closes
        /// without any action button being clicked.
        /// </summary>
        Cancel,
        Apply,
        Preview,
        PickRemove,
        PickKeep
    }

    private readonly TextBlock _total = new() { Margin = new Thickness(0, 6, 0, 0), FontWeight = FontWeights.SemiBold };
    /// <summary>
    /// Assigned in the constructor after the buttons are built; TrimAxes treats an unchecked or
    /// indeterminate box as false.
    /// </summary>
    private readonly CheckBox _trim;

    public ObservableCollection<PlanCleanRow> Rows { get; }
    public Outcome Result { get; private set; }
    public bool TrimAxes => _trim.IsChecked == true;

    public PlanCleanDialog(IEnumerable<PlanGroup> groups, string info, bool trimAxes = true)
    {
        Title = "Очистить план";
        Width = 720;
        Height = 620;
        MinWidth = 560;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        ObvovioTheme.Apply(this);

        // Keep is set in the object initializer before any handler is attached, so building the
        // rows does not trigger UpdateTotal; Note is filled only for groups marked Remembered.
        Rows = new ObservableCollection<PlanCleanRow>(groups.Select(g => new PlanCleanRow
        {
            Key = g.Key,
            Layer = g.Layer,
            What = g.What,
            Count = g.Count,
            Kind = PlanCleaner.KindText(g.Kind),
            Keep = g.Keep,
            Note = g.Remembered ? "как в прошлый раз" : ""
        }));
        // Every row gets a handler, and since rows raise only for Keep, toggling any checkbox
        // recomputes the totals over all rows.
        foreach (PlanCleanRow r in Rows)
            r.PropertyChanged += (_, _) => UpdateTotal();

        var root = new DockPanel { Margin = new Thickness(14) };
        var lead = new TextBlock
        {
            Text = $"{info} Отмеченное остаётся на плане, остальное переносится на скрытый выключенный слой — вернуть можно командой «Вернуть скрытое».",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(lead, Dock.Top);
        root.Children.Add(lead);

        // DockPanel docks children in the order they are added: the buttons go to the bottom
        // first, then the total above them, then the trim checkbox above that, and the grid, added
        // last, fills the remaining space.
        var buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);

        // посмотреть закрывает окно: убираемое гаснет на чертеже
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(Btn("Посмотреть на плане", Outcome.Preview,
            "Окно закроется: убираемое погаснет на чертеже, потом можно вернуться к списку", false));
        // выбор по объектам тоже закрывает окно: автокад ждёт клики
        left.Children.Add(Btn("Убрать как это…", Outcome.PickRemove,
            "На чертеже видно то, что останется. Щёлкните лишний объект — уберётся вся его группа (тот же слой и вид). Enter — вернуться к списку",
            false));
        left.Children.Add(Btn("Оставить как это…", Outcome.PickKeep,
            "На чертеже видно то, что уйдёт. Щёлкните нужный объект — вся его группа останется на плане. Enter — вернуться к списку",
            false));
        DockPanel.SetDock(left, Dock.Left);
        buttons.Children.Add(left);

        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(Btn("Очистить", Outcome.Apply, "Убрать неотмеченное на скрытый слой", primary: true));
        // IsCancel makes this button close the dialog with DialogResult false without touching
        // Result.
        var cancel = new Button
        {
            Content = "Отмена",
            Padding = new Thickness(12, 5, 12, 5),
            MinWidth = 80,
            IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0)
        };
        if (TryFindResource("BtnSecondary") is Style sCancel)
            cancel.Style = sCancel;
        right.Children.Add(cancel);
        buttons.Children.Add(right);
        root.Children.Add(buttons);

        DockPanel.SetDock(_total, Dock.Bottom);
        root.Children.Add(_total);

        _trim = new CheckBox
        {
            Content = "Оси обрезать до марок — оставить у кружков хвостики около сантиметра (линии осей не идут через весь план)",
            IsChecked = trimAxes,
            Margin = new Thickness(0, 8, 0, 0),
            ToolTip = "Целые линии осей не удаляются — уходят на скрытый слой; «Вернуть скрытое» возвращает оси как были"
        };
        DockPanel.SetDock(_trim, Dock.Bottom);
        root.Children.Add(_trim);

        var grid = new DataGrid
        {
            ItemsSource = Rows,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Extended,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowHeaderWidth = 0,
            Background = ObvovioTheme.Brush("B.Surface"),
            HorizontalGridLinesBrush = ObvovioTheme.Brush("B.Border")
        };
        // The PropertyChanged trigger writes Keep as soon as the box is clicked, so the total
        // updates without the user leaving the cell.
        grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Оставить",
            Binding = new System.Windows.Data.Binding(nameof(PlanCleanRow.Keep))
                { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 70
        });
        grid.Columns.Add(new DataGridTextColumn { Header = "Слой", Binding = new System.Windows.Data.Binding(nameof(PlanCleanRow.Layer)), IsReadOnly = true, Width = new DataGridLength(1.3, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Что", Binding = new System.Windows.Data.Binding(nameof(PlanCleanRow.What)), IsReadOnly = true, Width = new DataGridLength(1.3, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Объектов", Binding = new System.Windows.Data.Binding(nameof(PlanCleanRow.Count)), IsReadOnly = true, Width = 75 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Похоже на", Binding = new System.Windows.Data.Binding(nameof(PlanCleanRow.Kind)), IsReadOnly = true, Width = new DataGridLength(1.5, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "", Binding = new System.Windows.Data.Binding(nameof(PlanCleanRow.Note)), IsReadOnly = true, Width = 115 });

        // пробел переключает выделенные строки: если все оставлены — все убираются, иначе все остаются
        grid.PreviewKeyDown += (_, e) =>
        {
            // Space with nothing selected falls through to the grid's normal handling.
            if (e.Key != System.Windows.Input.Key.Space || grid.SelectedItems.Count == 0)
                return;
            // If all selected rows are kept, they all become unkept; otherwise they all become
            // kept. For example, three selected rows with two kept and one not all end up kept.
            bool keep = !grid.SelectedItems.Cast<PlanCleanRow>().All(r => r.Keep);
            foreach (object o in grid.SelectedItems)
                ((PlanCleanRow)o).Keep = keep;
            // Marking the key handled stops the grid from also toggling the current cell's
            // checkbox on the same press.
            e.Handled = true;
        };

        root.Children.Add(grid);
        Content = root;

        KeyDown += (_, e) =>
        {
            // Setting DialogResult false closes the modal window and leaves Result at Cancel.
            if (e.Key == System.Windows.Input.Key.Escape)
                DialogResult = false;
        };
        // Shows the total for the initial keep flags, since the row handlers fire only on later
        // changes.
        UpdateTotal();
    }

    private Button Btn(string text, Outcome outcome, string tip, bool primary)
    {
        // Only the primary button is the default, so Enter triggers Apply; if the style resource
        // is missing, the button keeps the default look.
        var b = new Button
        {
            Content = text,
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = primary,
            ToolTip = tip
        };
        if (TryFindResource(primary ? "BtnPrimary" : "BtnSecondary") is Style s)
            b.Style = s;
        b.Click += (_, _) =>
        {
            // Result is set before DialogResult because setting DialogResult closes the window,
            // and the caller reads Result afterwards.
            Result = outcome;
            DialogResult = true;
        };
        return b;
    }

    private void UpdateTotal()
    {
        // Counts are summed per row, not per row count: rows of 10 kept and 5 not kept give 10
        // staying out of 15, with 5 going to the hidden layer.
        int stays = Rows.Where(r => r.Keep).Sum(r => r.Count);
        int total = Rows.Sum(r => r.Count);
        _total.Text = $"Останется объектов: {stays} из {total}; на скрытый слой уйдёт {total - stays}. Пробел — переключить выделенные строки.";
    }
}
