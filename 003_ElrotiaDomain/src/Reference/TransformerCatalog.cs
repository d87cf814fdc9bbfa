using System.Reflection;
using System.Text.Json;

namespace Elrotia.Domain.Reference;

/// <summary>
/// Справочный каталог трансформаторов, встроенный в сборку как ресурс.
/// Правила: модель никогда не выдумывается; каталог — только подтяжка ПАСПОРТНЫХ полей по совпадению
/// (ключ + U1 + Uk% + Pk + P0), во всех остальных случаях ничего не меняется.
/// </summary>
public static class TransformerCatalog
{
    /// <summary>Все записи (из встроенного ресурса; пустой список, если ресурса нет или он не читается).</summary>
    public static IReadOnlyList<Entry> All { get; } = Load();
    private static readonly HashSet<string> Repeated = new HashSet<string>(
        from g in All.GroupBy((Entry e) => e.Key)
        where g.Count() > 1
        select g.Key);

    /// <summary>
    /// Совпадение записи с моделью: ключ + U1 + Uk% + Pk + P0. Ни одного результата — null
    /// (не выдумываем).
    /// </summary>
    public static Entry? Find(Models.TransformerData t)
    {
        string? key = t.CatalogKey;
        if (key == null)
        {
            return null;
        }

        return All.FirstOrDefault((Entry b) => b.Key == key && Math.Abs(b.U1Kv - t.U1Kv) < 1E-06 && b.UkPercent == t.UkPercent && b.PkW == t.PkW && b.P0W == t.P0W);
    }

    private static IReadOnlyList<Entry> Load()
    {
        Assembly assembly = typeof(TransformerCatalog).Assembly;
        string? resourceName = assembly.GetManifestResourceNames().FirstOrDefault((string n) => n.EndsWith(zenmevel.avg.apk(), StringComparison.OrdinalIgnoreCase));
        if (resourceName == null)
        {
            return Array.Empty<Entry>();
        }

        try
        {
            using Stream stream = assembly.GetManifestResourceStream(resourceName)!;
            using JsonDocument jsonDocument = JsonDocument.Parse(stream);
            List<Entry> list = new List<Entry>();
            foreach (JsonElement item in jsonDocument.RootElement.EnumerateArray())
            {
                string series = GetString(item, zenmevel.avg.qJ()) ?? zenmevel.avg.A();
                string type = GetString(item, zenmevel.avg.qj()) ?? zenmevel.avg.A();
                string connection = GetString(item, zenmevel.avg.qK()) ?? zenmevel.avg.A();
                JsonElement value;
                list.Add(new Entry(type + zenmevel.avg.M() + connection, series, type, GetNumber(item, zenmevel.avg.qk()).GetValueOrDefault(), GetNumber(item, zenmevel.avg.qL()).GetValueOrDefault(10.0), GetNumber(item, zenmevel.avg.ql()).GetValueOrDefault(0.4), GetNumber(item, zenmevel.avg.qM()).GetValueOrDefault(), GetNumber(item, zenmevel.avg.qm()), GetNumber(item, zenmevel.avg.qN()), connection, GetString(item, zenmevel.avg.qn()) ?? zenmevel.avg.A(), GetString(item, zenmevel.avg.Lq()) ?? zenmevel.avg.A(), item.TryGetProperty(zenmevel.avg.qO(), out value) && value.ValueKind == JsonValueKind.True, GetString(item, zenmevel.avg.qo())));
            }

            return list;
        }
        catch
        {
            return Array.Empty<Entry>();
        }
    }

    internal static string? GetString(JsonElement b, string d)
    {
        if (!b.TryGetProperty(d, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    internal static double? GetNumber(JsonElement b, string d)
    {
        if (!b.TryGetProperty(d, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        return value.GetDouble();
    }

    /// <summary>
    /// Запись каталога. Строка выбора — ключ; если ключ встречается в каталоге несколько раз,
    /// к нему добавляется серия, иначе запись читалась бы дубликатом.
    /// </summary>
    public sealed record Entry(string Key, string Series, string Type, double SnKva, double U1Kv, double U2Kv, double UkPercent, double? PkW, double? P0W, string Connection, string Insulation, string Source, bool Checked, string? Note)
    {
        public Models.TransformerData ToData()
        {
            return new Models.TransformerData { CatalogKey = Key, Type = Type, SnKva = SnKva, U1Kv = U1Kv, U2Kv = U2Kv, UkPercent = UkPercent, PkW = PkW, P0W = P0W, Connection = Connection, Source = Source, Confirmed = Checked };
        }

        public override string ToString()
        {
            if (!Repeated.Contains(Key))
            {
                return Key;
            }

            return Key + zenmevel.avg.MA() + Series + zenmevel.avg.BH();
        }
    }
}
