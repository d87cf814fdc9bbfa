/*
 * Looks up a participation coefficient for a panel's design load from a JSON table embedded in the
 * assembly. On the first call to For, the table is parsed into a list of load ranges plus a source
 * string and a status string, and every later call reuses that cached result.
 */
using System.Text.Json;
using App.Text;

namespace Elrotia.Data.Norms
{
    /// <summary>
    /// Ключ участия магазина по проектной нагрузке щита (кВт) из встроенной
    /// таблицы JSON: интервалы нагрузки, источник и статус.
    /// </summary>
    public static class ShopParticipation
    {
        /// <summary>
        /// Lazy in its default mode runs Load at most once across threads, and if Load throws, the
        /// exception is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<(List<ParticipationRange> Rows, string Source, string Status)> Table = new(Load);

        private static (List<ParticipationRange> Rows, string Source, string Status) Load()
        {
            using var stream = typeof(ShopParticipation).Assembly
                .GetManifestResourceStream(StringTable.Text322())
                ?? throw new InvalidOperationException(StringTable.Text323());
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;

            var rows = root.GetProperty(StringTable.Text324()).EnumerateArray()
                .Select(r => new ParticipationRange(
                    Label: r.GetProperty(StringTable.Text354()).GetString() ?? StringTable.Text002(),
                    FromKw: r.GetProperty(StringTable.Text355()).GetDouble(),
                    ToKw: r.GetProperty(StringTable.Text356()).ValueKind == JsonValueKind.Number ? r.GetProperty(StringTable.Text356()).GetDouble() : null,
                    Ki: r.GetProperty(StringTable.Text357()).GetDouble()))
                .ToList();

            var source = root.GetProperty(StringTable.Text325()).GetString() + StringTable.Text326() + root.GetProperty(StringTable.Text327()).GetString();
            var status = root.TryGetProperty(StringTable.Text328(), out var stats) && stats.GetArrayLength() > 0
                ? stats[0].GetProperty(StringTable.Text329()).GetString() ?? StringTable.Text002()
                : StringTable.Text002();

            return (rows, source, status);
        }

        /// <summary>Гало участия для проектной нагрузки щита (кВт); null — нет данных.</summary>
        public static Hint? For(double kw)
        {
            if (kw <= 0) return null;
            var (rows, source, status) = Table.Value;
            // Rows are checked in file order, so they must be sorted by upper bound. With bounds
            // 5, 15 and open, 10 kW picks the second row, 15.0000000001 kW still picks it through
            // the tolerance, and 20 kW falls to the last row. An empty table makes Last throw.
            var row = rows.FirstOrDefault(r => r.ToKw is { } hi && kw <= hi + 1e-9) ?? rows.Last();
            return new Hint(row.Ki, row.Label, source, status);
        }

        /// <summary>
        /// Ключ участия, подпись интервала нагрузки, источник и статус.
        /// </summary>
        public sealed record Hint(double Ki, string RangeLabel, string Source, string? Flag);

        private sealed record ParticipationRange(string Label, double FromKw, double? ToKw, double Ki);
    }
}
