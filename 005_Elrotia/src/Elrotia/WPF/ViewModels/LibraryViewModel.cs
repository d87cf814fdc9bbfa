/*
 * Shows the libraries from LibraryStore and the groups of the selected one, and rebuilds every
 * group and item view model whenever the library, the filter or the disk contents change. Refresh
 * reads the libraries again and restores the earlier one by path. Rebuild applies the text filter
 * and restores the selected drawing by path, because the objects are new each time. Insert and the
 * Action properties only hand a file path to whoever subscribes. The add methods write through
 * LibraryStore and then rebuild.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elrotia.Data;

namespace Elrotia.WPF.ViewModels;

/// <summary>
/// Библиотека чертежей: список библиотек, группы выбранной библиотеки с
/// фильтром по тексту, вставка чертежа и пополнение библиотеки.
/// </summary>
public partial class LibraryViewModel : ObservableObject
{
    /// <summary>
    /// When no store is passed in, LibraryStore.Shared is used.
    /// </summary>
    private readonly LibraryStore _store;

    public LibraryViewModel(LibraryStore? store = null)
    {
        _store = store ?? LibraryStore.Shared;
    }

    /// <summary>
    /// This makes EnsureLoaded run only once; Refresh sets the flag too.
    /// </summary>
    private bool _loaded;
    public ObservableCollection<Elrotia.Data.DrawingLibrary> Libraries { get; } = [];
    public ObservableCollection<LibraryGroupVm> Groups { get; } = [];

    [ObservableProperty] private Elrotia.Data.DrawingLibrary? _selectedLibrary;
    [ObservableProperty] private LibraryItemVm? _selected;

    [ObservableProperty] private string _filter = "";
    [ObservableProperty] private string _summary = "";

    /// <summary>Вставить чертёж на открытую схему (обрабатывается вкладкой).</summary>
    public Action<string>? InsertRequested { get; set; }
    public Action<string>? DragRequested { get; set; }
    public Action<string>? OpenRequested { get; set; }
    public Action<string>? AddSelectionRequested { get; set; }
    public Action<string>? RevealRequested { get; set; }

    public bool HasSelected => Selected is not null;

    public bool CanRemoveLibrary
        => SelectedLibrary is { } l && _store.IsRemovable(l);

    /// <summary>Группа для нового чертежа: где сейчас выбор, иначе раскрытая.</summary>
    public LibraryGroupVm? TargetGroup
        => Selected?.Group ?? Groups.FirstOrDefault(g => g.IsOpen) ?? Groups.FirstOrDefault();

    // ------------------------------------------------------------------ состав

    partial void OnSelectedLibraryChanged(Elrotia.Data.DrawingLibrary? value)
    {
        // Selection is dropped because item paths belong to the previous library.
        Rebuild(null);
        OnPropertyChanged(nameof(CanRemoveLibrary));
    }

    partial void OnSelectedChanged(LibraryItemVm? oldValue, LibraryItemVm? newValue)
    {
        // The flags are kept in step so that at most one item is shown as selected.
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
        OnPropertyChanged(nameof(HasSelected));
    }

    /// <summary>Фильтр пересобирает группы, сохраняя выбранный чертёж.</summary>
    partial void OnFilterChanged(string value)
        => Rebuild(keepItem: Selected?.Path);

    /// <summary>Загружает библиотеки при первом обращении.</summary>
    public void EnsureLoaded()
    {
        if (_loaded) return;
        Refresh();
    }

    /// <summary>Перечитывает папки с диска (новые чертежи из схем появляются сами).</summary>
    public void Refresh()
    {
        _loaded = true;
        // Paths are captured before clearing, because the library and item objects are all
        // replaced.
        var keepLib = SelectedLibrary?.Path;
        var keepItem = Selected?.Path;

        Libraries.Clear();
        foreach (var l in _store.Libraries) Libraries.Add(l);

        // Выбираем библиотеку с чертежами, а не первую в списке: первая может
        // оказаться пустой.
        SelectedLibrary = Libraries.FirstOrDefault(l => l.Path == keepLib)
                          ?? Libraries.FirstOrDefault(l => LibraryStore.Groups(l).Any(g => g.Items.Count > 0))
                          ?? Libraries.FirstOrDefault();

        // This explicit rebuild restores the kept drawing. The rebuild from the SelectedLibrary
        // setter passes null, and when the same library is selected again the setter does not fire
        // at all.
        Rebuild(keepItem);
    }

    private void Rebuild(string? keepItem)
    {
        // Setting Selected to null also clears the old item's IsSelected through
        // OnSelectedChanged.
        Groups.Clear();
        Selected = null;
        var lib = SelectedLibrary;
        // With no library, the groups stay empty and only the summary changes.
        if (lib is null) { Summary = "Библиотек нет"; return; }

        // Filter is trimmed, so a filter of only spaces filters nothing.
        var filter = (Filter ?? "").Trim();
        int shown = 0;
        foreach (var grp in LibraryStore.Groups(lib))
        {
            var vm = new LibraryGroupVm(grp.Name, grp.Path);
            foreach (var item in grp.Items)
            {
                // An item stays if its own name or its group's name contains the filter, ignoring
                // case; the filter "щит" keeps every drawing in a group named "Щиты".
                if (filter.Length > 0
                    && !item.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                    && !grp.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)) continue;
                vm.Items.Add(new LibraryItemVm(item, vm));
            }
            // Под фильтром пустые группы прячем целиком.
            if (filter.Length > 0 && vm.Items.Count == 0) continue;
            // shown counts only the items that pass the filter, in every group that is shown.
            shown += vm.Items.Count;
            Groups.Add(vm);
        }

        // If the kept drawing is filtered out or gone, nothing is selected.
        Selected = keepItem is null
            ? null
            : Groups.SelectMany(g => g.Items).FirstOrDefault(i => i.Path == keepItem);

        // A missing folder takes precedence over the counts; otherwise the summary shows matches
        // under a filter, or the totals.
        Summary = !Directory.Exists(lib.Path)
            ? "Папка недоступна: " + lib.Path
            : filter.Length > 0
                ? $"Найдено: {shown}"
                : $"Групп {Groups.Count}, чертежей {shown}"
                  + (lib.BuiltIn ? " · поставляется с программой" : "");
    }

    // ------------------------------------------------------------------ действия

    public void Select(LibraryItemVm item) => Selected = item;

    /// <summary>Вставить чертёж в схему: обрабатывается вкладкой.</summary>
    public void Insert(LibraryItemVm? item = null)
    {
        // An explicit item wins over Selected; with neither, or with no subscriber, nothing
        // happens.
        if ((item ?? Selected) is { } target) InsertRequested?.Invoke(target.Path);
    }

    /// <summary>Новая группа — папка в выбранной библиотеке; возвращает текст ошибки или null.</summary>
    public string? AddGroup(string name)
    {
        if (SelectedLibrary is not { } lib) return "Библиотека не выбрана";
        // A null result means the group was created; the rebuild keeps the current selection.
        var result = LibraryStore.AddGroup(lib, name);
        if (result is null) Rebuild(Selected?.Path);
        return result;
    }

    /// <summary>Перетащенные в группу DWG — копируются в её папку.</summary>
    public int AddFiles(LibraryGroupVm group, System.Collections.Generic.IEnumerable<string> files)
    {
        int added = 0;
        string? first = null;
        foreach (var file in files)
        {
            // When the loop ends, first holds the path from the last successful import. Failures
            // are logged and skipped, and added counts only successes.
            try { first = LibraryStore.ImportFile(group.Path, file); added++; }
            catch (Exception ex) { Dbg.Error($"Библиотека: добавить файл {file}", ex); }
        }

        // The rebuild runs even when nothing was imported; in that case first is null and nothing
        // is selected.
        Rebuild(first);
        return added;
    }

    /// <summary>Подключает папку как новую библиотеку; возвращает текст ошибки или null.</summary>
    public string? AddLibrary(string folder)
    {
        // A non-null result is an error, and nothing is refreshed.
        if (_store.AddLibrary(folder) is { } error) return error;
        Refresh();
        // The last library in the refreshed list is selected.
        SelectedLibrary = Libraries.LastOrDefault();
        return null;
    }

    public void RemoveSelectedLibrary()
    {
        // Selection is cleared before Refresh, so Refresh picks a library with drawings, or
        // failing that the first one.
        if (SelectedLibrary is { } lib && _store.RemoveLibrary(lib)) { SelectedLibrary = null; Refresh(); }
    }
}
