using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Коэффициенты спроса К_с общественных зданий по числу ЭП (СП 4.04.04-2023, разд. 7;
/// значения — как в СП 31-110-2003 / СП 256.1325800.2016).
/// </summary>
public static class PublicBuildingTables
{
    /// <summary>Табл. 7.3: электроводонагреватели — как сантехническое оборудование (строка 100–85 %).</summary>
    public static readonly DemandRanges T73 = DemandTable710.Row(100);

    /// <summary>Табл. 7.15: тепловое оборудование предприятий общественного питания и пищеблоков.</summary>
    public static readonly DemandRanges T715 = DemandRanges.FromColumns("СП 4.04.04-2023, табл. 7.15",
        [2, 3, 5, 8, 10, 15, 20, 30, 60, 100, 120],
        [0.9, 0.85, 0.75, 0.65, 0.6, 0.5, 0.45, 0.4, 0.3, 0.3, 0.25]);

    private static readonly DemandRanges LiftsTo12 = new("СП 4.04.04-2023, табл. 7.9",
        (2, 3, 0.8), (4, 5, 0.7), (6, 6, 0.65), (10, 10, 0.5), (20, 20, 0.4), (25, int.MaxValue, 0.35));

    private static readonly DemandRanges LiftsOver12 = new("СП 4.04.04-2023, табл. 7.9",
        (2, 3, 0.9), (4, 5, 0.8), (6, 6, 0.75), (10, 10, 0.6), (20, 20, 0.5), (25, int.MaxValue, 0.4));

    /// <summary>Табл. 7.9: лифтовые установки, столбец по этажности (12 этажей и выше).</summary>
    public static DemandRanges Lifts(bool over12Floors) => over12Floors ? LiftsOver12 : LiftsTo12;

    public static double WaterHeaters(int n) => n <= 1 ? 1.0 : T73.Factor(n);

    public static double CateringThermal(int n) => n <= 1 ? 1.0 : T715.Factor(n);

    /// <summary>Табл. 7.14: посудомоечные машины — 1 шт. 1,0; 2 шт. 0,9; 3 шт. и более 0,85.</summary>
    public static double DishwashersT714(int n, bool catering) => n switch { <= 1 => 1.0, 2 => 0.9, _ => 0.85 };
}
