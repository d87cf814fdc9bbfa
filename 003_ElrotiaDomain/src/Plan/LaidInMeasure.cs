/*
 * Defines the catalogue of laying methods for plan runs and converts lists of run lengths between
 * summed totals, display text and a compact key=length string. Every helper resolves keys through
 * Get, so unknown keys fall back to the first catalogue entry. Sum orders its output by catalogue
 * position, and Unpack feeds back through Sum, so packed text read again yields merged totals.
 */
namespace Elrotia.Domain.Plan;

/// Sposoby prokladki
public sealed record LayingWay(
    string Key,
    string Name,
    string Short,
    LayingKind Kind,
    bool CarriesDrop,
    double? ElevationM = null);

/// <summary>
/// One length in metres laid by a method key; keys outside the catalogue are counted as Open,
/// because Get falls back to it.
/// </summary>
public sealed record LayingRun(string Method, double LengthM);

public sealed record LayingDrop(string Method, double LengthM, P2 At);

public static class LayingMethods
{
    public const string Open = "open";
    public const string Duct = "duct";
    public const string Pipe = "pipe";

    public const string Wire = "wire";
    public const string Ceiling = "ceiling";
    public const string Wall = "wall";
    public const string Floor = "floor";
    public const string Tray = "tray";

    /// <summary>
    /// Same key as Open; Normalize turns this default into null.
    /// </summary>
    public const string Default = "open";
    /// <summary>
    /// Inherit key; ByKind counts lengths with this key as drop rather than open.
    /// </summary>
    public const string None = LayingWayKeys.Inherit;

    /// <summary>
    /// Order matters: entry 0 is the fallback of Get, and Sum, Text and Pack list totals in this
    /// order. Only Floor sets an elevation, at zero.
    /// </summary>
    public static readonly IReadOnlyList<LayingWay> All = new[]
    {
        new LayingWay(Open,    LayingWayLabels.Utilities.Open,  LayingWayLabels.Utilities.Open,      LayingKind.Open,   true),
        new LayingWay(Duct,    LayingWayLabels.Utilities.Duct,  LayingWayLabels.Utilities.DuctShort, LayingKind.Open,   true),
        new LayingWay(Pipe,    LayingWayLabels.Utilities.Pipe,  LayingWayLabels.Utilities.PipeShort, LayingKind.Open,   true),
        new LayingWay(Wire,    LayingWayLabels.Utilities.Wire,  LayingWayLabels.Utilities.Wire,      LayingKind.Open,   false),
        new LayingWay(LayingWayKeys.Inherit, LayingWayLabels.Utilities.Inherit, LayingWayLabels.Utilities.Inherit,  LayingKind.Open,   false),
        new LayingWay(Ceiling, LayingWayLabels.Utilities.Ceiling, LayingWayLabels.Utilities.Ceiling,  LayingKind.Hidden, false),
        new LayingWay(Wall,    LayingWayLabels.Utilities.Wall,  LayingWayLabels.Utilities.WallShort, LayingKind.Hidden, true),
        new LayingWay(Floor,   LayingWayLabels.Utilities.Floor, LayingWayLabels.Utilities.FloorShort,LayingKind.Hidden, false, 0),
    };

    /// <summary>
    /// Builds a new list on each read, leaving out the Inherit entry.
    /// </summary>
    public static IReadOnlyList<LayingWay> Assignable =>
        All.Where(w => w.Key != LayingWayKeys.Inherit).ToList();

    public static LayingWay Get(string? key) =>
        All.FirstOrDefault(w => w.Key == key) ?? All[0];

    /// <summary>
    /// Returns null for null, Inherit, Open and any key not in the catalogue, so only a non-default
    /// catalogue key is kept.
    /// </summary>
    public static string? Normalize(string? key) =>
        (key is not null && key != LayingWayKeys.Inherit && key != Open && All.Any(w => w.Key == key))
            ? key : null;

    public static IReadOnlyList<LayingRun> Sum(IEnumerable<LayingRun> runs)
    {
        // Grouping by the resolved key merges unknown methods into Open; for example duct 2, bogus
        // 1 and open 0.5 give open 1.5 then duct 2. Totals at or below 1e-9 are dropped.
        var by = runs.GroupBy(r => Get(r.Method).Key).ToDictionary(g => g.Key, g => g.Sum(r => r.LengthM));
        return All.Where(w => by.TryGetValue(w.Key, out double m) && m > 1e-9)
                  .Select(w => new LayingRun(w.Key, by[w.Key])).ToList();
    }

    public static string Text(IEnumerable<LayingRun> runs)
    {
        var ru = System.Globalization.CultureInfo.GetCultureInfo(LayingWayLabels.Utilities.LengthUnit);
        var rows = Sum(runs);
        // No runs, or only zero-length ones, yield the Inherit label instead of an empty string.
        return rows.Count == 0 ? LayingWayLabels.Utilities.Inherit
             : string.Join(LayingWayLabels.Utilities.TextSeparator,
                 rows.Select(r => $"{Get(r.Method).Short}{LayingWayLabels.Utilities.ShortLengthSeparator}{r.LengthM.ToString(LayingWayLabels.Utilities.LengthFormat, ru)}"))
               + LayingWayLabels.Utilities.TextSuffix;
    }

    public static string? Pack(IEnumerable<LayingRun> runs)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var rows = Sum(runs);
        // Lengths are rounded to two decimals in invariant culture; an empty sum gives null rather
        // than an empty string.
        return rows.Count == 0 ? null
             : string.Join(LayingWayLabels.Utilities.PackSeparator, rows.Select(r => $"{r.Method}{LayingWayLabels.Utilities.PackLengthSeparator}{Math.Round(r.LengthM, 2).ToString(inv)}"));
    }

    public static IReadOnlyList<LayingRun> Unpack(string? text)
    {
        var acc = new List<LayingRun>();
        if (string.IsNullOrWhiteSpace(text)) return acc;
        foreach (var part in text.Split(';'))
        {
            var kv = part.Split('=');
            // A part is kept only with exactly one '=', a catalogue key (Inherit included) and a
            // positive invariant number; anything else is skipped silently.
            if (kv.Length == 2 && All.Any(w => w.Key == kv[0])
                && double.TryParse(kv[1], System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out double m) && m > 0)
                acc.Add(new LayingRun(kv[0], m));
        }
        // Sum merges repeated keys, so duct=1.5;duct=2 comes back as one duct run of 3.5.
        return Sum(acc);
    }

    public static (double open, double drop, double hidden) ByKind(IEnumerable<LayingRun> runs)
    {
        double open = 0, hidden = 0, drop = 0;
        foreach (var r in runs)
        {
            var w = Get(r.Method);
            // Tuple order is open, drop, hidden. Unknown methods resolve to Open and count as
            // open.
            if (w.Key == LayingWayKeys.Inherit) drop += r.LengthM;
            else if (w.Kind == LayingKind.Hidden) hidden += r.LengthM;
            else open += r.LengthM;
        }
        return (open, drop, hidden);
    }
}
