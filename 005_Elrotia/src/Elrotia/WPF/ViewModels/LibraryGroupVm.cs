/*
 * View model for one library subfolder: its name, its path and its drawing items. The count text
 * and the empty flag are derived from Items.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Elrotia.Data;

namespace Elrotia.WPF.ViewModels;

/// <summary>
/// Подпапка библиотеки — группа чертежей.
/// </summary>
public partial class LibraryGroupVm : ObservableObject
{
    public LibraryGroupVm(string name, string path)
    {
        Name = name;
        Path = path;
    }

    public string Name { get; }
    public string Path { get; }

    public ObservableCollection<LibraryItemVm> Items { get; } = [];

    /// <summary>
    /// With no items this shows "пусто"; with 5 items it shows "5".
    /// </summary>
    public string CountText => Items.Count == 0 ? "пусто" : Items.Count.ToString();
    public bool IsEmpty => Items.Count == 0;

    /// <summary>
    /// Groups start open; LibraryViewModel.TargetGroup falls back to the first open group.
    /// </summary>
    [ObservableProperty] private bool _isOpen = true;
}
