/*
 * Lighting norm rows are read lazily from a JSON resource embedded in this assembly, and the norms
 * can be searched or used in calculations. The first read of Rows runs Load, and later reads reuse
 * the cached list. Search ranks rows that contain every query word ahead of rows that only match
 * shortened word stems. Step moves a value along Scale. MaintenanceFactor, RoomIndex and
 * MaxPowerDensity are separate calculations, and the result of RoomIndex is meant as the roomIndex
 * argument of MaxPowerDensity.
 */
using System.Reflection;
using System.Text.Json;
using Panel = zenmevel;

namespace Elrotia.Domain.Lighting;

/// <summary>Одна строка таблицы норм освещённости.</summary>
public sealed record NormRow(
    int No,
    string Section,
    string Name,
    string Variant,
    string Plane,
    string PlaneKind,
    double? PlaneHeightM,
    string Category,
    string? ECombined,
    double? EGeneralLx,
    double? EGeneralAltLx,
    double? ECylLx,
    double? DiscomfortM,
    bool MIsGlareP,
    string? Pulsation,
    bool OptimalResidential,
    bool Expert,
    bool Incandescent,
    bool AverageNorm,
    string? Note,
    string SourcePage)
{
    /// <summary>
    /// The variant is appended with its own prefix only when it is non-empty; otherwise a fixed
    /// suffix is used.
    /// </summary>
    public string Title => $"{No}{Panel.avg.M()}{Name}{(Variant.Length > 0 ? Panel.avg.vF() + Variant : Panel.avg.A())}";
    /// <summary>
    /// When the general illuminance is missing, the combined illuminance text is shown instead.
    /// </summary>
    public string Short => EGeneralLx is { } e
        ? $"{e.ToString(Panel.avg.o())}{Panel.avg.aCO()}{Plane}"
        : Panel.avg.aCn() + ECombined + Panel.avg.aCO() + Plane;
}

/// <summary>Нормы освещённости из встроенного ресурса и расчётные методики.</summary>
public static class LightingNorms
{
    /// <summary>
    /// Stays null until Rows is first read.
    /// </summary>
    private static IReadOnlyList<NormRow>? _rows;

    public const double MinLedModuleEfficacy = 80d;

    public static IReadOnlyList<NormRow> Rows => _rows ??= Load();

    private static IReadOnlyList<NormRow> Load()
    {
        var asm = typeof(LightingNorms).Assembly;
        // First throws InvalidOperationException when no resource name ends with the expected
        // suffix, and the ordinal comparison is case-sensitive.
        var resourceName = asm.GetManifestResourceNames().First(static n => n.EndsWith(Panel.avg.aQm(), StringComparison.Ordinal));
        using var stream = asm.GetManifestResourceStream(resourceName)!;
        using var doc = JsonDocument.Parse(stream);
        var list = new List<NormRow>();

        // Each array element becomes one row, in array order. The row number is the only field
        // that must be present and hold an integer, because GetInt32 throws otherwise; the helpers
        // below give defaults for every other field.
        foreach (var el in doc.RootElement.GetProperty(Panel.avg.aCY()).EnumerateArray())
        {
            list.Add(new NormRow(
                el.GetProperty(Panel.avg.aCy()).GetInt32(),
                Str(Panel.avg.aM(), el),
                Str(Panel.avg.aO(), el),
                Str(Panel.avg.aCZ(), el),
                Str(Panel.avg.Nt(), el),
                Str(Panel.avg.aCz(), el),
                Num(Panel.avg.acA(), el),
                Str(Panel.avg.Ln(), el),
                StrOrNull(Panel.avg.aca(), el),
                Num(Panel.avg.acB(), el),
                Num(Panel.avg.acb(), el),
                Num(Panel.avg.acC(), el),
                Num(Panel.avg.acc(), el),
                Flag(Panel.avg.acD(), el),
                StrOrNull(Panel.avg.acd(), el),
                Flag(Panel.avg.acE(), el),
                Flag(Panel.avg.ace(), el),
                Flag(Panel.avg.acF(), el),
                Flag(Panel.avg.acf(), el),
                StrOrNull(Panel.avg.qo(), el),
                Str(Panel.avg.acG(), el)));
        }

        return list;
    }

    /// <summary>Поиск по названию, варианту и разделу: сначала строки, содержащие все слова запроса,
    /// затем — совпавшие по усечённым основам слов.</summary>
    public static IEnumerable<NormRow> Search(string query)
    {
        // Separators are dropped, so a query made only of spaces or punctuation yields no words.
        string[] queries = Normalize(query).Split([' ', ',', '.', ';'], StringSplitOptions.RemoveEmptyEntries);

        // An empty query returns every row without filtering.
        if (queries.Length == 0) return Rows;

        // Words longer than 3 characters lose their last two characters, but at least 3 remain. A
        // 9-letter word keeps 7 and a 4-letter word keeps 3, while shorter words stay whole.
        string[] roots = [.. queries.Select(static q => Stem(q))];
        var exact = new List<NormRow>();
        var fuzzy = new List<NormRow>();

        foreach (var row in Rows)
        {
            // The row text is normalized the same way as the query, so differences in case or
            // between ё and е do not prevent a match.
            string hay = Normalize(row.Name + Panel.avg.M() + row.Variant + Panel.avg.M() + row.Section);
            // Contains matches substrings, so a query word can match inside a longer word. A row
            // lands in exact or fuzzy, never both.
            bool isExact = Array.TrueForAll(queries, hay.Contains);
            if (isExact) exact.Add(row);
            else if (Array.TrueForAll(roots, hay.Contains)) fuzzy.Add(row);
        }

        // Exact matches come first, and each group keeps the order of Rows.
        return exact.Concat(fuzzy);
    }

    private static string Normalize(string s) => (s ?? Panel.avg.A()).ToLowerInvariant().Replace('ё', 'е');

    private static string Stem(string word)
    {
        return word.Length > 3 ? word[..Math.Max(3, word.Length - 2)] : word;
    }

    /// <summary>Сдвиг значения по шкале освещённостей на заданное число ступеней; значение вне шкалы возвращается как есть.</summary>
    public static double Step(double e, int steps)
    {
        // Only a value that is on the scale, within 1e-9, is found. For example, Step(300, 2)
        // finds index 19 and returns 500. Steps past either end are clamped, so Step(4500, 5)
        // returns 5000.
        int i = Array.FindIndex(Scale, x => Math.Abs(x - e) < 1e-9);
        if (i < 0 || steps == 0) return e;
        return Scale[Math.Max(0, Math.Min(Scale.Length - 1, i + steps))];
    }

    /// <summary>Коэффициент запаса и периодичность обслуживания в зависимости от среды и группы;
    /// для светодиодов и ламп накаливания коэффициент умножается на 0,85.</summary>
    public static (double MF, int Months) MaintenanceFactor(Environment env, int group, bool ledOrIncandescent)
    {
        (double k, int mo) = env == Environment.Dusty
            ? (group <= 4 ? (1.7, 2) : (1.6, 2))
            : (group <= 4 ? (1.4, 2) : (1.4, 1));

        // A dusty environment with group 3 and LEDs gives 1.7 × 0.85 = 1.445 with 2 months. A
        // normal environment with group 5 and no LEDs gives (1.4, 1).
        return (ledOrIncandescent ? Math.Round(k * 0.85, 3) : k, mo);
    }

    /// <summary>Индекс помещения i = 2S / (h·P); 0 при неположительных h или P.</summary>
    public static double RoomIndex(double areaM2, double perimeterM, double hM) =>
        hM > 0 && perimeterM > 0 ? 2 * areaM2 / (hM * perimeterM) : 0;

    /// <summary>Максимально допустимая удельная мощность освещения, Вт/м², по освещённости и индексу помещения;
    /// null — если норма не задана.</summary>
    public static double? MaxPowerDensity(double eLx, double roomIndex)
    {
        // Room index breakpoints; column k of each row below belongs to breakpoint i[k].
        double[] i = [0.6, 0.8, 1.25, 2.0, 3.0];
        // Constant patterns match exact doubles only, so 500 selects a row and 499.9 does not.
        double[]? row = eLx switch
        {
            500 => [42, 39, 35, 31, 28],
            400 => [30, 28, 25, 22, 20],
            300 => [25, 23, 20, 18, 16],
            _ => null
        };

        if (roomIndex < 0.6 - 1e-9) return null;
        if (row is not null)
        {
            // For 300 lx at index 1.0, the loop stops at k = 1 and gives 23 + (20 − 23)·0.2/0.45 ≈
            // 21.67. An index of 0.6 gives 25.
            if (roomIndex >= 3.0) return row[4];
            for (int k = 0; k < 4; k++)
                if (roomIndex <= i[k + 1])
                    return row[k] + (row[k + 1] - row[k]) * (roomIndex - i[k]) / (i[k + 1] - i[k]);
        }

        // Reached only for illuminances without an interpolation row, because every index that
        // passes the check above returns from that branch.
        var col = eLx switch
        {
            200 => (18.0, 14.0, 12.0),
            150 => (15.0, 12.0, 10.0),
            100 => (12.0, 10.0, 8.0),
            _ => ((double, double, double)?)null
        };

        // The result is a step function: 200 lx with index 2.0 or 3.0 gives 14, and above 3.0 it
        // gives 12.
        return col is { } c
            ? roomIndex <= 1.25 ? c.Item1 : roomIndex <= 3.0 ? c.Item2 : c.Item3
            : null;
    }

    /// <summary>Шкала освещённостей, лк.</summary>
    public static readonly double[] Scale =
    {
        0.2, 0.3, 0.5, 1, 2, 3, 4, 5, 6, 7, 10, 15, 20, 30, 50, 75, 100, 150, 200, 300, 400,
        500, 600, 750, 1000, 1250, 1500, 2000, 2500, 3000, 3500, 4000, 4500, 5000
    };

    private static string Str(string name, JsonElement elem)
    {
        // A missing field, or one that is not a JSON string, gives the fallback string.
        return elem.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? Panel.avg.A() : Panel.avg.A();
    }

    private static string? StrOrNull(string name, JsonElement elem)
    {
        return elem.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }

    private static double? Num(string name, JsonElement elem)
    {
        // Only JSON numbers are read, so a quoted "300" becomes null.
        return elem.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : null;
    }

    private static bool Flag(string name, JsonElement elem)
    {
        // Only a literal true counts; false, a missing field or the string "true" all give false.
        return elem.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Dusty selects the higher maintenance factors in MaintenanceFactor.
    /// </summary>
    public enum Environment
    {
        Normal = 0,
        Dusty = 1
    }
}
