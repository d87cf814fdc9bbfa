using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elrotia.Domain.Models;
using avg = zenmevel.avg;

namespace Elrotia.Domain.Reference;

/// <summary>
/// Серия автоматических выключателей: <see cref="Maker"/>·<see cref="Name"/>;
/// <see cref="Curves"/> — кривые срабатывания через «/»; <see cref="BreakingKa"/> —
/// отключающая способность <c>Icu</c>; <see cref="IcsKa"/> — <c>Ics</c>, если указана;
/// <see cref="InMinA"/> — нижняя граница диапазона уставки (0 — одно значение).
/// </summary>
/// <param name="Source">
/// Документ и страница каталога, из которых взяты параметры.
/// </param>
public sealed record BreakerSeries(
    string Maker,
    string Name,
    bool Modular,
    double InMaxA,
    string Curves,
    double BreakingKa,
    double? IcsKa,
    string Source,
    double InMinA = 0)
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo(avg.w());

    /// <summary>Диапазон уставки: одно значение или «от–до».</summary>
    private string Range => InMinA <= 0
        ? avg.nh() + A(InMaxA) + avg.nH()
        : InMinA == InMaxA
            ? A(InMaxA) + avg.nH()
            : A(InMinA) + avg.ng() + A(InMaxA) + avg.nH();

    /// <summary>Стабильный ключ; по нему ищет <see cref="BreakerCatalog.Find"/>.</summary>
    public string Key => InMinA > 0
        ? $"{Maker}{avg.M()}{Name}{avg.M()}{Range}"
        : Maker + avg.M() + Name;

    /// <summary>Подпись в строке обозначения.</summary>
    public string Label => $"{A(BreakingKa)}{avg.nI()}{Maker}{avg.M()}{Name}{avg.MA()}{Range}"
        + (Curves.Length > 0 ? avg.aB() + Curves + avg.BH() : avg.BH())
        + (IcsKa is double b ? avg.ni() + A(b) : avg.A());

    private static string A(double b) => b.ToString(avg.BM(), Ru);
}

/// <summary>Каталог серий автоматических выключателей.</summary>
public static class BreakerCatalog
{
    private const string Keaz = "КЭАЗ, каталог 2025/1";

    private const string Ekf = "EKF, каталог «Модульное оборудование PROXIMA» 2025, с. 7";

    public static IReadOnlyList<BreakerSeries> All { get; } =
    [
        new(avg.nn(), avg.nO(), true, 63, avg.no(), 4.5, null, avg.nP()),
        new(avg.nn(), avg.np(), true, 63, avg.no(), 6, null, avg.nP()),
        new(avg.nn(), avg.nQ(), true, 100, avg.nq(), 10, null, avg.nR()),
        new(avg.nn(), avg.nr(), true, 125, avg.nq(), 15, null, avg.nS()),
        new(avg.ns(), avg.nT(), true, 63, avg.no(), 4.5, null, avg.nt()),
        new(avg.ns(), avg.nU(), true, 63, avg.no(), 6, null, avg.nt()),
        new(avg.nu(), avg.nO(), true, 63, avg.no(), 4.5, null, avg.nV()),
        new(avg.nu(), avg.nQ(), true, 125, avg.no(), 10, null, avg.nV()),
        new(avg.nv(), avg.nW(), false, 63, avg.A(), 25, null, avg.nw()),
        new(avg.nv(), avg.nX(), false, 125, avg.A(), 25, null, avg.nw()),
        new(avg.nv(), avg.nx(), false, 125, avg.A(), 25, 12.5, avg.nY()),
        new(avg.nv(), avg.ny(), false, 125, avg.A(), 50, 25, avg.nY()),
        new(avg.nv(), avg.nZ(), false, 250, avg.A(), 25, 12.5, avg.nY()),
        new(avg.nu(), avg.nz(), false, 16, avg.A(), 3.5, 3.5, avg.OA(), 16),
        new(avg.nu(), avg.nz(), false, 20, avg.A(), 6, 6, avg.OA(), 20),
        new(avg.nu(), avg.nz(), false, 31.5, avg.A(), 10, 10, avg.OA(), 25),
        new(avg.nu(), avg.nz(), false, 50, avg.A(), 15, 15, avg.OA(), 40),
        new(avg.nu(), avg.nz(), false, 63, avg.A(), 20, 20, avg.OA(), 63),
        new(avg.nu(), avg.nz(), false, 80, avg.A(), 25, 25, avg.OA(), 80),
        new(avg.nu(), avg.nz(), false, 100, avg.A(), 30, 30, avg.OA(), 100),
        new(avg.nu(), avg.nz(), false, 160, avg.A(), 35, 35, avg.OA(), 125),
        new(avg.nu(), avg.nz(), false, 250, avg.A(), 40, 40, avg.OA(), 200),
        new(avg.nu(), avg.Oa(), false, 16, avg.A(), 3.5, 3.5, avg.OB(), 16),
        new(avg.nu(), avg.Oa(), false, 20, avg.A(), 6, 6, avg.OB(), 20),
        new(avg.nu(), avg.Oa(), false, 50, avg.A(), 10, 10, avg.OB(), 25),
        new(avg.nu(), avg.Oa(), false, 250, avg.A(), 15, 11.25, avg.OB(), 63),
        new(avg.nu(), avg.Ob(), false, 800, avg.A(), 40, null, avg.OC(), 250),
    ];

    /// <summary>Поиск по <see cref="BreakerSeries.Key"/>; для <c>null</c>/<c>""</c> — <c>null</c>.</summary>
    public static BreakerSeries? Find(string? key) =>
        string.IsNullOrWhiteSpace(key)
            ? null
            : All.FirstOrDefault(d => d.Key == key);

    /// <summary>
    /// Серия, подходящая под ток <paramref name="inA"/>, число полюсов и кривую.
    /// Сначала проверяется <paramref name="preferredKey"/>; иначе среди подходящих
    /// выбираются модульные, затем с меньшим <see cref="BreakerSeries.InMaxA"/>,
    /// затем с большим <see cref="BreakerSeries.InMinA"/>, затем по порядку в каталоге.
    /// </summary>
    public static BreakerSeries? Analog(double inA, int poles, TripCurve? curve = null, string? preferredKey = null)
    {
        if (inA <= 0)
            return null;

        var preferred = Find(preferredKey);
        if (preferred is not null && Covers(preferred, inA, poles, curve))
            return preferred;

        return All
            .Select((d, i) => (Series: d, Index: i))
            .Where(x => Covers(x.Series, inA, poles, curve))
            .OrderBy(x => x.Series.Modular ? 0 : 1)
            .ThenBy(x => x.Series.InMaxA)
            .ThenByDescending(x => x.Series.InMinA)
            .ThenBy(x => x.Index)
            .Select(x => x.Series)
            .FirstOrDefault();
    }

    /// <summary>
    /// Попадает ли ток в диапазон <c>[InMinA, InMaxA]</c>; немодульные серии — только для
    /// трёх и более полюсов; у модульной серии с заданными кривыми кривая должна быть среди них.
    /// </summary>
    private static bool Covers(BreakerSeries d, double inA, int poles, TripCurve? curve)
    {
        if (inA > d.InMaxA + 1e-9 || inA < d.InMinA - 1e-9)
            return false;
        if (!d.Modular && poles < 3)
            return false;
        if (d.Modular && curve is { } c)
            return d.Curves.Length == 0
                || d.Curves.Split('/').Contains(c.ToString());
        return true;
    }

    /// <summary>
    /// Запись, у которой <see cref="BreakerSeries.Label"/> совпадает с <paramref name="text"/>
    /// без пробелов по краям.
    /// </summary>
    public static BreakerSeries? ByLabel(string text) =>
        string.IsNullOrWhiteSpace(text)
            ? null
            : All.FirstOrDefault(d => d.Label == text.Trim());
}
