/*
 * Drives LibraryViewModel over a LibraryStore in a temporary data folder. It adds a folder as a
 * library, checks the groups built from its subfolders, filters and selects an item, and checks
 * that Insert passes the item's path to the InsertRequested callback. It then removes the library
 * again.
 */
using Elrotia.Data;
using Elrotia.WPF.ViewModels;

namespace Elrotia.Tests.Wpf;

public class LibraryViewModelTests
{
    [Fact]
    public void GroupsFilterAndInsertFollowTheStore()
    {
        string data = Directory.CreateTempSubdirectory("elrotia-libvm").FullName;
        string folder = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("elrotia-libvm").FullName, "Узлы")).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "Розетки"));
        // Two drawings in one subfolder give one group of two items. The test relies only on their
        // names.
        File.WriteAllBytes(Path.Combine(folder, "Розетки", "Розетка 2P.dwg"), new byte[16]);
        File.WriteAllBytes(Path.Combine(folder, "Розетки", "Выключатель.dwg"), new byte[16]);
        var vm = new LibraryViewModel(new LibraryStore(data));
        string? inserted = null;
        vm.InsertRequested = p => inserted = p;

        // A null result means the folder was added without an error message.
        Assert.Null(vm.AddLibrary(folder));
        Assert.Equal(folder, vm.SelectedLibrary!.Path);
        Assert.True(vm.CanRemoveLibrary);
        var group = Assert.Single(vm.Groups, g => g.Name == "Розетки");
        Assert.Equal(2, group.Items.Count);

        // The lowercase filter still matches "Розетка 2P", so the match ignores case, and it drops
        // "Выключатель".
        vm.Filter = "розетка";
        var item = Assert.Single(vm.Groups.SelectMany(g => g.Items));
        vm.Select(item);
        Assert.True(vm.HasSelected && item.IsSelected);
        vm.Insert();
        Assert.Equal(item.Path, inserted);

        vm.RemoveSelectedLibrary();
        Assert.DoesNotContain(vm.Libraries, l => l.Path == folder);
    }
}
