/*
 * Builds the equipment specification as titled sections in a fixed order. Build feeds each item
 * sequence through Section, which merges identical items and returns null when nothing is left,
 * and the nulls are then dropped. Devices and Cables are lazy and add notes to the shared omission
 * list as they are enumerated. Section enumerates them fully, so their notes come before the tray
 * notes appended afterwards.
 */
using System.Globalization;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.Domain.Trays;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Спецификация оборудования и материалов: щиты, аппараты защиты, розетки по проекту, светильники и
/// выключатели по плану, кабели групп и вводов, детали трасс. Одинаковые изделия сводятся в одну строку.
/// </summary>
public static class SpecificationBuilder
{
    /// <summary>
    /// ru-RU prints decimals with a comma, so 2.5 shows as «2,5».
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public static Specification Build(IReadOnlyList<Panel> panels, IEnumerable<ElectricalReceiver> receivers, SpecPlanData plan, SupplyData? supply)
    {
        var omissions = new List<string>();
        // A socket with zero quantity still counts as one piece, and the motor switch row appears
        // only when Boxes is positive.
        var sections = new List<SpecSection?>
        {
            Section("Щиты", panels.Select(p => new SpecItem(p.Name, "Щит распределительный", $"{p.IpRating}, {p.ClimaticVersion}", "шт", 1))),
            Section("Аппараты защиты", Devices(panels, omissions)),
            Section("Электроустановочные изделия", receivers.Where(r => r.Connection == PlanConnection.Socket)
                .Select(r => new SpecItem(PlanLinker.PositionOf(r), "Розетка штепсельная",
                    $"{(r.PhaseCount == 3 ? "3P+N+PE" : "2P+PE")}, {(r.SocketIp44 ? "IP44" : "IP20")}, {(r.SocketSurface ? "открытой" : "скрытой")} установки", "шт", Math.Max(1, r.Quantity)))
                .Concat(plan.Switches.Select(s => new SpecItem("", "Выключатель", s.Name, "шт", s.Count)))
                .Concat(plan.Boxes > 0 ? [new SpecItem("", "Выключатель моторный", "", "шт", plan.Boxes)] : [])),
            Section("Светильники", plan.Luminaires.Select(l => new SpecItem("", plan.LuminaireNames.GetValueOrDefault(l.Name.Trim(), l.Name), "", "шт", l.Count,
                Supplier: plan.LuminaireSuppliers.GetValueOrDefault(l.Name.Trim(), "")))),
            Section("Кабели", Cables(panels, supply, omissions)),
            TraySection(plan.Trays),
        };
        omissions.AddRange(plan.TrayNotes);
        return new Specification(sections.OfType<SpecSection>().ToList(), omissions);
    }

    /// <summary>Детали кабельных трасс, труб и креплений; null — деталей нет.</summary>
    public static SpecSection? TraySection(IReadOnlyList<TrayPart> parts)
        => Section("Кабельные конструкции", parts.Select(p => new SpecItem("", p.Name, p.Series, p.Unit, p.Quantity, Code: p.Code)));

    private static IEnumerable<SpecItem> Devices(IReadOnlyList<Panel> panels, List<string> omissions)
    {
        foreach (var p in panels)
        {
            // Only panels with an incoming current get an incoming breaker row: 3 poles, curve C
            // and 40 A give «3P C40».
            if (p.IncomingBreakerCurrentA is { } inA)
                yield return new SpecItem(p.Name, "Выключатель автоматический вводной", $"{p.IncomingBreakerPoles}P {p.IncomingBreakerCurve}{inA}", "шт", 1, p.Equipment.IncomingSeries ?? "");
            // Groups with neither receivers nor a breaker current are skipped; a group with
            // receivers but no current gives a note instead of a row.
            foreach (var g in p.Groups.Where(g => g.Receivers.Count > 0 || g.BreakerCurrentA != null))
            {
                if (g.BreakerCurrentA is not { } a) { omissions.Add($"{p.Name}, гр.{g.GroupNumber}: не выбран аппарат защиты"); continue; }
                string name = g.BreakerType switch
                {
                    BreakerType.RCBO => "Автоматический выключатель дифференциального тока",
                    BreakerType.DSN => "Выключатель нагрузки",
                    _ => "Выключатель автоматический",
                };
                yield return new SpecItem(p.Name, name, $"{g.BreakerPoles}P {g.BreakerCurve}{a}", "шт", 1, p.Equipment.GroupBreakersSeries ?? "");
            }
            // An RCD is two-pole when single-phase and four-pole otherwise; a missing rating
            // prints «?».
            foreach (var rcd in p.Rcds)
                yield return new SpecItem(p.Name, "Выключатель дифференциального тока", $"{(rcd.OnePhase ? 2 : 4)}P {rcd.RatingA?.ToString(Ru) ?? "?"} А {rcd.ResidualMa} мА", "шт", 1, rcd.Name);
        }
    }

    /// <summary>
    /// Cable rows come in order of rising section, then falling core count.
    /// </summary>
    private static IEnumerable<SpecItem> Cables(IReadOnlyList<Panel> panels, SupplyData? supply, List<string> omissions)
    {
        // Как в потребности в кабеле: участки с дополнительной жилой — отдельной строкой с N+1 жилой; длина вверх до метра.
        foreach (var x in CableSchedules.Runs(panels).GroupBy(r => (Mark: r.type, Cores: r.cores, Sec: r.sec)).OrderBy(x => x.Key.Sec).ThenByDescending(x => x.Key.Cores))
        {
            // Below 1 mm² one decimal is kept, otherwise up to two, so three cores of 1.5 give
            // «3×1,5».
            string cores = $"{x.Key.Cores}×{x.Key.Sec.ToString(x.Key.Sec < 1 ? "0.#" : "0.##", Ru)}";
            // Runs of 12.3 m and 7.4 m of one cable give a row of 20 m.
            yield return new SpecItem("", CableSpec.Name(x.Key.Mark, cores), CableSpec.TypeMark(x.Key.Mark, cores, x.Key.Sec), "м", Math.Ceiling(x.Sum(r => r.length)));
        }
        foreach (var g in panels.SelectMany(p => p.Groups).Where(g => g.Receivers.Count > 0 && (g.CableSectionMm2 == null || CableSchedules.LineLengthM(g) == null)))
            omissions.Add($"{g.Panel?.Name}, гр.{g.GroupNumber}: не задано сечение или длина кабеля");
        // A supply cable run needs a section and a positive length. InSpec decides when it is set;
        // otherwise ResNetwork runs are left out. A 35.2 m run laid twice gives 71 m.
        foreach (var run in supply?.Inputs.SelectMany(i => i.Runs) ?? [])
            if (run.Kind == RunKind.Cable && (run.InSpec ?? !run.ResNetwork) && run.SectionMm2 is { } s && run.LengthM is > 0)
                yield return new SpecItem("", CableSpec.Name(run.Mark, run.CoresText), CableSpec.TypeMark(run.Mark, run.CoresText, s), "м", Math.Ceiling(run.LengthM.Value * Math.Max(1, run.Parallel)));
    }

    /// <summary>Раздел из строк, где одинаковые изделия сведены в одну с перечнем позиций; null — строк нет.</summary>
    private static SpecSection? Section(string title, IEnumerable<SpecItem> items)
    {
        // Items with zero or negative quantity are removed first. Items alike in name, type mark,
        // unit, note, code and supplier merge into the first one, joining their distinct non-empty
        // positions and summing quantities: positions 1 and 3 give «1, 3» with quantity 2.
        var rows = items.Where(i => i.Quantity > 0)
            .GroupBy(i => (i.Name, i.TypeMark, i.Unit, i.Note, i.Code, i.Supplier))
            .Select(g => g.First() with
            {
                Position = string.Join(", ", g.Select(i => i.Position).Where(p => p.Length > 0).Distinct()),
                Quantity = g.Sum(i => i.Quantity),
            })
            .ToList();
        // Returning null lets Build and callers of TraySection tell an empty section from one with
        // rows.
        return rows.Count == 0 ? null : new SpecSection(title, rows);
    }
}
