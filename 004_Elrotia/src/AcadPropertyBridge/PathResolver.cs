using System.Reflection;

namespace AcadPropertyBridge;

/// <summary>Пути рантайма расширения внутри AutoCAD.</summary>
internal static class PathResolver
{
    private const string LibraryFileName = "elrotia_blocks.dwg";
    private static readonly string AssemblyDir =
        System.IO.Path.GetDirectoryName(typeof(PathResolver).Assembly.Location) ?? ".";

    /// <summary>Путь к библиотечному DWG: рядом со сборкой, уровнем выше или в config/ одного из родительских каталогов.</summary>
    private static string ResolveLibraryDwg()
    {
        var next = System.IO.Path.Combine(AssemblyDir, LibraryFileName);
        if (System.IO.File.Exists(next)) return next;
        // уровнем выше каталога сборки
        var parent = System.IO.Directory.GetParent(AssemblyDir)?.FullName;
        if (parent is not null && System.IO.File.Exists(System.IO.Path.Combine(parent, LibraryFileName)))
            return System.IO.Path.Combine(parent, LibraryFileName);
        // поднимаемся вверх, ищем config/elrotia_blocks.dwg
        var cur = new System.IO.DirectoryInfo(AssemblyDir);
        for (var depth = 0; depth < 8 && cur is not null; depth++, cur = cur.Parent)
        {
            var p = System.IO.Path.Combine(cur.FullName, "config", LibraryFileName);
            if (System.IO.File.Exists(p)) return p;
        }
        return next;
    }

    /// <summary>Библиотека условных обозначений (elrotia_blocks.dwg).</summary>
    public static string LibraryDwg { get; } = ResolveLibraryDwg();

    /// <summary>Каталог диагностики в локальных данных приложения.</summary>
    public static string DiagnosticsDir { get; } = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "Elrotia", "diagnostics");
}
