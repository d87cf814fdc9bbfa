using System.Globalization;

namespace Elrotia.Domain.Plan;

/// <summary>
/// Строка экспликации: шапка группы или строка помещения — номер, название, площадь и категория.
/// </summary>
public sealed record ExplicationRow(bool IsHeader, string Number, string Name, string Area, string Category);

/// <summary>
/// Справочник помещений: типовые названия и категории, нумерация, сравнение номеров и экспликация.
/// </summary>
public static class Rooms
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Типовые названия помещений для автодополнения сметчика (не исчерпывающий список).</summary>
    public static IReadOnlyList<string> CommonNames { get; } =
    [
        "Офисное помещение", "Рабочая комната", "Кабинет", "Зал заседаний", "Тамбур", "Вестибюль",
        "Лестничная клетка", "Коридор", "Холл", "Комната отдыха", "Комната персонала", "Серверная",
        "Кухня", "Буфет", "Столовая", "Туалет", "Душевая", "Раздевалка", "Гардероб", "Подсобка",
        "Кладовая", "Архив", "Переговорная", "Конференц-зал", "Приёмная", "Ресепшн", "Постовая",
        "Палата", "Операционная", "Аптека"
    ];

    /// <summary>Основы названий помещений — путей эвакуации: коридоры, холлы, лестничные клетки.</summary>
    private static readonly string[] PassageStems =
        ["коридор", "холл", "лестнич", "тамбур", "вестибюль", "балкон"];

    /// <summary>Типовые категории помещений классификатора (не исчерпывающий список).</summary>
    public static IReadOnlyList<string> Categories { get; } =
    [
        "", "Жилая", "Лестничная клетка", "Коридор", "Тамбур", "Вестибюль", "Кухня", "Санузел",
        "Кладовая", "Технические помещения"
    ];

    /// <summary>
    /// Название помещения — путь эвакуации (коридор, холл, лестничная клетка, тамбур, вестибюль,
    /// балкон): название без учёта регистра содержит одну из основ.
    /// </summary>
    public static bool IsPassageName(string? name)
    {
        var n = (name ?? "").Trim().ToLowerInvariant();
        return n.Length > 0 && PassageStems.Any(n.Contains);
    }

    /// <summary>Следующий номер помещения: наибольший числовой префикс среди занятых + 1.</summary>
    public static string NextNumber(IEnumerable<string> taken)
    {
        var max = 0;
        foreach (var t in taken)
            if (int.TryParse(new string((t ?? "").TakeWhile(char.IsDigit).ToArray()), out var n) && n > max)
                max = n;
        return (max + 1).ToString(Inv);
    }

    /// <summary>
    /// Сравнение номеров: сначала числовой префикс, затем суффикс без учёта регистра.
    /// Номер без числового префикса идёт после номеров с префиксом.
    /// </summary>
    public static int CompareNumbers(string a, string b)
    {
        var (na, sa) = Split(a);
        var (nb, sb) = Split(b);
        var c = na.CompareTo(nb);
        return c != 0 ? c : string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
    }

    internal static (long Num, string Suffix) Split(string? s)
    {
        s ??= "";
        var digits = new string(s.TakeWhile(char.IsDigit).ToArray());
        return (long.TryParse(digits, out var n) ? n : long.MaxValue, s[digits.Length..]);
    }

    /// <summary>
    /// Экспликация: строки по всем комнатам, отсортированным по номеру (префикс числовой, затем
    /// суффикс), с шапками групп по блоку, если блок задан хотя бы у одной комнаты.
    /// </summary>
    public static IReadOnlyList<ExplicationRow> Explication(IEnumerable<Room> rooms)
    {
        var sorted = rooms.OrderBy(d => d.Number, Comparer<string>.Create(CompareNumbers)).ToList();
        var grouped = sorted.Any(d => !string.IsNullOrWhiteSpace(d.Block));
        var rows = new List<ExplicationRow>();
        foreach (var g in sorted.GroupBy(d => (d.Block ?? "").Trim()))
        {
            if (grouped)
                rows.Add(new ExplicationRow(true, "", g.Key.Length > 0 ? g.Key : "Без блока", "", ""));
            rows.AddRange(g.Select(d => new ExplicationRow(false, d.Number, d.Name, Area(d.AreaM2), d.Category ?? "")));
        }
        return rows;
    }

    /// <summary>Площадь комнаты для экспликации — текст в инвариантном формате.</summary>
    public static string Area(double m2) => m2.ToString("0.00", Inv);
}
