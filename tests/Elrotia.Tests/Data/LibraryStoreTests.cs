/*
 * Exercises LibraryStore and its static helpers on temporary folders. Added libraries are stored
 * in the data folder, so a second store built on it sees them. Groups are subfolders of a library,
 * and files loose at its root form the RootGroupName group. Add methods return null on success and
 * a message on failure.
 */
using Elrotia.Data;

namespace Elrotia.Tests.Data;

public class LibraryStoreTests
{
    /// <summary>
    /// Each call creates a new, uniquely named folder, so data and library folders never overlap.
    /// </summary>
    private static string TempDir() => Directory.CreateTempSubdirectory("elrotia-lib").FullName;

    [Fact]
    public void AddedLibraryIsListedAndRemembered()
    {
        string data = TempDir(), folder = Directory.CreateDirectory(Path.Combine(TempDir(), "Щиты")).FullName;
        var store = new LibraryStore(data);

        Assert.Null(store.AddLibrary(folder));

        // The library's name comes from the last folder segment, and user-added libraries are not
        // built-in.
        var lib = Assert.Single(store.Libraries, l => l.Path == folder);
        Assert.Equal(("Щиты", false), (lib.Name, lib.BuiltIn));
        Assert.True(store.IsRemovable(lib));
        // A new store over the same data folder still lists the library, which shows the list is
        // saved.
        Assert.Contains(new LibraryStore(data).Libraries, l => l.Path == folder);   // libraries.json
        Assert.True(store.RemoveLibrary(lib));
        Assert.DoesNotContain(new LibraryStore(data).Libraries, l => l.Path == folder);
    }

    [Fact]
    public void UserLibraryStartsWithDefaultGroups()
    {
        var store = new LibraryStore(TempDir());
        var user = store.Libraries.Single(l => l.Name == LibraryStore.UserLibraryName);
        // Groups lists the default groups in current-culture, case-insensitive order.
        Assert.Equal(LibraryStore.DefaultGroups.OrderBy(g => g, StringComparer.CurrentCultureIgnoreCase),
            LibraryStore.Groups(user).Select(g => g.Name));
        Assert.False(store.IsRemovable(user));
    }

    [Fact]
    public void GroupsAndImportedFilesAreListed()
    {
        // A library is built directly here with no store behind it, so only the static helpers are
        // tested.
        var lib = new DrawingLibrary("L", TempDir(), false);
        Assert.Null(LibraryStore.AddGroup(lib, "Розетки"));
        string source = Path.Combine(TempDir(), "Розетка 2P.dwg");
        File.WriteAllText(source, "x");
        string group = Path.Combine(lib.Path, "Розетки");

        string first = LibraryStore.ImportFile(group, source);
        // Importing the same source twice keeps the first file name and gives the copy a suffix:
        // "Розетка 2P.dwg" becomes "Розетка 2P_2.dwg".
        string second = LibraryStore.ImportFile(group, source);
        File.WriteAllText(Path.Combine(lib.Path, "loose.dwg"), "x");

        Assert.Equal("Розетка 2P_2.dwg", Path.GetFileName(second));
        var groups = LibraryStore.Groups(lib);
        // Named groups are listed before the root group, and root items are named without their
        // extension ("loose").
        Assert.Equal(new[] { "Розетки", LibraryStore.RootGroupName }, groups.Select(g => g.Name));
        Assert.Equal(new[] { first, second }, groups[0].Items.Select(i => i.Path));
        Assert.Equal("loose", Assert.Single(groups[1].Items).Name);
    }

    [Fact]
    public void BadRequestsGiveMessages()
    {
        string data = TempDir(), folder = TempDir();
        var store = new LibraryStore(data);
        var lib = new DrawingLibrary("L", TempDir(), false);

        Assert.NotNull(store.AddLibrary(Path.Combine(folder, "missing")));
        Assert.Null(store.AddLibrary(folder));
        // The same folder with a trailing slash counts as already added.
        Assert.NotNull(store.AddLibrary(folder + "/"));
        // A name made only of a dot and spaces is refused, as is a second group called "A".
        Assert.NotNull(LibraryStore.AddGroup(lib, " . "));
        Assert.Null(LibraryStore.AddGroup(lib, "A"));
        Assert.NotNull(LibraryStore.AddGroup(lib, "A"));
        Assert.DoesNotContain("/", LibraryStore.SafeName("a/b"));
        // A leading dot is dropped, so ".B" is accepted and listed as "B".
        Assert.Null(LibraryStore.AddGroup(lib, ".B"));
        Assert.Contains(LibraryStore.Groups(lib), g => g.Name == "B");
    }

    [Fact]
    public void SameFolderNameGetsANumber()
    {
        var store = new LibraryStore(TempDir());
        string a = Directory.CreateDirectory(Path.Combine(TempDir(), "Lib")).FullName;
        string b = Directory.CreateDirectory(Path.Combine(TempDir(), "Lib")).FullName;
        store.AddLibrary(a);
        store.AddLibrary(b);
        // A second folder with the same last segment "Lib" is named "Lib_2".
        Assert.Equal("Lib_2", store.Libraries.Single(l => l.Path == b).Name);
    }
}
