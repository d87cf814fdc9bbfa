using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Obvovio.Core.Support;

namespace Elrotia.Data;

/// <summary>Элемент библиотеки — файл чертежа (данные, без WPF).</summary>
public sealed record LibraryItem(string Name, string Path, DateTime Modified);

/// <summary>
/// Библиотека как проводник: набор корневых папок
/// <c>библиотека ▸ группы (подпапки) ▸ файлы .dwg</c>. Группы и
/// пользовательские библиотеки — реальные папки на диске; встроенная
/// библиотека приходит корнем. Чистая файловая логика + json-конфиг
/// пользовательских корней.
/// </summary>
public class LibraryStore {
    /// <summary>Группа для файлов, лежащих прямо в корне библиотеки.</summary>
    public const string RootGroupName = "Без группы";
    /// <summary>Имя пользовательской библиотеки в списке библиотек.</summary>
    public const string UserLibraryName = "Моя библиотека";

    /// <summary>
    /// Корень встроенной библиотеки. Задаёт плагин при старте; если не задан
    /// или папки нет — библиотека её просто не показывает.
    /// </summary>
    public static string? BuiltInRoot { get; set; }

    public static readonly string[] DefaultGroups = {
        "Выключатели", "Розетки", "Люстры", "Светильники"
    };

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static LibraryStore Shared { get; } = new LibraryStore();

    private readonly string _configPath;
    private readonly string _userRoot;
    private List<StoredLibrary> _extra;

    public LibraryStore(string? dataDir = null) {
        string dir = dataDir ?? ModuleData.Folder;
        _configPath = System.IO.Path.Combine(dir, "libraries.json");
        _userRoot = System.IO.Path.Combine(dir, "Library");
        _extra = Load();
    }

    /// <summary>
    /// Всегда видимые библиотеки: встроенная (если задана и есть),
    /// «Моя библиотека» (создаётся по требованию) и пользовательские.
    /// </summary>
    public IReadOnlyList<DrawingLibrary> Libraries {
        get {
            List<DrawingLibrary> libs = new();
            string? iso = BuiltInRoot;
            if (iso is { Length: > 0 } && System.IO.Directory.Exists(iso))
                libs.Add(new(Strings.ModuleName, iso, true));
            EnsureUserLibrary();
            libs.Add(new(UserLibraryName, _userRoot, false));
            libs.AddRange(_extra.Select(e => new DrawingLibrary(e.Name, e.Path, false)));
            return libs;
        }
    }

    private void EnsureUserLibrary() {
        try {
            if (System.IO.Directory.Exists(_userRoot)) return;
            System.IO.Directory.CreateDirectory(_userRoot);
            foreach (string g in DefaultGroups)
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(_userRoot, g));
        } catch { /* ignore */ }
    }

    /// <summary>Группы библиотеки: подпапки корня + [Без группы] для файлов в корне.</summary>
    public static IReadOnlyList<LibraryGroup> Groups(DrawingLibrary lib) {
        List<LibraryGroup> groups = new();
        try {
            if (!System.IO.Directory.Exists(lib.Path)) return groups;
            IReadOnlyList<LibraryItem> direct = ReadItems(lib.Path);
            foreach (string dir in System.IO.Directory.GetDirectories(lib.Path)
                .OrderBy(System.IO.Path.GetFileName, StringComparer.CurrentCultureIgnoreCase)) {
                string gname = System.IO.Path.GetFileName(dir);
                if (gname.StartsWith(".", StringComparison.Ordinal)) continue;
                groups.Add(new(gname, dir, ReadItems(dir)));
            }
            if (direct.Count > 0)
                groups.Add(new(RootGroupName, lib.Path, direct));
        } catch { /* ignore */ }
        return groups;
    }

    private static IReadOnlyList<LibraryItem> ReadItems(string dir) {
        try {
            return System.IO.Directory.GetFiles(dir, "*.dwg")
                .Select(f => new LibraryItem(System.IO.Path.GetFileNameWithoutExtension(f), f, System.IO.File.GetLastWriteTime(f)))
                .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        } catch {
            return Array.Empty<LibraryItem>();
        }
    }

    /// <summary>Имя папки без запрещённых символов (точки по краям — тоже нельзя).</summary>
    public static string? SafeName(string? text) {
        string t = (text ?? "").Trim();
        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            t = t.Replace(c, ' ');
        t = t.Trim().Trim('.');
        return t.Length == 0 ? null : t;
    }

    /// <summary>Создать новую группу-папку в библиотеке; на ошибку — текст.</summary>
    public static string? AddGroup(DrawingLibrary lib, string? name) {
        string? safe = SafeName(name);
        if (safe == null) return "Введите имя группы.";
        string path = System.IO.Path.Combine(lib.Path, safe);
        if (System.IO.Directory.Exists(path))
            return $"Группа «{safe}» уже есть.";
        try {
            System.IO.Directory.CreateDirectory(path);
            return null;
        } catch (Exception e) { return "Не удалось создать группу: " + e.Message; }
    }

    /// <summary>Уникальный путь "имя.dwg" в группе (при совпадении: имя_2, имя_3…).</summary>
    public static string FreePath(string groupDir, string name) {
        string safe = SafeName(name) ?? "Группа";
        string target = System.IO.Path.Combine(groupDir, safe + ".dwg");
        int n = 2;
        while (System.IO.File.Exists(target))
            target = System.IO.Path.Combine(groupDir, $"{safe}_{n++}.dwg");
        return target;
    }

    /// <summary>Скопировать внешний файл в группу (уникальное имя); путь назначения.</summary>
    public static string ImportFile(string groupDir, string sourcePath) {
        System.IO.Directory.CreateDirectory(groupDir);
        string target = FreePath(
            groupDir, System.IO.Path.GetFileNameWithoutExtension(sourcePath));
        System.IO.File.Copy(sourcePath, target);
        return target;
    }

    /// <summary>
    /// Подключить реальную папку как библиотеку (не копируется).
    /// null — успех; иначе текст ошибки.
    /// </summary>
    public string? AddLibrary(string folder) {
        string path = (folder ?? "").Trim().TrimEnd('\\', '/');
        if (path.Length == 0 || !System.IO.Directory.Exists(path))
            return "Папка не найдена.";
        if (Libraries.Any(l => string.Equals(l.Path.TrimEnd('\\', '/'), path,
                                             StringComparison.OrdinalIgnoreCase)))
            return "Такая папка уже подключена.";
        string baseName = System.IO.Path.GetFileName(path);
        if (string.IsNullOrWhiteSpace(baseName)) baseName = path;
        string unique = baseName;
        int n = 2;
        while (Libraries.Any(l => string.Equals(l.Name, unique,
                                                StringComparison.CurrentCultureIgnoreCase)))
            unique = $"{baseName}_{n++}";
        _extra.Add(new() { Name = unique, Path = path });
        Save();
        return null;
    }

    /// <summary>Убрать подключённую библиотеку из конфига (папку не трогает).</summary>
    public bool RemoveLibrary(DrawingLibrary lib) {
        int n = _extra.RemoveAll(e => string.Equals(e.Path, lib.Path,
                                                    StringComparison.OrdinalIgnoreCase));
        if (n > 0) Save();
        return n > 0;
    }

    /// <summary>Добавленная (а не встроенная/пользовательская) библиотека.</summary>
    public bool IsRemovable(DrawingLibrary lib) =>
        _extra.Any(e => string.Equals(e.Path, lib.Path, StringComparison.OrdinalIgnoreCase));

    private List<StoredLibrary> Load() {
        try {
            if (!System.IO.File.Exists(_configPath)) return new();
            string json = System.IO.File.ReadAllText(_configPath, Encoding.UTF8);
            return JsonSerializer.Deserialize<List<StoredLibrary>>(json, JsonOptions) ?? new();
        } catch {
            return new();
        }
    }

    private void Save() {
        try {
            string? dir = System.IO.Path.GetDirectoryName(_configPath);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(_configPath,
                JsonSerializer.Serialize(_extra, JsonOptions), new UTF8Encoding(false));
        } catch { /* ignore */ }
    }

    private sealed class StoredLibrary {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
    }
}
