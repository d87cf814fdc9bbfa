/*
 * Defines the fields of the project tab, merges their values from several drawing journals, and
 * keeps a shared list of names in a JSON file. Merge walks All in order, reads each field from
 * every source through Value, and reports fields whose sources disagree as ProjectConflict
 * entries. People and SavePeople read and rewrite people.json in a folder, keeping names trimmed,
 * unique ignoring case, and sorted.
 */
using System.Text.Json;

namespace Obvovio.Core.Sheets;

/// <summary>
/// Одно поле вкладки «Проект»: ключ, подпись и признак поля с ФИО.
/// </summary>
public sealed class ProjectField
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Person { get; set; }
}

/// <summary>Расхождение одного поля по журналам нескольких чертежей — пользователь выбирает значение.</summary>
public sealed class ProjectConflict
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>(значение, список журналов через «;»).</summary>
    public List<KeyValuePair<string, string>> Options { get; set; } = new();
}

/// <summary>
/// Состав вкладки «Проект», слияние значений по журналам нескольких чертежей и общий список ФИО.
/// </summary>
public static class ProjectFields
{
    public const string Address = "АДРЕС";
    public const string Customer = "ЗАКАЗЧИК";
    public const string TechConditions = "ТУ";

    /// <summary>
    /// This order sets the order of merged fields and of conflicts.
    /// </summary>
    public static readonly IReadOnlyList<ProjectField> All = new[]
    {
        new ProjectField { Key = "СТАДИЯ",                  Label = "Стадия" },
        new ProjectField { Key = "ОРГ_СТР",                 Label = "Наименование организации (строка 1)" },
        new ProjectField { Key = "ИЗД_ВОЗД",                Label = "Наименование организации (строка 2)" },
        new ProjectField { Key = Address,                   Label = "Адрес" },
        new ProjectField { Key = "ТЕЛЕФОН",                 Label = "Телефон" },
        new ProjectField { Key = "АИС_НАИМЕНОВАНИЕ_ПРОЕКТА",Label = "Наименование проекта" },
        new ProjectField { Key = "АИС_НАИМЕНОВАНИЕ_ОБЪЕКТА",Label = "Наименование объекта" },
        new ProjectField { Key = "АИС_ЭТАП_СТРОИТЕЛЬСТВА",  Label = "Этап строительства" },
        new ProjectField { Key = Customer,                  Label = "Заказчик" },
        new ProjectField { Key = "АИС_ДИРЕКТОР",            Label = "Директор организации-разработчика", Person = true },
        new ProjectField { Key = "АИС_ГИП",                 Label = "ГИП", Person = true },
        new ProjectField { Key = "Проверил",                Label = "Проверил", Person = true },
        new ProjectField { Key = "НОРМОКОНТРОЛЬ",           Label = "Нормоконтроль", Person = true },
        new ProjectField { Key = "____",                    Label = "Архитектор", Person = true },
    };

    /// <summary>Допустимые стадии.</summary>
    public static readonly IReadOnlyList<string> Stages = new[] { "П", "Р" };

    /// <summary>
    /// Слияние значений по журналам: для каждого поля берётся первое непустое значение; если журналы
    /// дают разные значения, поле попадает в <paramref name="conflicts"/> со всеми вариантами.
    /// </summary>
    public static Dictionary<string, string> Merge(IEnumerable<KeyValuePair<string, IReadOnlyDictionary<string, string>>> sources, out List<ProjectConflict> conflicts)
    {
        // Null dictionaries are dropped, and the list is materialised because it is enumerated
        // once per field.
        sources = sources.Where(d => d.Value != null).ToList();
        var out_ = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        conflicts = new List<ProjectConflict>();
        foreach (var k in All)
        {
            // seen maps each distinct value to its sources. For A="X", B="Y", C="X" it gives [X:
            // "A;C", Y: "B"], the result X, and one conflict.
            var seen = new List<KeyValuePair<string, string>>();
            foreach (var d in sources)
            {
                var v = Value(d.Value, k.Key);
                // Empty or whitespace values never count as a conflict.
                if (v.Length == 0) continue;
                // Values are compared case-sensitively, so values differing only in case conflict.
                int i = seen.FindIndex(o => string.Equals(o.Key, v, StringComparison.Ordinal));
                if (i < 0) seen.Add(new KeyValuePair<string, string>(v, d.Key));
                else seen[i] = new KeyValuePair<string, string>(v, seen[i].Value + ";" + d.Key);
            }
            // Every field of All gets an entry, with "" when no source has it.
            out_[k.Key] = seen.Count > 0 ? seen[0].Key : "";
            if (seen.Count > 1) conflicts.Add(new ProjectConflict { Key = k.Key, Label = k.Label, Options = seen });
        }
        return out_;
    }

    /// <summary>
    /// Tries the exact key first, then a case-insensitive scan; a null value becomes "", and values
    /// are trimmed.
    /// </summary>
    public static string Value(IReadOnlyDictionary<string, string> d, string key)
    {
        if (d.TryGetValue(key, out var v)) return (v ?? "").Trim();
        foreach (var kv in d) if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return (kv.Value ?? "").Trim();
        return "";
    }

    /// <summary>Файл списка ФИО в папке.</summary>
    public const string PeopleFile = "people.json";

    public static List<string> People(string folder)
    {
        try
        {
            // Any read or parse error yields an empty list.
            return ReadPeople(System.IO.Path.Combine(folder, PeopleFile));
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// A missing file gives an empty list; a file without "names" throws, and SavePeople lets that
    /// propagate.
    /// </summary>
    private static List<string> ReadPeople(string path)
    {
        if (!System.IO.File.Exists(path)) return new List<string>();
        using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(path));
        // Trims names, drops empty ones, removes case-insensitive duplicates, then sorts by
        // current culture.
        return doc.RootElement.GetProperty("names").EnumerateArray()
               .Select(e => (e.GetString() ?? "").Trim()).Where(s => s.Length > 0)
               .Distinct(StringComparer.OrdinalIgnoreCase)
               .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Additions run before removals, so a name in both lists ends up removed; a name differing
    /// only in case from an existing one is not added.
    /// </summary>
    public static void SavePeople(string folder, IEnumerable<string> add, IEnumerable<string>? forget = null)
    {
        var have = ReadPeople(Path.Combine(folder, PeopleFile));
        foreach (var x in add.Select(s => (s ?? "").Trim()).Where(s => s.Length > 0))
            if (!have.Contains(x, StringComparer.OrdinalIgnoreCase)) have.Add(x);
        if (forget != null) foreach (var x in forget)
            have.RemoveAll(s => string.Equals(s, (x ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        have = have.OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase).ToList();
        Directory.CreateDirectory(folder);
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true,
               Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject(); w.WriteStartArray("names"); foreach (var n in have) w.WriteStringValue(n);
            w.WriteEndArray(); w.WriteEndObject();
        }
        // The whole file is replaced by the full sorted list.
        File.WriteAllBytes(Path.Combine(folder, PeopleFile), ms.ToArray());
    }
}
