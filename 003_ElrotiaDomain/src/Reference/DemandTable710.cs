namespace Elrotia.Domain.Reference;

/// <summary>
/// Коэффициент спроса К_с по числу ЭО (табл. 7.10 СП 4.04.04-2023) в виде строк
/// <see cref="DemandRanges"/>: между столбцами таблицы – линейно по числу ЭО, признак
/// нетабличного значения – <see cref="IsInterpolated"/>.
/// </summary>
public static class DemandTable710
{
    public const string Source = "СП 4.04.04-2023, табл. 7.10";

    /// <summary>K_с для числа ЭО <paramref name="count"/> по строке, выбранной <see cref="Row"/>.</summary>
    public static double Factor(int count, double sharePercent = 100, bool motorsOver30kw = false) =>
        Row(sharePercent, motorsOver30kw).Factor(count);

    /// <summary><c>true</c>, если K_с для такого числа ЭО не табличное значение, а получено
    /// интерполяцией по числу ЭО.</summary>
    public static bool IsInterpolated(int count, double sharePercent = 100, bool motorsOver30kw = false) =>
        Row(sharePercent, motorsOver30kw).IsInterpolated(count);

    /// <summary>Строка табл. 7.10 по доле ЭО в процентах: не менее 85, 75..85, 50..75, 25..50 и
    /// менее 25; для доли не менее 85 при двигателях свыше 30 кВт – отдельная строка.</summary>
    public static DemandRanges Row(double sharePercent = 100, bool motorsOver30kw = false) =>
        sharePercent >= 85
            ? (motorsOver30kw ? R100to85Over30kw : R100to85)
            : sharePercent >= 75
                ? R84to75
                : sharePercent >= 50
                    ? R74to50
                    : sharePercent >= 25
                        ? R49to25
                        : RTo24;

    public static readonly int[] Counts =
    [
        2, 3, 5, 8, 10, 15, 20, 30, 50, 100,
        200
    ];

    public static readonly double?[] Share100to85 =
    [
        1, 0.90, 0.80, 0.75, 0.70, 0.65, 0.65, 0.60, 0.55, 0.55,
        0.50
    ];

    /// <summary>Строка для доли не менее 85 при двигателях свыше 30 кВт: значения есть только
    /// для 2, 3 и 5 ЭО.</summary>
    public static readonly double?[] Share100to85_Over30kw =
    [
        0.80, 0.75, 0.70, null, null, null, null, null, null, null,
        null
    ];

    public static readonly double?[] Share84to75 =
    [
        null, null, 0.75, 0.70, 0.65, 0.60, 0.60, 0.60, 0.55, 0.55,
        0.50
    ];

    public static readonly double?[] Share74to50 =
    [
        null, null, 0.70, 0.65, 0.65, 0.60, 0.60, 0.55, 0.50, 0.50,
        0.45
    ];

    public static readonly double?[] Share49to25 =
    [
        null, null, 0.65, 0.60, 0.60, 0.55, 0.50, 0.50, 0.50, 0.45,
        0.45
    ];

    public static readonly double?[] ShareTo24 =
    [
        null, null, 0.60, 0.60, 0.55, 0.50, 0.50, 0.50, 0.45, 0.45,
        0.40
    ];

    private static readonly DemandRanges R100to85 = DemandRanges.FromColumns(
        Rr.DemandTable710_L100to85_AC,
        Counts,
        Share100to85);

    private static readonly DemandRanges R100to85Over30kw = DemandRanges.FromColumns(
        Rr.DemandTable710_L100to85Over30kw_AC,
        Counts,
        Share100to85_Over30kw);

    private static readonly DemandRanges R84to75 = DemandRanges.FromColumns(
        Rr.DemandTable710_L84to75_AC,
        Counts,
        Share84to75);

    private static readonly DemandRanges R74to50 = DemandRanges.FromColumns(
        Rr.DemandTable710_L74to50_AC,
        Counts,
        Share74to50);

    private static readonly DemandRanges R49to25 = DemandRanges.FromColumns(
        Rr.DemandTable710_L49to25_AC,
        Counts,
        Share49to25);

    private static readonly DemandRanges RTo24 = DemandRanges.FromColumns(
        Rr.DemandTable710_LTo24_AC,
        Counts,
        ShareTo24);
}
