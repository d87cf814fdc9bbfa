using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Elrotia.Domain.Models;
using Elrotia.WPF.ViewModels;

namespace Elrotia.WPF.Views.Obvovio;

public partial class EpTab : UserControl
{
    public EpTab() => InitializeComponent();

    private ObvovioShellViewModel? Vm => ObvovioUi.Vm(this);

    /// <summary>Выделенная строка списка: цель двойного щелчка и действий контекстного меню.</summary>
    private ReceiverItemViewModel? Current => List.SelectedItem as ReceiverItemViewModel;

    private void Act_Click(object sender, RoutedEventArgs e) => ObvovioUi.Act(sender);
    private void Dropdown_Click(object sender, RoutedEventArgs e) => ObvovioUi.Dropdown(sender);

    /// <summary>Двойной щелчок по строке открывает диалог «Изменить ЭП».</summary>
    private void List_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Двойной щелчок по флажку диалог не открывает.
        if (e.OriginalSource is DependencyObject d && FindParent<CheckBox>(d) is not null)
            return;
        if (Current is { } r)
            Vm?.Act("ui:epEdit", r);
    }

    /// <summary>
    /// Выделение списка переносится в отметки строк: снятые строки теряют отметку,
    /// добавленные получают её и становятся якорем для Shift-щелчка по флажку.
    /// </summary>
    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        foreach (var removed in e.RemovedItems.OfType<ReceiverItemViewModel>())
            removed.IsSelected = false;
        foreach (var added in e.AddedItems.OfType<ReceiverItemViewModel>())
        {
            added.IsSelected = true;
            _anchor = added;
        }
    }

    public static EpTab? DragSourceTab { get; private set; }

    private List<ReceiverItemViewModel> Marked() =>
        List.Items.OfType<ReceiverItemViewModel>().Where(x => x.IsSelected).ToList();

    /// <summary>
    /// Начало жеста перетаскивания: запоминается строка под курсором и точка нажатия.
    /// Само перетаскивание начинается в Move после заметного сдвига; щелчок по флажку жест не начинает.
    /// </summary>
    private void List_PreviewDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = null;
        _deferredSelect = false;
        if (e.OriginalSource is not DependencyObject src || FindParent<CheckBox>(src) is not null)
            return;
        if (FindParent<ListBoxItem>(src)?.DataContext is not ReceiverItemViewModel row)
            return;
        _dragStart = e.GetPosition(List);
        _dragRow = row;
        _dragRowWasMarked = row.IsSelected;
        // Помеченная строка без модификаторов при нескольких отметках: выбор откладывается до отпускания,
        // чтобы жест мог перетащить все помеченные строки.
        if (row.IsSelected && Keyboard.Modifiers == ModifierKeys.None && Marked().Count > 1)
        {
            _deferredSelect = true;
            e.Handled = true;
        }
    }

    private void List_PreviewMove(object sender, MouseEventArgs e)
    {
        if (_dragStart is not { } start || _dragRow is not { } row || e.LeftButton != MouseButtonState.Pressed)
            return;
        var p = e.GetPosition(List);
        if (Math.Abs(p.X - start.X) < SystemParameters.MinimumHorizontalDragDistance * 2 &&
            Math.Abs(p.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance * 2)
            return;
        _dragStart = null;
        _deferredSelect = false;
        var rows = _dragRowWasMarked ? Marked() : new List<ReceiverItemViewModel> { row };
        if (rows.Count == 0)
            rows.Add(row);
        var caption = rows.Count == 1 ? $"поз. {row.Position} {row.Name}" : $"{rows.Count} ЭП";
        DragSourceTab = this;
        Mouse.Capture(null);
        Vm?.Plan.DragReceivers(rows.Select(x => x.Model).ToList(), caption);
    }

    private void List_PreviewUp(object sender, MouseButtonEventArgs e)
    {
        if (_deferredSelect && _dragRow is { } row)
            List.SelectedItem = row;
        _dragStart = null;
        _deferredSelect = false;
    }

    private ReceiverItemViewModel? _anchor;
    private Point? _dragStart;
    private ReceiverItemViewModel? _dragRow;
    private bool _dragRowWasMarked;
    private bool _deferredSelect;

    /// <summary>
    /// Щелчок по флажку строки:
    ///  — Shift+щелчок: строки от якоря до этой получают состояние отметки якоря;
    ///  — иначе строка становится якорем, флажок переключается как обычно.
    /// </summary>
    private void Check_PreviewDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not CheckBox { DataContext: ReceiverItemViewModel row })
            return;

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _anchor is not null && !ReferenceEquals(_anchor, row))
        {
            var all = List.Items.OfType<ReceiverItemViewModel>().ToList();
            var from = all.IndexOf(_anchor);
            var to = all.IndexOf(row);
            if (from >= 0 && to >= 0)
            {
                var lit = _anchor.IsSelected;
                foreach (var r in all.Skip(Math.Min(from, to)).Take(Math.Abs(from - to) + 1))
                    r.IsSelected = lit;
                _anchor = row;
                e.Handled = true;
                return;
            }
        }

        _anchor = row;
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Current is { } r)
            Vm?.Act("ui:epEdit", r);
    }

    private void Dup_Click(object sender, RoutedEventArgs e)
    {
        if (Current is { } r)
            Vm?.Act("ui:epDup", r);
    }

    private void Del_Click(object sender, RoutedEventArgs e)
    {
        if (Current is { } r)
            Vm?.Act("ui:epDel", r);
    }

    /// <summary>
    /// Кнопка «В щит»: помеченные ЭП, иначе выделенная строка, передаются в пул выбранного щита
    /// или в одну из его групп.
    /// </summary>
    private void ToPanel_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || sender is not Button b)
            return;
        // Помеченные, иначе выделенная строка; щит — выбранный в модели
        var picked = vm.Main.Receivers.Where(r => r.IsSelected).ToList();
        if (picked.Count == 0 && Current is { } cur)
            picked.Add(cur);
        var menu = new ContextMenu { PlacementTarget = b, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        if (picked.Count == 0)
            menu.Items.Add(new MenuItem { Header = "Отметьте ЭП флажками или выберите строку", IsEnabled = false });
        else if (vm.Main.SelectedPanel is not { } panel)
            menu.Items.Add(new MenuItem { Header = "В проекте нет щитов — вкладка «Щиты» → «Добавить щит»", IsEnabled = false });
        else
        {
            var root = new MenuItem { Header = $"В пул щита {panel.Name} ({picked.Count} ЭП)" };
            root.Click += (_, _) =>
            {
                foreach (var r in vm.Main.Receivers)
                    r.IsSelected = picked.Contains(r);
                if (vm.Main.AssignToPanelCommand.CanExecute(null))
                    vm.Main.AssignToPanelCommand.Execute(null);
            };
            menu.Items.Add(root);
            // Группы щита: пункт на каждую группу.
            if (panel.Groups.Count > 0)
                menu.Items.Add(new Separator());
            foreach (var grp in panel.Groups)
            {
                var item = new MenuItem { Header = $"гр.{grp.GroupNumber}  {grp.Name}" };
                item.Click += (_, _) =>
                {
                    foreach (var r in picked)
                        vm.Main.AssignEpToGroup(r, grp);
                };
                menu.Items.Add(item);
            }
        }
        menu.IsOpen = true;
    }

    private static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null && d is not T)
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }
}
