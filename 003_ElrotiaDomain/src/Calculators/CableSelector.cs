/*
 * Picks the smallest catalog cross-section whose allowed current covers a design current, and
 * reports the allowed current for a given section. Both paths go through Capacity. Capacity takes
 * a base value from the ampacity table chosen in the global DesignSettings.Current. If that table
 * has no value, it uses the catalog's own single- or three-phase column. It then scales the result
 * for parallel cables. Results therefore depend on global settings, which must be set first, for
 * example with CalcContext.Use. The laying-method variant reads the catalog's air or ground column
 * directly and ignores the chosen source.
 */
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>Подбор сечения кабеля по расчётному току из каталога массового применения.</summary>
public static class CableSelector
{
    /// <summary>
    /// Used only in the catalog fallback and only for open laying; for example, a 20 A catalog
    /// value becomes 25 A.
    /// </summary>
    private const double OpenInstallFactor = 1.25;

    /// <summary>Наименьшее сечение по справочнику (мм²) или null, если ток свыше каталога.</summary>
    public static double? SelectSection(double calculatedCurrentA, bool threePhase,
        bool openInstall = false, string? markName = null, int parallel = 1, bool ground = false)
    {
        // A zero or negative current is rejected rather than silently mapped to the smallest
        // section.
        if (calculatedCurrentA <= 0) throw new ArgumentException("Расчётный ток не положителен", nameof(calculatedCurrentA));
        var mark = CableCatalog.Find(markName);
        // Sizes are sorted ascending, so the first size that passes is the smallest, whatever
        // order the catalog stores them in.
        foreach (var s in mark.Sizes.OrderBy(s => s.SectionMm2))
            if (Capacity(mark, s, threePhase, openInstall, parallel, ground) >= calculatedCurrentA) return s.SectionMm2;
        // Null means even the largest size of the mark, with the parallel scaling, stays below the
        // design current.
        return null;
    }

    /// <summary>
    /// Uses the same capacity rule as SelectSection but for one given section; it returns null when
    /// the mark has no row for it, and does not validate the current.
    /// </summary>
    public static double? GetAllowedCurrent(double sectionMm2, bool threePhase,
        bool openInstall = false, string? markName = null, int parallel = 1, bool ground = false)
    {
        var mark = CableCatalog.Find(markName);
        var row = CableCatalog.GetRow(mark, sectionMm2);
        return row == null ? null : Capacity(mark, row, threePhase, openInstall, parallel, ground);
    }

    /// <summary>
    /// Допустимый ток по методу прокладки: при прокладке на воздухе берётся столбец
    /// «на воздухе», иначе «в земле».
    /// null — сечения нет в каталоге или для метода нет данных.
    /// </summary>
    public static double? GetAllowedCurrentByLayingMethod(double sectionMm2,
        LayingMethod layingMethod, string? cableMark = null, int parallel = 1)
    {
        var row = CableCatalog.GetRow(CableCatalog.Find(cableMark), sectionMm2);
        // A missing row leaves table null, so the method returns null; neither the open-laying
        // factor nor the selected source table applies here.
        double? table = layingMethod == LayingMethod.Air ? row?.CurrentA_Air : row?.CurrentA_Ground;
        if (table == null) return null;
        // A parallel count of zero or less counts as one cable; for example, 3 cables on a 100 A
        // row give 300 × ParallelFactor(3).
        int p = Math.Max(1, parallel);
        return table.Value * p * CableCatalog.ParallelFactor(p);
    }

    /// <summary>Откуда взята нагрузочная способность — для пояснения в отчёте.</summary>
    public static string SourceText => DesignSettings.Text(DesignSettings.Current.Ampacity);

    /// <summary>Сечения (мм²) марки или, без марки, всего каталога.</summary>
    public static IReadOnlyList<double> GetAvailableSections(string? markName = null)
        => markName == null
            ? CableCatalog.All().SelectMany(b => b.Sizes.Select(s => s.SectionMm2)).Distinct().OrderBy(x => x).ToList()
            : CableCatalog.Find(markName).Sizes.Select(s => s.SectionMm2).OrderBy(x => x).ToList();

    /// <summary>
    /// Токовая нагрузочная способность по выбранному источнику: ПУЭ 6 или ГОСТ 31996.
    /// Нет значения в таблице источника — берётся значение каталога с поправкой
    /// на открытую прокладку. Учитывается число параллельных кабелей.
    /// </summary>
    private static double Capacity(CableMark mark, CableSizeData row, bool threePhase, bool open, int parallel, bool ground)
    {
        int c = Math.Max(1, parallel);
        // PUE takes 3 or 2 loaded conductors by phase count, while GOST derates three-phase by
        // 0.93; construction is always multi-core, and any other source yields null.
        double? baseA = DesignSettings.Current.Ampacity switch
        {
            AmpacitySource.Pue6 => AmpacityTables.Pue(mark.Material, CableConstruction.MultiCore,
                threePhase ? 3 : 2, ground, row.SectionMm2),
            AmpacitySource.Gost31996 => AmpacityTables.Gost(mark.Material, IsXlpe(mark), CableConstruction.MultiCore,
                ground, row.SectionMm2) * (threePhase ? 0.93 : 1.0),
            _ => null,
        };
        // The fallback also applies when the source table returns null for this section; the
        // ground flag only affects the source tables.
        double a = baseA.HasValue
            ? baseA.Value
            : (threePhase ? row.CurrentA3Ph : row.CurrentA1Ph) * (open ? OpenInstallFactor : 1.0);
        // For example, with a base of 40 A and 2 cables, the result is 80 × ParallelFactor(2).
        return a * c * CableCatalog.ParallelFactor(c);
    }

    /// <summary>
    /// Checks for case-insensitive substrings of the insulation text, and treats null insulation as
    /// empty; any text containing one of the three fragments counts as XLPE.
    /// </summary>
    public static bool IsXlpe(CableMark m) =>
        (m.Insulation ?? "").Contains("сшит", StringComparison.OrdinalIgnoreCase)
        || (m.Insulation ?? "").Contains("XLPE", StringComparison.OrdinalIgnoreCase)
        || (m.Insulation ?? "").Contains("PR", StringComparison.OrdinalIgnoreCase);
}
