/*
 * Adds the cable marks not yet built: a fixed list plus the marks of the diameter reference,
 * without duplicates and without names already built, both ignoring case. They are sorted by
 * series and then by name, and every built and new name is recorded in CatalogNames. Material and
 * insulation for each new mark are read from letters in its name.
 */
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Reference;

public static partial class CableCatalog
{
    /// <summary>Остальные марки глобального каталога (серии и марки справочника диаметров), кроме уже построенных.</summary>
    private static IEnumerable<CableMark> Build(string[] built)
    {
        string[] extra = [CableMarks.Vvg, CableMarks.Vvngd, CableMarks.Vvngdp, CableMarks.Nym, CableMarks.Nyy, CableMarks.Nye,
            CableMarks.Ngshvbng, CableMarks.Ngshvb, CableMarks.NgshvbPlus, .. CableDimensions.Marks];
        var names = extra.Distinct(StringComparer.OrdinalIgnoreCase).Where(n => !built.Contains(n, StringComparer.OrdinalIgnoreCase))
            .OrderBy(SeriesOrder).ThenBy(n => n, StringComparer.Ordinal).ToList();
        foreach (var n in built.Concat(names)) CatalogNames.Add(n);
        return names.Select(n =>
        {
            // A leading Cyrillic or Latin "А" means aluminium, as in "АВВГ"; "Пв" or "2X" means
            // XLPE. Whether the name contains "Б" is passed on unchanged.
            var alu = n.StartsWith('А') || n.StartsWith('A');
            var xlpe = n.Contains("Пв") || n.Contains("2X");
            return Build(n, alu ? ConductorMaterial.Aluminium : ConductorMaterial.Copper, xlpe ? "XLPE" : "ПВХ",
                n.Contains('Б'), xlpe);
        }).ToList();
    }
}
