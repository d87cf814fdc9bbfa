/*
 * Matches a drawn overhead-line run against four-core catalogue entries and returns an
 * OverheadPick holding either a conductor or a problem text. Pick uses the first word of the mark,
 * the phase section and an optional neutral section. It then tries the catalogue lookup, then an
 * entry that matches the sizes but is rejected, then a message listing the catalogue's sections.
 * Numbers are printed in ru-RU format, with a decimal comma.
 */
using System.Globalization;
using Elrotia.Domain.Models;
using Obvovio.Core.Conductors;

namespace Elrotia.Domain.Reference;

public sealed class OverheadPick
{
    /// <summary>
    /// Set only when the catalogue lookup finds an entry; every other outcome fills Problem
    /// instead.
    /// </summary>
    public OverheadConductor? Conductor { get; init; }
    public string? Problem { get; init; }
    /// <summary>
    /// Set only when no neutral section was given and several entries share the phase section, so
    /// the chosen neutral is named.
    /// </summary>
    public string? NeutralNote { get; init; }
    /// <summary>
    /// Entry whose sizes fit but which was not taken; Problem gives the reason.
    /// </summary>
    public OverheadConductor? Incomplete { get; init; }
}

/// <summary>Подбор провода ВЛ (СИП) для <see cref="CableRun"/> по каталогу.</summary>
public static class OverheadLines
{
    public const string X0Note =
        "x0 — значение завода «Электрокабель» (белорусского нет, ГОСТ 31946 п. 5.2.2.7 относит его к ТУ изготовителя); паспорт поставщика важнее";

    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Марка из чертежа — «СИП4 4х95+1х50», сечения отдельно. Каталог знает только саму марку.</summary>
    public static bool IsOverhead(string? mark) =>
        (mark ?? "").Trim().StartsWith("СИП", StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<string> Marks() =>
        OverheadConductors.All.Select(b => b.Mark).Distinct().ToList();

    public static OverheadPick? Pick(CableRun r)
    {
        if (r.Kind != RunKind.Cable || !IsOverhead(r.Mark) || r.SectionMm2 is not > 0) return null;
        // Only the first word is compared, e.g. «СИП4 4х95+1х50» gives «СИП4»; the sizes come from
        // the section fields, not from the text.
        var mark = r.Mark.Trim().Split(' ')[0];
        var s = r.SectionMm2.Value;
        // A missing or non-positive neutral becomes 0, which later means any neutral is accepted.
        var n = r.PeSectionMm2 is > 0 ? r.PeSectionMm2.Value : 0.0;
        var marki = OverheadConductors.All.Where(b => b.Mark.Equals(mark, StringComparison.OrdinalIgnoreCase) && b.Cores == 4).ToList();
        if (marki.Count == 0)
            return new OverheadPick { Problem =
                $"воздушной ЛЭП «{mark}» в каталоге нет; есть: {string.Join(", ", Marks())}" };

        // Exact phase match within 1e-6 mm², used both for the neutral note and for the fallback.
        var sizes = marki.Where(b => Math.Abs(b.PhaseMm2 - s) < 1e-6).ToList();
        var hit = OverheadConductors.Find(mark, 4, s, n);
        if (hit is not null)
            return new OverheadPick { Conductor = hit, NeutralNote = n <= 0 && sizes.Count > 1
                ? $"{hit.Title} (нейтраль {hit.NeutralMm2.ToString("0.###", Ru)})" : null };

        var bare = sizes.FirstOrDefault(b => n <= 0 || Math.Abs(b.NeutralMm2 - n) < 1e-6);
        if (bare is not null)
            return new OverheadPick { Incomplete = bare, Problem =
                $"{bare.Title} не взят: нет отрицательного сопротивления {bare.R20OhmPerKm.ToString("0.###", Ru)} / {bare.R20NeutralOhmPerKm.ToString("0.###", Ru)} Ом/км — «бескабельной» ветви расчёта не существует" };

        // Cuts the mark's length off the start of each title of an entry flagged Complete, keeping
        // the size part.
        var sections = string.Join(", ", marki.Where(b => b.Complete)
            .Select(b => b.Title[b.Mark.Length..].Trim()).Distinct());
        return new OverheadPick { Problem = NoMatch(mark, s, n) + $"; каталог поводок: {sections}" };
    }

    /// <summary>
    /// Example: СИП4, 95, 50 gives «СИП4 4х95+1х50»; with n at 0 the «+1х» part is dropped.
    /// </summary>
    static string NoMatch(string mark, double s, double n) =>
        mark + " 4х" + s.ToString("0.###", Ru) + (n > 0 ? "+1х" + n.ToString("0.###", Ru) : "");

    public static string Text(OverheadConductor c) =>
        $"{c.Title}: R {c.R20OhmPerKm.ToString("0.###", Ru)} / {c.R20NeutralOhmPerKm.ToString("0.###", Ru)} Ом/км (20 °C), " +
        $"x {c.X0OhmPerKm.ToString("0.###", Ru)} / {c.X0NeutralOhmPerKm.ToString("0.###", Ru)} Ом/км, Iдоп {c.AllowableCurrentA.ToString("0", Ru)} А";
}
