/*
 * Assembles a printable short-circuit and protection document for a project. Options derived from
 * the design settings feed the short-circuit network, and the panel tree drives the walk. The
 * result has source-data lines, methodology lines, the node table from ScReport, optional
 * step-by-step calculation points and notes. Detailed points come from a depth-first walk over the
 * panel tree. Each panel bus, and each group end that feeds no other panel, becomes a point that
 * Mk turns into formula lines for impedance, three-phase, surge and single-phase currents. Every
 * number goes through Fmt with the ru-RU culture.
 */
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;

namespace Elrotia.Domain.Calc.ShortCircuit;

/// <summary>
/// Построитель «табличного» отчёта о расчёте ТКЗ и релейной защиты — структурированный документ для печати
/// в форме инженерной пояснительной записки: исходные данные, методика, узловая таблица, расчётные точки и
/// замечания.
/// </summary>
public static class ScCalcReport
{
    /// <summary>
    /// Fixed culture so decimals print with a comma whatever the machine's culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Infinite values become a fixed text fragment instead of a number. The default format keeps
    /// up to two decimals, so 3.14159 prints as "3,14".
    /// </summary>
    private static string Fmt(double d, string e = "0.##")
    {
        return double.IsInfinity(d) ? zenmevel.avg.adc() : d.ToString(e, Ru);
    }

    /// <summary>
    /// An empty string is returned before d[0] is read. Otherwise only the first character is
    /// upper-cased, using ru-RU casing rules.
    /// </summary>
    private static string Cap(string d)
    {
        return d.Length == 0 ? d : char.ToUpper(d[0], Ru) + d[1..];
    }

    /// <summary>Построить документ расчёта; при <paramref name="detailed"/> — для шин щитов и концов групп
    /// приводятся элементы цепи с пошаговым расчётом ТКЗ и проверкой защит; <paramref name="onlyPanelId"/> —
    /// подробности только под указанным щитом.</summary>
    public static ScCalcDocument Build(string projectName, IReadOnlyList<Panel> panels, SupplyData? supply, DesignSettings d, bool detailed, int? onlyPanelId = null)
    {
        // The same options object drives the network calculation and is printed in the
        // methodology. u is the single voltage used for every current in the document.
        var opts = ScOptions.From(d);
        var sc = ScNetwork.Build(panels, supply, opts);
        var tree = PanelTree.Build(panels);
        var u = d.Ik3VoltageV;

        // — Исходные данные —
        var src = new List<string>();
        // With no supply data, the source section is one fixed line, and no earthing line is
        // added.
        if (supply is null)
            src.Add(zenmevel.avg.adD());
        else
        {
            // Each element of the source point becomes one line: its capitalised name followed by
            // its data.
            var srcEls = sc.Source?.Elements;
            if (srcEls is not null && srcEls.Count > 0)
                src.AddRange(srcEls.Select(e => Cap(e.Name) + zenmevel.avg.Kb() + e.Data + zenmevel.avg.ad()));
            // Inputs with neither runs nor a known fault point are skipped entirely.
            foreach (var ai in supply.Inputs.Where(t => t.Runs.Count > 0 || t.Point is not null))
            {
                var pid = ai.PanelId;
                // The name falls back to a fixed text when the input has no panel id or no panel
                // carries that id.
                var pName = (pid.HasValue ? panels.FirstOrDefault(x => x.Id == pid.Value)?.Name : null) ?? zenmevel.avg.aam();
                // Each optional measured value is appended only when present. A blank point name
                // is replaced by a fixed text.
                if (ai.Point is { } p)
                    src.Add(zenmevel.avg.add() + pName + zenmevel.avg.adE() + (p.Name.Trim().Length > 0 ? p.Name.Trim() : zenmevel.avg.ade())
                        + zenmevel.avg.adF() + (p.Ik3Ka is { } i3 ? zenmevel.avg.adf() + Fmt(i3, zenmevel.avg.gW()) + zenmevel.avg.adG() : zenmevel.avg.A())
                        + (p.Ik1Ka is { } i1 ? zenmevel.avg.adg() + Fmt(i1, zenmevel.avg.gW()) + zenmevel.avg.adG() : zenmevel.avg.A())
                        + (p.LoopOhm is { } lo ? zenmevel.avg.adH() + Fmt(lo, zenmevel.avg.gW()) + zenmevel.avg.adh() : zenmevel.avg.A())
                        + (p.Note ?? zenmevel.avg.adI()) + zenmevel.avg.ad());
                for (var ri = 0; ri < ai.Runs.Count; ri++)
                {
                    var r = ai.Runs[ri];
                    // Runs are numbered from 1 when there are several runs or a known point; a
                    // single run alone gets a shorter prefix. Reserve-network runs get an extra
                    // marker.
                    var rPrefix = (ai.Runs.Count != 1 || ai.Point is not null ? zenmevel.avg.add() + pName + zenmevel.avg.adi() + (ri + 1) + (r.ResNetwork ? zenmevel.avg.adJ() : zenmevel.avg.A()) : zenmevel.avg.adj() + pName);
                    // A non-null pick means an overhead line: its conductor text is printed, or
                    // the pick's problem text when no conductor was matched. A null pick falls
                    // back to a cable or wire description.
                    var pick = Reference.OverheadLines.Pick(r);
                    // Missing section and length print as 0. A wire with no X0 prints 0.08,
                    // matching its fallback in this text.
                    src.Add(pick is null
                        ? (r.Kind != RunKind.Wire
                            ? rPrefix + zenmevel.avg.Kb() + r.Mark + zenmevel.avg.M() + r.Layout + zenmevel.avg.adK() + Fmt(r.SectionMm2 ?? 0, "0.##") + (r.PeSectionMm2 is { } pe ? zenmevel.avg.adk() + Fmt(pe, "0.##") : zenmevel.avg.A()) + zenmevel.avg.adL() + r.Parallel + zenmevel.avg.adl() + Fmt(r.LengthM ?? 0, "0.##") + zenmevel.avg.adM()
                            : rPrefix + zenmevel.avg.Kb() + (r.Mark.Trim().Length > 0 ? r.Mark.Trim() : zenmevel.avg.aav()) + zenmevel.avg.adm() + Fmt(r.R0OhmKm ?? 0, zenmevel.avg.gW()) + zenmevel.avg.adN() + Fmt(r.X0OhmKm ?? 0.08, zenmevel.avg.gW()) + zenmevel.avg.adn() + Fmt(r.LengthM ?? 0, "0.##") + zenmevel.avg.adM())
                        : rPrefix + zenmevel.avg.Kb() + pick.Conductor switch
                        {
                            { } cp => Reference.OverheadLines.Text(cp) + zenmevel.avg.ado() + r.Parallel + zenmevel.avg.adl() + Fmt(r.LengthM ?? 0, "0.##") + zenmevel.avg.adP() + zenmevel.avg.adp() + (pick.NeutralNote is { } nn ? zenmevel.avg.gz() + nn : zenmevel.avg.A()) + zenmevel.avg.ad(),
                            _ => pick.Problem + zenmevel.avg.adO(),
                        });
                }
            }
            // Underscores in the earthing value's name are printed as hyphens.
            src.Add(zenmevel.avg.adQ() + supply.Earthing.ToString().Replace('_', '-') + zenmevel.avg.ad());
        }

        // — Методика —
        var meth = new List<string>
        {
            zenmevel.avg.adq(),
            zenmevel.avg.adR() + Fmt(u, zenmevel.avg.o()) + zenmevel.avg.adr(),
            zenmevel.avg.adt() + (d.Kud switch
            {
                KudMethod.Sn040401 => zenmevel.avg.adS(),
                KudMethod.Iec60909 => zenmevel.avg.ads(),
                _ => zenmevel.avg.adT(),
            }),
            zenmevel.avg.adU() + opts.Text + zenmevel.avg.ad(),
            zenmevel.avg.adu(),
            zenmevel.avg.adV(),
        };

        // — Точки (узлы) расчёта и, при детализации, — пошаговое прослеживание по цепочкам —
        var points = new List<ScCalcPoint>();
        // Without detailed mode the points list stays empty; only the table and notes are filled.
        if (detailed)
        {
            ScPoint? src0 = sc.Source;
            // The source point is listed only for the whole project, not when the output is
            // restricted to one panel.
            if (src0 is not null && onlyPanelId is null) points.Add(Mk(src0, zenmevel.avg.A(), 0, u, d, zenmevel.avg.A(), true));
            // Guards the recursion, so a panel reachable by several feeds, or through a loop, is
            // emitted once.
            var seen = new HashSet<Panel>();
            // Buses are placed at the current depth and group ends one level deeper. Groups are
            // visited in GroupNumber order.
            void W(Panel pa, int depth)
            {
                if (!seen.Add(pa)) return;
                var bus = sc.Bus(pa);
                // The restriction only hides output. Recursion continues, so panels fed from a
                // hidden panel are still walked.
                var show = onlyPanelId is null || onlyPanelId.Value == pa.Id;
                if (show && bus is not null)
                    points.Add(Mk(bus with { Name = zenmevel.avg.afI() + pa.Name }, pa.Name, depth, u, d, zenmevel.avg.A(), true));
                foreach (var g in pa.Groups.OrderBy(gg => gg.GroupNumber))
                {
                    // A group feeding other panels recurses into them. Only a group feeding none,
                    // with receivers and a computable end point, becomes an end point.
                    var fed = tree.FedBy(g);
                    if (fed.Count > 0) { foreach (var s in fed) W(s, depth + 1); }
                    else if (show && g.Receivers.Count > 0 && bus is not null && ScNetwork.EndOf(bus, g, pa.Name) is { } es)
                    {
                        // A null check result selects a fixed explanatory text. nom is the nominal
                        // value shown in the point name.
                        var chk = ShortCircuitCalculator.CheckGroup(g, out var nom, bus, pa.Name);
                        // Compares the available current IkA with RequiredA. An extra fragment is
                        // appended when the requirement is not ByGost.
                        var why = chk is not null
                            ? zenmevel.avg.aEh() + Fmt(chk.IkA, zenmevel.avg.o()) + zenmevel.avg.agw() + (chk.Ok ? zenmevel.avg.aCj() : zenmevel.avg.aCJ()) + zenmevel.avg.aQs() + Fmt(chk.RequiredA, zenmevel.avg.o()) + zenmevel.avg.aQT() + (chk.Ok ? zenmevel.avg.aQU() : zenmevel.avg.aQt()) + (chk.ByGost ? zenmevel.avg.A() : zenmevel.avg.alT())
                            : zenmevel.avg.aQu();
                        points.Add(Mk(es with { Name = zenmevel.avg.afl() + g.GroupNumber + zenmevel.avg.M() + pa.Name + zenmevel.avg.MA() + Fmt(nom, "0.##") + zenmevel.avg.Zp() }, pa.Name, depth + 1, u, d, why, false));
                    }
                }
            }
            // Roots are walked first; panels not reached from any root are then walked as extra
            // roots at depth 1.
            foreach (var pa in tree.Roots) W(pa, 1);
            foreach (var pa in panels.Where(pp => !seen.Contains(pp))) W(pa, 1);
        }

        // — Узловая таблица и замечания —
        var table = ScReport.Build(panels, supply, d);
        // Bus rows lacking a three-phase value are collected by name; the first five characters of
        // Point are dropped to keep the name.
        var rows = table.Where(r => r.Point.StartsWith(zenmevel.avg.afI()) && !r.Ik3Max.HasValue).Select(r => r.Point[5..]).ToList();
        // Only non-bus rows go into the printed table.
        var nice = table.Where(r => !r.Point.StartsWith(zenmevel.avg.afI())).ToList();

        // Notes containing a given fragment are dropped. The rest are prefixed by whether their
        // value was missing or assumed.
        var notes = sc.Notes.Where(n => !n.Text.Contains(zenmevel.avg.aQQ())).Select(n => (n.Origin == Elrotia.Domain.Calculators.ValueOrigin.Missing ? zenmevel.avg.aQR() : zenmevel.avg.aQq()) + n.Text).ToList();
        // A summary of buses without a computed current is placed first, with their names joined.
        if (rows.Count > 0) notes.Insert(0, zenmevel.avg.adv() + rows.Count + zenmevel.avg.vL() + string.Join(zenmevel.avg.aB(), rows) + zenmevel.avg.adW() + zenmevel.avg.adw());

        return new ScCalcDocument(zenmevel.avg.adX() + projectName, src, meth, nice, points, notes);
    }

    /// <summary>
    /// src switches the final note from the protection check text to the breaking-current
    /// assessment.
    /// </summary>
    private static ScCalcPoint Mk(ScPoint p, string name, int depth, double u, DesignSettings d, string why, bool src)
    {
        var path = new List<string>();
        var z = p.Z1Max;
        // Prints the maximum-mode positive-sequence R, X and modulus.
        path.Add(zenmevel.avg.adx() + Fmt(z.R, zenmevel.avg.gW()) + zenmevel.avg.aDo() + Fmt(z.X, zenmevel.avg.gW()) + zenmevel.avg.adY() + Fmt(z.R, zenmevel.avg.gW()) + zenmevel.avg.ady() + Fmt(z.X, zenmevel.avg.gW()) + zenmevel.avg.adZ() + Fmt(z.Abs, zenmevel.avg.gW()) + zenmevel.avg.aDP());
        var i3 = p.Ik3Max(u);
        path.Add(zenmevel.avg.adz() + Fmt(u, zenmevel.avg.o()) + zenmevel.avg.aEA() + Fmt(z.Abs, zenmevel.avg.gW()) + zenmevel.avg.Zu() + Fmt(i3, zenmevel.avg.BM()) + zenmevel.avg.aEa());
        // The factor itself is computed by the point. The switch only chooses how its derivation
        // is explained.
        var kud = p.Kud(d.Kud);
        switch (d.Kud)
        {
            case KudMethod.Sn040401:
                path.Add(zenmevel.avg.aEB() + Fmt(kud, zenmevel.avg.El()) + zenmevel.avg.MA() + (p.AtTransformerBus ? zenmevel.avg.aEC() : zenmevel.avg.aEb()) + zenmevel.avg.aEc());
                break;
            case KudMethod.Iec60909:
                path.Add(zenmevel.avg.aED() + Fmt(z.R, zenmevel.avg.gW()) + zenmevel.avg.jP() + Fmt(z.X, zenmevel.avg.gW()) + zenmevel.avg.Zu() + Fmt(kud, zenmevel.avg.gW()));
                break;
            default:
            {
                // The angle is shown only when R and X are both positive. For R = X, phi = 45°, so
                // kuar = 0.01·(π/2+π/4)/π = 0.0075.
                if (z.R > 0 && z.X > 0)
                {
                    var phi = Math.Atan2(z.X, z.R);
                    var kuar = 0.01 * (Math.PI / 2 + phi) / Math.PI;
                    path.Add(zenmevel.avg.aEd() + Fmt(z.X, zenmevel.avg.gW()) + zenmevel.avg.jP() + Fmt(z.R, zenmevel.avg.gW()) + zenmevel.avg.Zu() + Fmt(phi * 180 / Math.PI, "0.##") + zenmevel.avg.aEE() + Fmt(p.Ta, zenmevel.avg.pn()) + zenmevel.avg.aEe() + zenmevel.avg.aEF() + Fmt(kuar, zenmevel.avg.pn()) + zenmevel.avg.aEf() + Fmt(kud, zenmevel.avg.gW()));
                }
                else path.Add(zenmevel.avg.aEB() + Fmt(kud, zenmevel.avg.gW()));
                break;
            }
        }
        // Summary line with the surge factor, three-phase current and surge current from Iud.
        path.Add(zenmevel.avg.aEG() + Fmt(kud, zenmevel.avg.gW()) + zenmevel.avg.TF() + Fmt(i3, zenmevel.avg.BM()) + zenmevel.avg.abv() + Fmt(p.Iud(d.Kud, u), zenmevel.avg.BM()) + zenmevel.avg.aEa());
        // Loop-arithmetic mode prints maximum and minimum single-phase currents from the
        // arithmetic loop values. It applies only when a zero-sequence impedance exists.
        if (p.Opts.Method == Ik1Method.LoopArithmetic && p.Z0Max is not null)
        {
            path.Add(zenmevel.avg.aEg() + Fmt(230.94010767585033, "0.##") + " / (" + Fmt(p.LoopArithMax, zenmevel.avg.gW()) + zenmevel.avg.abv() + Fmt(p.Ik1Max ?? 0, zenmevel.avg.BM()) + zenmevel.avg.aEH());
            path.Add(zenmevel.avg.aEh() + Fmt(230.94010767585033, "0.##") + " / (" + Fmt(p.LoopArithMin, zenmevel.avg.gW()) + zenmevel.avg.abv() + Fmt(p.Ik1Min ?? 0, zenmevel.avg.BM()) + zenmevel.avg.aEI());
        }
        else if (p.Z0Max is { } z0)
        {
            // Single-phase loop impedance 2·Z1 + Z0. For Z1 = 0.1+j0.05 and Z0 = 0.3+j0.1 this is
            // 0.5+j0.2.
            var z0p = 2 * z + z0;
            path.Add(zenmevel.avg.aEi() + Fmt(z0.R, zenmevel.avg.gW()) + zenmevel.avg.aDo() + Fmt(z0.X, zenmevel.avg.gW()) + zenmevel.avg.aDP());
            path.Add(zenmevel.avg.aEJ() + Fmt(z0p.R, zenmevel.avg.gW()) + zenmevel.avg.ady() + Fmt(z0p.X, zenmevel.avg.gW()) + zenmevel.avg.aEj() + Fmt(z0p.Abs, zenmevel.avg.gW()) + zenmevel.avg.abv() + Fmt(p.Ik1Max ?? 0, zenmevel.avg.BM()) + zenmevel.avg.aEa());
            if (p.Z0Min is { } z0mn)
            {
                // The minimum mode uses Z1Min, not the maximum Z1. The explanation states heating,
                // or the temperature and resistance factor, and whether contacts are included.
                var z0pmin = 2 * p.Z1Min + z0mn;
                path.Add(zenmevel.avg.aEK() + Fmt(p.Z1Min.R, zenmevel.avg.gW()) + zenmevel.avg.aDo() + Fmt(p.Z1Min.X, zenmevel.avg.gW()) + zenmevel.avg.aEk() + Fmt(z0mn.R, zenmevel.avg.gW()) + zenmevel.avg.aDo() + Fmt(z0mn.X, zenmevel.avg.gW()) + zenmevel.avg.aDP()
                    + (p.Opts.Heating
                        ? zenmevel.avg.aEM()
                        : zenmevel.avg.aEL() + Fmt(p.Opts.TempC, zenmevel.avg.o()) + zenmevel.avg.aEl() + Fmt(p.Opts.MinRFactor, zenmevel.avg.hG()) + zenmevel.avg.BH())
                    + (p.Opts.Contacts ? zenmevel.avg.aEm() : zenmevel.avg.A()));
                path.Add(zenmevel.avg.aEN() + Fmt(z0pmin.R, zenmevel.avg.gW()) + zenmevel.avg.ady() + Fmt(z0pmin.X, zenmevel.avg.gW()) + zenmevel.avg.aEj() + Fmt(z0pmin.Abs, zenmevel.avg.gW()) + zenmevel.avg.abv() + Fmt(p.Ik1Min ?? 0, zenmevel.avg.BM()) + zenmevel.avg.aEa());
            }
        }
        else path.Add(zenmevel.avg.aEn());

        var note = why;
        // Source points replace the check text with the breaking current and, when Gost28249
        // returns one, the required rating.
        if (src)
        {
            var brk = p.IkBreaking(u);
            note = zenmevel.avg.aEO() + Fmt(brk, zenmevel.avg.BM()) + zenmevel.avg.aEa() + (Gost28249.RequiredIcnKa(brk) is { } req ? zenmevel.avg.aEP() + Fmt(req, "0.##") + zenmevel.avg.aEa() : zenmevel.avg.aEo());
        }

        // Elements are copied into report elements. Notes are prefixed by origin, then
        // de-duplicated, so identical texts with the same origin appear once.
        return new ScCalcPoint(p.Name, name, depth, p.Elements.Select(q => new ScCalcElement(q.Name, q.Data, q.Basis, q.Z1, q.Z0, q.Z1Min, q.Z0Min)).ToList(), p.Z1Max, p.Z0Max, p.Z1Min, p.Z0Min, path, p.Notes.Select(n => (n.Origin == Elrotia.Domain.Calculators.ValueOrigin.Missing ? zenmevel.avg.aQS() : zenmevel.avg.aQr()) + n.Text).Distinct().ToList(), note);
    }
}
