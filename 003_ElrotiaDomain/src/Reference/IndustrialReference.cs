/*
 * Loads reference records once from an embedded JSON resource and serves them by section, by
 * industry and through text search. On the first read of All, Load finds the first resource whose
 * name ends with industrial_reference.json and reads its "records" array. For each record it keeps
 * the raw ki, cos and kc text next to a number taken from that text by ParseMid. A missing
 * resource or any exception while loading gives an empty list, so every query then returns nothing
 * instead of throwing.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Reference;

/// <summary>Справочник коэффициентов использования, мощности и спроса по отраслям (разделы 1 и 2); загружается из встроенного ресурса JSON.</summary>
public static class IndustrialReference
{
    /// <summary>
    /// Load runs only on the first read of All, and its result is kept for the life of the process,
    /// including an empty list after a failure.
    /// </summary>
    static readonly Lazy<IReadOnlyList<SpravochnikRecord>> _all = new(Load);

    /// <summary>Все записи разделов 1 и 2.</summary>
    public static IReadOnlyList<SpravochnikRecord> All => _all.Value;

    /// <summary>
    /// These are deferred LINQ queries, so All is filtered again each time they are enumerated.
    /// </summary>
    public static IEnumerable<SpravochnikRecord> Razdel1 => All.Where(x => x.Razdel == 1);
    public static IEnumerable<SpravochnikRecord> Razdel2 => All.Where(x => x.Razdel == 2);

    /// <summary>Отрасли раздела в порядке появления, без повторов.</summary>
    public static IReadOnlyList<string> Industries(int razdel) =>
        All.Where(x => x.Razdel == razdel).Select(x => x.Industry).Distinct().ToList();

    /// <summary>Поиск по разделу (razdel), отрасли (industry) и строке — по наименованию оборудования или группы.</summary>
    public static IEnumerable<SpravochnikRecord> Search(int razdel, string industry, string query)
    {
        // A blank industry or query skips that filter. Industry must match exactly and is
        // case-sensitive, while the query matches any part of Equipment or Group, ignoring case.
        IEnumerable<SpravochnikRecord> query2 = All.Where(x => x.Razdel == razdel);
        if (!string.IsNullOrWhiteSpace(industry)) query2 = query2.Where(x => x.Industry == industry);
        if (!string.IsNullOrWhiteSpace(query))
            query2 = query2.Where(x => x.Equipment.Contains(query, StringComparison.OrdinalIgnoreCase)
                                       || x.Group.Contains(query, StringComparison.OrdinalIgnoreCase));
        return query2;
    }

    static IReadOnlyList<SpravochnikRecord> Load()
    {
        try
        {
            var asm = typeof(IndustrialReference).Assembly;
            var name = asm.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("industrial_reference.json", StringComparison.OrdinalIgnoreCase));
            if (name == null) return Array.Empty<SpravochnikRecord>();
            using var s = asm.GetManifestResourceStream(name)!;
            using var doc = JsonDocument.Parse(s);
            var arr = doc.RootElement.GetProperty("records");
            var result = new List<SpravochnikRecord>(arr.GetArrayLength());
            foreach (var r in arr.EnumerateArray())
            {
                // Str gives null for an absent or non-string property, so a ki stored as a JSON
                // number leaves both KiText and Ki null.
                var kiText = Str(r, "ki");
                var cosText = Str(r, "cos");
                var kcText = Str(r, "kc");
                result.Add(new()
                {
                    Id = r.TryGetProperty("id", out var id) ? id.GetInt32() : 0,
                    Razdel = r.TryGetProperty("razdel", out var rz) ? rz.GetInt32() : 1,
                    Industry = Str(r, "industry") ?? "",
                    Subsection = Str(r, "subsection") ?? "",
                    Group = Str(r, "group") ?? "",
                    Equipment = Str(r, "equipment") ?? "",
                    KiText = kiText,
                    CosText = cosText,
                    KcText = kcText,
                    Ki = ParseMid(kiText),
                    Cos = ParseMid(cosText),
                    Kc = ParseMid(kcText),
                });
            }
            return result;
        }
        catch { return Array.Empty<SpravochnikRecord>(); }
    }

    static string? Str(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Значение из текста: число ("0.25") или диапазон ("0.42–0.45") — середина диапазона; нет данных → null.</summary>
    public static double? ParseMid(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim().Replace(',', '.');
        // Commas become dots before the split, so "0,42–0,45" yields 0.42 and 0.45 and returns
        // 0.435. Parts that do not parse are dropped, and with more than two numbers the result is
        // the midpoint of the smallest and largest.
        var parts = s.Split(new[] { '–', '—', '-' });
        var nums = new List<double>();
        foreach (var p in parts)
            if (double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) nums.Add(d);
        if (nums.Count == 0) return null;
        return nums.Count == 1 ? nums[0] : (nums.Min() + nums.Max()) / 2.0;
    }
}
