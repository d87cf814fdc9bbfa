/*
 * Code-behind for the library tab that resolves the LibraryViewModel through ObvovioUi.Vm and
 * passes clicks, tile gestures and context-menu picks to it, or raises its request callbacks
 * (drag, open, reveal, add selection) with a drawing or folder path. The only state kept here is
 * _dragStart. A single press on a tile sets it, and a double click, a button release or a started
 * drag clears it. Adding files or the current selection first goes through TargetGroup, which
 * steers away from the built-in library and asks for a group when there are several. File and
 * folder dialogs are owned by Host.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elrotia.Data;
using Elrotia.WPF.ViewModels;

namespace Elrotia.WPF.Views.Obvovio;

/// <summary>
/// Вкладка «Библиотеки» ленты оболочки: подключённые библиотеки — группы раскрываются щелчком, чертежи — плитками;
/// двойной щелчок — вставка, перетаскивание — запрос на перенос чертежа,
/// ПКМ — вставить, открыть чертёж или показать файл в проводнике. Вся логика — в LibraryViewModel.
/// </summary>
public partial class LibraryTab
{
    /// <summary>
    /// Point where the left button went down on a tile, in this control's coordinates. Null means
    /// no drag is pending.
    /// </summary>
    private Point? _dragStart;

    public LibraryTab()
    {
        InitializeComponent();
    }

    private LibraryViewModel? Lib => ObvovioUi.Vm(this)?.Library;

    /// <summary>
    /// Falls back to MainView.FallbackHost when the control is not inside a WPF window, so the file
    /// dialogs still get an owner.
    /// </summary>
    private Window? Host => Window.GetWindow(this) ?? MainView.FallbackHost?.Invoke();

    private void Dropdown_Click(object sender, RoutedEventArgs e) => ObvovioUi.Dropdown(sender);

    private void Refresh_Click(object sender, RoutedEventArgs e) => Lib?.Refresh();

    private void Insert_Click(object sender, RoutedEventArgs e) => Lib?.Insert();

    private void Group_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is LibraryGroupVm g)
            g.IsOpen = !g.IsOpen;
    }

    private void Tile_Down(object sender, MouseButtonEventArgs e)
    {
        if (Lib is not { } lib || (sender as FrameworkElement)?.DataContext is not LibraryItemVm item)
            return;

        // Selection runs on every press, so the first click of a double click has already selected
        // the tile before it is inserted.
        lib.Select(item);
        // A double click inserts instead of arming a drag. Clearing _dragStart stops the following
        // mouse moves from raising a drag request.
        if (e.ClickCount == 2)
        {
            _dragStart = null;
            lib.Insert(item);
            e.Handled = true;
        }
        else
            _dragStart = e.GetPosition(this);
    }

    private void Tile_Move(object sender, MouseEventArgs e)
    {
        if (_dragStart is not { } start)
            return;

        // The button was released before the pointer moved far enough, so the press was a plain
        // click and the pending drag is dropped.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _dragStart = null;
            return;
        }

        if (Lib is not { } lib || (sender as FrameworkElement)?.DataContext is not LibraryItemVm item)
            return;

        var pos = e.GetPosition(this);
        // The threshold is twice the system drag distance on each axis. With a 4-pixel system
        // minimum, moving 7 px right and 3 px down stays under 8 on both axes and does nothing.
        // Moving 8 px on either axis starts the drag.
        if (Math.Abs(pos.X - start.X) < SystemParameters.MinimumHorizontalDragDistance * 2 &&
            Math.Abs(pos.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance * 2)
            return;

        // Cleared before invoking, so one press yields at most one drag request.
        _dragStart = null;
        lib.DragRequested?.Invoke(item.Path);
    }

    /// <summary>Чертёж из ПКМ-пункта: находим плитку по контексту меню (PlacementTarget).</summary>
    private static LibraryItemVm? ItemOf(object sender)
        => (sender as FrameworkElement)?.DataContext as LibraryItemVm
           ?? (((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget is FrameworkElement fe
               ? fe.DataContext as LibraryItemVm
               : null);

    private void ItemInsert_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            // Selecting first matches the double-click path, which also selects before inserting.
            Lib?.Select(item);
            Lib?.Insert(item);
        }
    }

    private void ItemOpen_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
            Lib?.OpenRequested?.Invoke(item.Path);
    }

    private void ItemReveal_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
            Lib?.RevealRequested?.Invoke(item.Path);
    }

    private void AddGroup_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected library there is no folder to create the group in, so the command
        // does nothing.
        if (Lib is not { } lib || lib.SelectedLibrary is not { } target)
            return;

        // Своя группа — в своей библиотеке: пакетную «OBVOVIO» перезаписывают обновления программы.
        if (target.BuiltIn)
        {
            // For the built-in library the user only gets an explanation and no group is created.
            Ask.Choice("Новая группа",
                "Библиотека «OBVOVIO» поставляется с программой и обновляется вместе с ней — " +
                "свои группы и чертежи добавляйте в «Мою библиотеку» или в подключённую папку.", "Понятно");
            return;
        }

        // The entered name goes to lib.AddGroup through the callback. Any validation of the name
        // is up to the view model.
        Ask.Text("Новая группа", $"Группа в библиотеке «{target.Name}» (подпапка):", "",
            s => lib.AddGroup(s));
    }

    /// <summary>Группа для вставки чертежей/выделения: у встроенной библиотеки спрашиваем подтверждение и
    /// переключаемся на «Мою библиотеку»; одна группа — сразу, 2+ группы — короткий выбор.</summary>
    private LibraryGroupVm? TargetGroup(string title)
    {
        if (Lib is not { } lib)
            return null;

        if (lib.SelectedLibrary is { BuiltIn: true })
        {
            var sure = Ask.Choice(title, "Библиотека «OBVOVIO» поставляется с программой и обновляется вместе " +
                "с ней. Добавить в «Мою библиотеку»?", "Перейти в «Мою библиотеку»", "Отмена");
            // Choice returns the index of the pressed button. Anything other than 0 (the switch
            // button) cancels the whole add.
            if (sure != 0)
                return null;

            // Switches to the first library that is not built in. The group checks below then run
            // against whatever Groups holds after the switch.
            lib.SelectedLibrary = lib.Libraries.FirstOrDefault(l => !l.BuiltIn);
        }

        // With no groups the user is told to create one and nothing is returned. A single group is
        // used without asking.
        if (lib.Groups.Count == 0) { Ask.Choice(title, "В библиотеке ещё нет групп — сначала «＋ Группа».", "Понятно"); return null; }
        if (lib.Groups.Count == 1) return lib.Groups[0];

        // Первой в списке ставим целевую группу.
        var pre = lib.TargetGroup;
        var names = lib.Groups.Select(g => g.Name).ToArray();
        // Moves the view model's target group to the front. For groups A, B, C with target B, the
        // offered order becomes B, A, C.
        if (pre != null)
            names = new[] { pre.Name }.Concat(names.Where(n => n != pre.Name)).ToArray();
        // Only the first eight names are offered. Because the target group is first, it always
        // stays in the list.
        if (names.Length > 8)
            names = names.Take(8).ToArray();

        // The chosen index maps back to a name and then to the first group with that name, so
        // groups with the same name resolve to the first one.
        return Ask.Choice(title, "В какую группу добавить?", names) is { } i ? lib.Groups.First(g => g.Name == names[i]) : null;
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        if (Lib is not { } lib || TargetGroup("Чертежи в библиотеку") is not { } grp)
            return;

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = $"Чертежи в группу «{grp.Name}»",
            Filter = "Чертежи AutoCAD (*.dwg)|*.dwg",
            Multiselect = true
        };
        // A cancelled or closed dialog does not return true, so nothing is added.
        if (dlg.ShowDialog(Host) != true)
            return;

        // All selected paths are handed to the view model in one call.
        lib.AddFiles(grp, dlg.FileNames);
    }

    private void AddSelection_Click(object sender, RoutedEventArgs e)
    {
        if (Lib is not { } lib || TargetGroup("Выделенное — в библиотеку") is not { } grp)
            return;

        // Only the group's folder path is passed. The subscriber to AddSelectionRequested does the
        // actual adding.
        lib.AddSelectionRequested?.Invoke(grp.Path);
    }

    private void AddLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (Lib is not { } lib)
            return;

        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Папка библиотеки: подпапки — группы, файлы DWG — чертежи (можно сетевую)"
        };
        if (dlg.ShowDialog(Host) != true)
            return;

        var path = dlg.FolderName;
        // AddLibrary returns an error message on failure and null on success. Only a message is
        // shown to the user.
        if (lib.AddLibrary(path) is { } error)
            Ask.Choice("Подключить библиотеку", error, "Понятно");
    }

    private void RemoveLibrary_Click(object sender, RoutedEventArgs e)
    {
        // CanRemoveLibrary also gates the command, so a library the view model refuses to detach
        // is left alone without a prompt.
        if (Lib is not { } lib || lib.SelectedLibrary is not { } lb || !lib.CanRemoveLibrary)
            return;

        // Папку удаляем только из списка — файлы на диске остаются.
        if (Ask.Choice("Отключить библиотеку", $"Отключить «{lb.Name}»?\n{lb.Path}\n\nФайлы на диске остаются — папку можно подключить снова.",
                "Отключить", "Отмена") == 0)
            lib.RemoveSelectedLibrary();
    }

    private void RevealLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (Lib is { SelectedLibrary: { } lb })
            Lib.RevealRequested?.Invoke(lb.Path);
    }
}
