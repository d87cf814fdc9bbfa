namespace Elrotia.Domain.Reference;

/// <summary>
/// Наружные диаметры и массы силовых кабелей: строки заводских каталогов («Энергокомплект», «Кабельный Альянс»)
/// и расчёт по слоям ГОСТ 31996-2012; выбор источника для расчёта лотков.
/// </summary>
public static class CableDimensions
{
    public const string Gost = "ГОСТ";
    public const string Energo = "Энергокомплект";
    public const string Alliance = "Кабельный Альянс";
    public const string Largest = "*";

    /// <summary>Строки каталогов: марка, кВ, жилы × сечение, форма жилы, диаметр мм / масса кг/км по двум заводам.</summary>
    private static readonly (string Mark, double Kv, int Cores, double S, string Form, double DE, double ME, double DA, double MA)[] Rows =
    [
        ("ВВГнг(А)-LS", .66, 3, 1.5, "ок", 9.8, 158, 9.4, 151),
        ("ВВГнг(А)-LS", .66, 3, 2.5, "ок", 10.8, 210, 10.3, 200),
        ("ВВГнг(А)-LS", .66, 3, 4, "ок", 12.1, 282, 11.6, 270),
        ("ВВГнг(А)-LS", .66, 3, 6, "ок", 13.2, 362, 12.7, 348),
        ("ВВГнг(А)-LS", .66, 5, 1.5, "ок", 11.3, 214, 10.8, 205),
        ("ВВГнг(А)-LS", .66, 5, 2.5, "ок", 12.6, 296, 12.0, 282),
        ("ВВГнг(А)-LS", .66, 5, 4, "ок", 14.3, 410, 13.7, 395),
        ("ВВГнг(А)-LS", .66, 5, 6, "ок", 15.6, 540, 15.0, 520),
        ("ВВГнг(А)-LS", 1, 5, 10, "ок", 18.6, 820, 17.9, 790),
        ("ВВГнг(А)-LS", 1, 5, 16, "ок", 21.3, 1190, 20.6, 1150),
        ("ВВГнг(А)-LS", 1, 4, 70, "мс", 34.2, 3380, 33.0, 3300),
        ("ВВГнг(А)-LS", 1, 4, 95, "мс", 37.8, 4520, 36.6, 4400),
        ("ВВГнг(А)-LS", 1, 4, 120, "мс", 41.5, 5640, 40.3, 5500),
        ("ВВГнг(А)-FRLS", .66, 3, 1.5, "ок", 10.6, 178, 10.2, 170),
        ("ВВГнг(А)-FRLS", .66, 3, 2.5, "ок", 11.6, 232, 11.1, 222),
        ("ВВГнг(А)-FRLS", .66, 5, 2.5, "ок", 13.6, 328, 13.0, 315),
        ("АВВГ", .66, 4, 16, "ок", 19.0, 420, 18.4, 405),
        ("АВВГ", 1, 4, 70, "мс", 31.8, 1560, 30.9, 1510),
        ("АВВГ", 1, 4, 120, "мс", 38.9, 2420, 37.9, 2350),
    ];

    /// <summary>Все строки каталогов.</summary>
    public static IReadOnlyList<CableDimension> All { get; } =
        [.. Rows.SelectMany(r => new[]
        {
            new CableDimension(r.Mark, r.Kv, r.Cores, r.S, 0, 0, r.Form, 0, r.DE, r.ME, 0, false) { Manufacturer = Energo },
            new CableDimension(r.Mark, r.Kv, r.Cores, r.S, 0, 0, r.Form, 0, r.DA, r.MA, 0, false) { Manufacturer = Alliance },
        })];

    /// <summary>Марки справочника.</summary>
    public static IReadOnlyList<string> Marks { get; } = [.. All.Select(d => d.Mark).Distinct()];

    private static string Key(string mark) => mark.Replace(" ", "").ToUpperInvariant().Replace('A', 'А');

    /// <summary>Марка справочника, совпадающая с данной без учёта регистра, пробелов и латинской «A»; null — нет в справочнике.</summary>
    public static string? Canonical(string? mark)
        => string.IsNullOrWhiteSpace(mark) ? null : Marks.FirstOrDefault(m => Key(m) == Key(mark));

    /// <summary>Строки каталогов по марке.</summary>
    public static IEnumerable<CableDimension> ForMark(string? mark)
        => Canonical(mark) is { } m ? All.Where(d => d.Mark == m) : [];

    /// <summary>Расчёт диаметра и массы по слоям ГОСТ 31996-2012; null — конструкция вне стандарта.</summary>
    public static CableDimension? ByGost(string mark, int cores, double sectionMm2, double? voltageKv = null)
        => GostCable.Compute(mark, cores, sectionMm2, voltageKv) is not { } r ? null
            : new CableDimension(mark, r.VoltageKv, cores, sectionMm2, 0, 0, r.Sector ? "мс" : sectionMm2 <= 50 ? "ок" : "мк", 0, r.DiameterMm, r.MassKgPerKm, 0, false)
                { Manufacturer = GostCable.Source, Note = r.Steps };

    /// <summary>Источник диаметров, приведённый к одному из ключей: ГОСТ (по умолчанию), завод или «*» — наибольший.</summary>
    public static string Normalize(string? preference)
    {
        var p = preference?.Trim() ?? "";
        return new[] { Gost, Energo, Alliance, Largest }.FirstOrDefault(k => string.Equals(k, p, StringComparison.OrdinalIgnoreCase)) ?? Gost;
    }

    public static string PreferenceText(string? preference) => Normalize(preference) switch
    {
        Energo => "каталог «Энергокомплекта», чего нет — «Кабельный Альянс»",
        Alliance => "каталог «Кабельного Альянса», чего нет — «Энергокомплект»",
        Largest => "наибольший диаметр из расчёта по ГОСТ и каталогов",
        _ => "расчёт по ГОСТ 31996-2012, секторные жилы от 70 мм² — по каталогам",
    };

    /// <summary>Диаметр и масса кабеля по выбранному источнику; null — нет ни в каталогах, ни в расчёте.</summary>
    public static CableDimension? Find(string mark, int cores, double sectionMm2, double? voltageKv, string? preference)
    {
        var rows = ForMark(mark).Where(d => d.Cores == cores && Math.Abs(d.SectionMm2 - sectionMm2) < 1e-6
            && (voltageKv is not { } v || Math.Abs(d.VoltageKv - v) < 1e-6)).ToList();
        CableDimension? Of(string maker) => rows.FirstOrDefault(d => d.Manufacturer == maker);
        var pref = Normalize(preference);
        if (pref == Energo) return Of(Energo) ?? Of(Alliance) ?? ByGost(mark, cores, sectionMm2, voltageKv);
        if (pref == Alliance) return Of(Alliance) ?? Of(Energo) ?? ByGost(mark, cores, sectionMm2, voltageKv);
        var gost = ByGost(mark, cores, sectionMm2, voltageKv);
        if (pref == Largest) return rows.Append(gost).OfType<CableDimension>().MaxBy(d => d.DiameterMm);
        return gost is { Form: "мс" } || gost is null ? Of(Energo) ?? Of(Alliance) ?? gost : gost;
    }
}
