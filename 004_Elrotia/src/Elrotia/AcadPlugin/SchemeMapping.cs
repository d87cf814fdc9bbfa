/*
 * Translates a panel's domain objects into what a single-line scheme drawing needs: block names,
 * block state strings and attribute dictionaries keyed by tag. The apparatus state and attributes
 * both depend on Role. Role checks whether a group is covered by a common RCD, and only the first
 * group of that bundle carries the RCD's name, rating and catalog text. The incoming block pairs
 * catalog analogs of the incoming breaker with a cable text from IncomingCableLine. That text
 * comes from the feeding group of a parent panel, or else from the last run of a project supply
 * input. Numbers are printed with ru-RU formatting through Num.
 */
using System.Globalization;
using Elrotia.Domain.Models;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Network;
using Elrotia.Domain.Reference;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Соответствие доменных объектов электрощита блокам однолинейной схемы:
/// имена блоков, их состояния и значения атрибутов.
/// </summary>
public static class SchemeMapping
{
    /// <summary>
    /// Block names used in the drawing; SchemeBlocks collects the first five, leaving out the frame
    /// and the left table.
    /// </summary>
    public const string BlockBus = "220-шины2";
    public const string BlockIncoming = "220-ВА-ЩК";
    public const string BlockApparatus = "220-QF";
    public const string BlockTermBox = "220-КК";
    public const string BlockLoad = "220-СК";
    public const string BlockFrame = "220-рамка(55)";
    public const string BlockLeftTable = "220-ЛШсхема";

    /// <summary>Свойство длины связи до нагрузки.</summary>
    public const string LinkLengthProp = "Расстояние5";

    public const string BusState = "L, N, PE";
    /// <summary>Состояние блока нагрузки.</summary>
    public const string LoadState = "Свободный подвод";

    /// <summary>Состояние блока аппарата группы.</summary>
    public static string ApparatusState(PanelGroup g)
    {
        // Pole counts of 1 or less, including 0 and negatives, are treated as 1, so with 0 poles
        // the default state reads "Авт1P", never "Авт0P".
        int poles = g.BreakerPoles <= 1 ? 1 : g.BreakerPoles;
        switch (Role(g))
        {
            case RcdRole.First:
                var rcdF = CommonRcd.Of(g);
                // The four-pole marks are used only when the common RCD's pole count, worked out
                // over the whole panel, is 4. The group's own poles then choose the variant: a
                // 1-pole group under a 4-pole RCD gives "АВДТ4з2".
                if (rcdF is not null && g.Panel is { } pf && CommonRcd.Poles(pf, rcdF) == 4)
                    return poles < 3 ? "АВДТ4з2" : "АВДТ4з4";
                return "АВДТ2з2";
            case RcdRole.Next:
                // Following members ignore the RCD's pole count and split only on the group's own
                // poles at three.
                return poles < 3 ? "АВ2з2" : "АВ2з4";
            default:
                // A group outside any bundle is labelled by its own type: RCD and DifAuto switch
                // to the four-pole mark at three poles, and any other type gives e.g. "Авт3P" for
                // 3 poles.
                string st = g.BreakerType switch
                {
                    BreakerType.Rcd => poles >= 3 ? "УЗО4з4" : "УЗО2з2",
                    BreakerType.DifAuto => poles >= 3 ? "ДАВ4з4" : "ДАВ2з2",
                    _ => $"Авт{poles}P",
                };
                return st;
        }
    }

    /// <summary>Признак сдвоенного обозначения аппарата группы.</summary>
    public static bool ApparatusIsDouble(PanelGroup g)
        => g.BreakerType == BreakerType.DifAuto || Role(g) != RcdRole.None;

    /// <summary>Роль аппарата в связке с общим дифференциалом (<see cref="CommonRcd"/>): первая группа
    /// связки — «первый», прочие защищаемые им группы — «следующие». Вне связки — <see cref="RcdRole.None"/>.</summary>
    public static RcdRole Role(PanelGroup g)
    {
        var p = g.Panel;
        // A group with no panel or no common RCD is outside any bundle.
        if (p is null || CommonRcd.Of(g) is not { } r)
            return RcdRole.None;
        var members = CommonRcd.Groups(p, r);
        // The order of the list from CommonRcd.Groups decides which group is First, and the match
        // is by identity, not equality. If that list is empty, the group is reported as Next.
        return members.Count > 0 && ReferenceEquals(members[0], g) ? RcdRole.First : RcdRole.Next;
    }

    /// <summary>
    /// Looks up the analog by the group's current, poles and curve in the panel's group-breaker
    /// series, which is null when there is no panel. Returns an empty string when the current is
    /// unset or the catalog has no match.
    /// </summary>
    private static string BreakerAnalogName(PanelGroup b) => b.BreakerCurrentA is { } aP
        ? BreakerCatalog.Analog(aP, b.BreakerPoles, b.BreakerCurve, b.Panel?.Equipment.GroupBreakersSeries)?.Name
          ?? ""
        : "";

    /// <summary>Атрибуты блока аппарата группы.</summary>
    public static Dictionary<string, string> ApparatusAttributes(PanelGroup g)
    {
        string amps = g.BreakerCurrentA is { } a ? $"{a}А" : "—";
        string aF = PhaseText(g.Phase);
        // Every tag the branches below write to is already present here, so each branch returns
        // the same key set and any cell it does not set stays blank.
        var attrs = new Dictionary<string, string>
        {
            ["603"] = $"QF{g.GroupNumber}", ["12"] = aF,
            ["13"] = "", ["14"] = "", ["15"] = "", ["16"] = "", ["17"] = "", ["18"] = "", ["19"] = "",
            ["20"] = "", ["21"] = "", ["22"] = "", ["23"] = "", ["24"] = "", ["25"] = "", ["26"] = "",
            ["27"] = aF, ["28"] = "", ["29"] = "", ["30"] = "",
            ["31"] = "", ["32"] = "", ["33"] = "", ["34"] = "",
        };
        bool is3 = g.BreakerPoles >= 3;
        var role = Role(g);
        if (role != RcdRole.None)
        {
            // Связка с общим дифференциалом: сам дифференциал — только в ячейке «первого».
            attrs["20"] = $"QF{g.GroupNumber}"; attrs["21"] = amps;
            attrs["24"] = $"хар. «{Elrotia.Domain.Models.TripCurves.Letter(g.BreakerCurve)}»";
            attrs["25"] = BreakerAnalogName(g);
            // In a bundle the designation is cleared, and only the First member gets it back below
            // as the RCD name.
            attrs["603"] = "";
            if (role == RcdRole.First &&
                CommonRcd.Of(g) is { } rcd &&
                g.Panel is { } panel)
            {
                attrs["603"] = rcd.Name;
                // The rating and residual current come from the common RCD over the panel, not
                // from this group's own breaker.
                attrs["14"] = CommonRcd.RatingA(panel, rcd) is { } rating ? $"{rating}А" : "—";
                attrs["16"] = $"IΔn={rcd.ResidualMa} мА";
                attrs["26"] = CommonRcd.RatingA(panel, rcd) is { } ratingA
                    ? RcdCatalog.Rcd(ratingA, CommonRcd.Poles(panel, rcd), rcd.ResidualMa)?.Text ?? ""
                    : "";
            }
            // This early return means bundled groups skip the type-specific cells below, even when
            // their own BreakerType is Rcd or DifAuto.
            return attrs;
        }
        if (g.BreakerType == BreakerType.Rcd)
        {
            attrs["13"] = amps; attrs["14"] = amps;
            attrs["16"] = is3 ? "четыре полюса" : "два полюса";
            // The catalog text goes into tag 19 for three or more poles and into tag 18 otherwise,
            // with the residual current fixed at 30 mA.
            attrs[is3 ? "19" : "18"] = g.BreakerCurrentA is { } rcboA
                ? RcdCatalog.Rcbo(rcboA, g.BreakerPoles, g.BreakerCurve, 30)?.Text ?? ""
                : "";
        }
        else if (g.BreakerType == BreakerType.DifAuto)
        {
            // Автомат и УЗО — два аппарата в одной ячейке.
            attrs["13"] = amps;
            attrs["15"] = $"хар. «{Elrotia.Domain.Models.TripCurves.Letter(g.BreakerCurve)}»";
            attrs["17"] = BreakerAnalogName(g);
            attrs["20"] = $"QF{g.GroupNumber}.1";
            // The RCD rating is derived from the breaker current; when it comes back null, the
            // cell shows "—".
            attrs["21"] = SocketProtection.RcdRatingA(g.BreakerCurrentA) is { } rcdA ? $"{rcdA}А" : "—";
            attrs["22"] = is3 ? "четыре полюса" : "два полюса";
            attrs["23"] = SocketProtection.RcdRatingA(g.BreakerCurrentA) is { } rcdRating
                ? RcdCatalog.Rcd(rcdRating, is3 ? 4 : 2, 30)?.Text ?? ""
                : "";
        }
        else
        {
            attrs["13"] = amps;
            attrs["15"] = $"хар. «{Elrotia.Domain.Models.TripCurves.Letter(g.BreakerCurve)}»";
            attrs["17"] = BreakerAnalogName(g);
        }
        return attrs;
    }

    /// <summary>Состояние блока ввода по схеме.</summary>
    public static string IncomingState(Panel p)
        => p.IsThreePhase ? "PЕN, L1, L2, L3" : "PЕ, N, L";

    /// <summary>Атрибуты блока ввода по схеме.</summary>
    public static Dictionary<string, string> IncomingAttributes(Panel p, Project? project = null)
    {
        // "—" stands in both current cells when the panel has no incoming breaker current.
        string inA = p.IncomingBreakerCurrentA is { } a ? $"{a}А" : "—";
        return new Dictionary<string, string>
        {
            ["1"] = inA,
            ["7"] = inA,
            ["6"] = $"хар. «{Elrotia.Domain.Models.TripCurves.Letter(p.IncomingBreakerCurve)}»",
            ["2"] = IncomingBreakerName(p, 1),
            ["3"] = IncomingBreakerName(p, 3),
            ["4"] = "", ["5"] = "",
            ["9"] = "", ["10"] = "", ["11"] = "",
            ["12"] = IncomingCable(p, project),
        };
    }

    /// <summary>
    /// Appends the pole count to the analog name, e.g. "… 3P". The result is empty when the current
    /// or the analog is missing.
    /// </summary>
    private static string IncomingBreakerName(Panel b, int poles)
        => b.IncomingBreakerCurrentA is { } a && BreakerCatalog.Analog(
                   (double)a, poles, b.IncomingBreakerCurve,
                   b.Equipment.IncomingSeries) is { } s ? $"{s.Name} {poles}P"
               : "";

    /// <summary>Текст вводного кабеля для атрибута блока ввода.</summary>
    public static string IncomingCable(Panel p, Project? project)
    {
        string line = IncomingCableLine(p, project);
        // "ВВГ " is inserted after the last ", ", so "A, B" becomes "A, ВВГ B". A "Щ:" reference
        // gets the prefix at the front instead, and text without a separator, including an empty
        // string, is returned unchanged.
        int mark = line.LastIndexOf(", ", StringComparison.Ordinal);
        if (line.StartsWith("Щ:", StringComparison.Ordinal))
            return "ВВГ " + line;
        return mark >= 0 ? line[..(mark + 2)] + "ВВГ " + line[(mark + 2)..] : line;
    }

    /// <summary>Марка и длина вводного кабеля: от родительского щита, иначе по последнему участку
    /// ввода питания проекта. Пустая строка, если данных нет.</summary>
    public static string IncomingCableLine(Panel p, Project? project)
    {
        if (project is null)
            return "";
        // The panel tree is rebuilt from every project panel on each call.
        var tree = PanelTree.Build(project.Panels);
        var parent = tree.Parent(p);
        if (parent is { })
        {
            var pg = parent.Value.Group;
            // With no cross-section, only a "Щ:" reference to the parent panel and group is
            // returned, and IncomingCable recognises that prefix.
            if (pg.CableSectionMm2 is not { } psec)
                return $"Щ:{parent.Value.Owner.Name}, гр.{pg.GroupNumber}";
            // Uses 5 cores for three or more poles and 3 otherwise; the section is printed in
            // ru-RU, so 2.5 becomes "3x2,5".
            string pmark = $"{pg.CableType} {(pg.BreakerPoles >= 3 ? 5 : 3)}x{psec.ToString(Ru)}";
            // Parallel cables are wrapped, e.g. two cables give "2×(…)".
            if (pg.CableParallel > 1)
                pmark = $"{pg.CableParallel}×({pmark})";
            string plen = pg.CableLengthM is { } L && L > 0 ? $" — {Num(L, 1)} м" : "";
            return $"{pmark}{plen}, {parent.Value.Owner.Name}, гр.{pg.GroupNumber}";
        }
        var supplies = project.Supply?.Inputs ?? [];
        // The input whose PanelId matches is preferred. Otherwise the first input is used only
        // when no input has a distribution or line run and the tree has exactly one root.
        bool someBranched = supplies.Any(b => b.Runs.Any(r => r.Kind is RunKind.Distribution or RunKind.Line));
        var s = supplies.FirstOrDefault(b => b.PanelId == p.Id) is { } bb ? bb
              : (someBranched || tree.Roots.Count != 1 ? null : supplies.FirstOrDefault());
        if (s is null || s.Runs.Count == 0)
            return "";
        // Only the last run of the chosen input is described.
        var run = s.Runs[^1];
        // A distribution run without a positive cross-section gives no text.
        if (run.Kind == RunKind.Distribution && (run.SectionMm2 is not { } usec || usec <= 0))
            return "";
        // Line runs use the trimmed mark, or "линия" when it is blank; other runs join the mark
        // and the core text.
        string mark = run.Kind == RunKind.Line
            ? (run.Mark.Trim().Length > 0 ? run.Mark.Trim() : "линия")
            : $"{run.Mark} {run.CoresText}".Trim();
        if (run.Parallel > 1)
            mark = $"{run.Parallel}×({mark})";
        string len = run.LengthM is { } Lu && Lu > 0 ? $" — {Num(Lu, 1)} м" : "";
        return $"{mark}{len}, {RouteLabel(s, s.Runs.Count - 1)}";
    }

    internal static string RouteLabel(SupplyInput b, int i)
    {
        var run = b.Runs[i];
        if (!string.IsNullOrWhiteSpace(run.Route))
            return run.Route.Split('→')[0].Trim();
        if (i == 0)
        {
            if (b.Point is not { } point)
                return "источник";
            return point.Name.Trim().Length > 0 ? point.Name.Trim() : "источник";
        }
        // The label is "ВРУ" when the previous run is in ResNetwork and this run is not, and "щит"
        // otherwise.
        return b.Runs[i - 1].ResNetwork && !run.ResNetwork ? "ВРУ" : "щит";
    }

    // ------------------------- Формирование содержимого -------------------------

    public static string PhaseText(PhaseLeg p) => p switch
    {
        PhaseLeg.A => "L1", PhaseLeg.B => "L2", PhaseLeg.C => "L3", PhaseLeg.ThreePhase => "3Ф", _ => "",
    };
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// Fixed-point number with dec decimals in ru-RU, e.g. Num(12.345, 1) gives "12,3".
    /// </summary>
    public static string Num(double v, int dec) => v.ToString("F" + dec.ToString(CultureInfo.InvariantCulture), Ru);

    public static readonly string[] SchemeBlocks =
        [BlockBus, BlockIncoming, BlockApparatus, BlockTermBox, BlockLoad];

    /// <summary>
    /// Values returned by Role.
    /// </summary>
    public enum RcdRole
    {
        None = 0,
        First = 1,
        Next = 2,
    }
}
