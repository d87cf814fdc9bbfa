/*
 * Keeps a list of luminaire entries that is loaded from luminaires.json in a data folder and grown
 * by parsing .ldt files. Import builds a new list under a lock, copies each parsed file into the
 * folder and drops its cached photometry. It then swaps the new list in and saves it. Items and
 * Search read whichever list reference is current without taking the lock. Photometry parses the
 * stored copy of an entry on first use and caches the result by file name, ignoring case.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Obvovio.Core.Lighting;

/// <summary>
/// The luminaire database: entries read from EULUMDAT files (sub-folders of an imported folder are series),
/// kept as JSON beside copies of the files, with the user's own fields (favourite, cos φ, mounting diameter).
/// </summary>
public sealed class LuminaireStore
{
    public sealed record ImportResult(int Added, int Replaced, int WithWarnings, int Failed);

    /// <summary>
    /// Shared takes the first of these variables that is set and non-empty, in this order, and adds
    /// "Luminaires"; when none is set it uses ApplicationData/.obvovio/Luminaires.
    /// </summary>
    static readonly string[] FolderVariables = ["LOCALAPPDATA", "HOME", "XDG_DATA_HOME", "TEMP"];
    static readonly Lazy<LuminaireStore> shared = new(() => new LuminaireStore(Path.Combine(
        FolderVariables.Select(Environment.GetEnvironmentVariable).FirstOrDefault(s => !string.IsNullOrEmpty(s))
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".obvovio"), "Luminaires")));
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    readonly string _dir;
    readonly object _sync = new();
    readonly ConcurrentDictionary<string, Photometry> _photometry = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Import replaces this reference with a new list instead of changing the old one, so a caller
    /// still holding an earlier Items list keeps a list that does not change.
    /// </summary>
    List<LuminaireEntry> _items = [];

    public static LuminaireStore Shared => shared.Value;

    public LuminaireStore(string folder)
    {
        _dir = folder;
        try
        {
            var db = Path.Combine(_dir, "luminaires.json");
            if (File.Exists(db)) _items = JsonSerializer.Deserialize<List<LuminaireEntry>>(File.ReadAllText(db)) ?? [];
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { _items = []; }
    }

    public IReadOnlyList<LuminaireEntry> Items => _items;

    /// <summary>Imports the bundled catalogue in the background when it holds files the database does not have yet.</summary>
    public static void ImportBundledInBackground(string folder)
    {
        if (!Directory.Exists(folder)) return;
        Task.Run(() =>
        {
            // Only file names are compared, so a bundled file whose name is already stored does
            // not start an import; any new name re-imports the whole folder.
            var have = new HashSet<string>(Shared.Items.Select(e => e.File), StringComparer.OrdinalIgnoreCase);
            if (Files(folder).Any(f => !have.Contains(Path.GetFileName(f)))) Shared.Import(folder, null);
        });
    }

    /// <summary>Reads every .ldt under <paramref name="folder"/>; an entry with the same file name is replaced, keeping the user's fields.</summary>
    public ImportResult Import(string folder, IProgress<string>? progress)
    {
        int added = 0, replaced = 0, warned = 0, failed = 0;
        lock (_sync)
        {
            // The copy lets a failing import leave _items and the saved database as they were.
            var items = _items.ToList();
            Directory.CreateDirectory(_dir);
            foreach (var path in Files(folder))
            {
                progress?.Report(path);
                Photometry p;
                try { p = Eulumdat.Load(path); }
                catch (Exception x) when (x is IOException or IndexOutOfRangeException or ArgumentException or OverflowException or NotSupportedException or UnauthorizedAccessException) { failed++; continue; }
                // For folder Cat and file Cat/Line/Opal/Wide/x.ldt, the directories are [Line,
                // Opal, Wide], giving Series "Line" and Variant "Opal / Wide". A file directly in
                // Cat gives ".", which is removed, so Series is "Cat" and Variant is "".
                var dirs = Path.GetRelativePath(folder, Path.GetDirectoryName(path)!).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
                    .Where(d => d != ".").ToList();
                var lamp = p.Lamps.FirstOrDefault();
                var e = new LuminaireEntry
                {
                    Series = dirs.Count > 0 ? dirs[0] : Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)),
                    Variant = string.Join(" / ", dirs.Skip(1)),
                    Name = p.Name.Length > 0 ? p.Name : Path.GetFileNameWithoutExtension(path),
                    File = Path.GetFileName(path),
                    LengthMm = p.LengthMm, WidthMm = p.WidthMm, HeightMm = p.HeightMm,
                    ColourTemperature = lamp?.ColourTemperature ?? "", ColourRendering = lamp?.ColourRendering ?? "", LampType = lamp?.Type ?? "",
                    Manufacturer = p.Manufacturer, PowerW = p.PowerW, FluxLm = p.LuminaireFluxLm, EfficacyLmPerW = p.EfficacyLmPerW,
                    Warnings = p.Validate().ToList(),
                };
                // Two files with the same name in different sub-folders match here, so the later
                // one in ordinal path order replaces the earlier one, is counted as replaced, and
                // overwrites its copy.
                int i = items.FindIndex(x => string.Equals(x.File, e.File, StringComparison.OrdinalIgnoreCase));
                if (i >= 0)
                {
                    (e.Favorite, e.CosPhi, e.MountDiameterMinMm, e.MountDiameterMaxMm) = (items[i].Favorite, items[i].CosPhi, items[i].MountDiameterMinMm, items[i].MountDiameterMaxMm);
                    items[i] = e; replaced++;
                }
                else { items.Add(e); added++; }
                if (e.Warnings.Count > 0) warned++;
                var copy = Path.Combine(_dir, e.File);
                // No copy is made when the file already is the stored copy, for example when the
                // store's own folder is imported.
                if (!string.Equals(Path.GetFullPath(copy), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) File.Copy(path, copy, true);
                // Removing the cached entry makes the next Photometry call re-read the new copy.
                _photometry.TryRemove(e.File, out _);
            }
            _items = items;
            // Save takes _sync again, which works because Monitor locks are re-entrant on the same
            // thread.
            Save();
        }
        return new ImportResult(added, replaced, warned, failed);
    }

    public void Save()
    {
        lock (_sync)
        {
            Directory.CreateDirectory(_dir);
            var db = Path.Combine(_dir, "luminaires.json");
            // Writing to a .tmp file and then moving it over the database means an interrupted
            // write cannot leave luminaires.json half written.
            File.WriteAllText(db + ".tmp", JsonSerializer.Serialize(_items, Json));
            File.Move(db + ".tmp", db, true);
        }
    }

    /// <summary>Entries holding every word of <paramref name="text"/> in their series, variant, name, maker, file, colour or power.</summary>
    public IEnumerable<LuminaireEntry> Search(string? text, bool usableOnly)
    {
        // Null or blank text gives no words, so All is true and every entry passes, apart from the
        // usable filter.
        var words = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Every word must occur somewhere in this joined text. Power uses the current culture, so
        // 12.5 W reads "12,5" where the decimal separator is a comma.
        return Items.Where(e => (!usableOnly || e.Usable) && words.All(w =>
            $"{e.Series} {e.Variant} {e.Name} {e.Manufacturer} {e.File} {e.ColourTemperature} {e.PowerW:0.#}".Contains(w, StringComparison.CurrentCultureIgnoreCase)));
    }

    /// <summary>The photometry of an entry, read from its stored file once.</summary>
    public Photometry Photometry(LuminaireEntry e) => _photometry.GetOrAdd(e.File, f => Eulumdat.Load(Path.Combine(_dir, f)));

    /// <summary>
    /// The search is recursive, the extension test ignores case, and the ordinal sort keeps the
    /// import order and counts the same from run to run.
    /// </summary>
    static IEnumerable<string> Files(string folder) => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
        .Where(f => f.EndsWith(".ldt", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal);
}
