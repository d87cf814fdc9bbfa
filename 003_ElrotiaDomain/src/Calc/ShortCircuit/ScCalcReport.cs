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
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    private static string Fmt(double d, string e = "0.##")
    {
        return double.IsInfinity(d) ? Rd.Avg.adc : d.ToString(e, Ru);
    }

    private static string Cap(string d)
    {
        return d.Length == 0 ? d : char.ToUpper(d[0], Ru) + d[1..];
    }

    /// <summary>Построить документ расчёта; при <paramref name="detailed"/> — для шин щитов и концов групп
    /// приводятся элементы цепи с пошаговым расчётом ТКЗ и проверкой защит; <paramref name="onlyPanelId"/> —
    /// подробности только под указанным щитом.</summary>
    public static ScCalcDocument Build(string projectName, IReadOnlyList<Panel> panels, SupplyData? supply, DesignSettings d, bool detailed, int? onlyPanelId = null)
    {
        var opts = ScOptions.From(d);
        var sc = ScNetwork.Build(panels, supply, opts);
        var tree = PanelTree.Build(panels);
        var u = d.Ik3VoltageV;

        // — Исходные данные —
        var src = new List<string>();
        if (supply is null)
            src.Add(Rd.Avg.adD);
        else
        {
            var srcEls = sc.Source?.Elements;
            if (srcEls is not null && srcEls.Count > 0)
                src.AddRange(srcEls.Select(e => Cap(e.Name) + Rd.Avg.Kb + e.Data + Rd.Avg.ad));
            foreach (var ai in supply.Inputs.Where(t => t.Runs.Count > 0 || t.Point is not null))
            {
                var pid = ai.PanelId;
                var pName = (pid.HasValue ? panels.FirstOrDefault(x => x.Id == pid.Value)?.Name : null) ?? Rd.Avg.aam;
                if (ai.Point is { } p)
                    src.Add(Rd.Avg.add + pName + Rd.Avg.adE + (p.Name.Trim().Length > 0 ? p.Name.Trim() : Rd.Avg.ade)
                        + Rd.Avg.adF + (p.Ik3Ka is { } i3 ? Rd.Avg.adf + Fmt(i3, Rd.Avg.gW) + Rd.Avg.adG : Rd.Avg.A)
                        + (p.Ik1Ka is { } i1 ? Rd.Avg.adg + Fmt(i1, Rd.Avg.gW) + Rd.Avg.adG : Rd.Avg.A)
                        + (p.LoopOhm is { } lo ? Rd.Avg.adH + Fmt(lo, Rd.Avg.gW) + Rd.Avg.adh : Rd.Avg.A)
                        + (p.Note ?? Rd.Avg.adI) + Rd.Avg.ad);
                for (var ri = 0; ri < ai.Runs.Count; ri++)
                {
                    var r = ai.Runs[ri];
                    var rPrefix = (ai.Runs.Count != 1 || ai.Point is not null ? Rd.Avg.add + pName + Rd.Avg.adi + (ri + 1) + (r.ResNetwork ? Rd.Avg.adJ : Rd.Avg.A) : Rd.Avg.adj + pName);
                    var pick = Reference.OverheadLines.Pick(r);
                    src.Add(pick is null
                        ? (r.Kind != RunKind.Wire
                            ? rPrefix + Rd.Avg.Kb + r.Mark + Rd.Avg.M + r.Layout + Rd.Avg.adK + Fmt(r.SectionMm2 ?? 0, "0.##") + (r.PeSectionMm2 is { } pe ? Rd.Avg.adk + Fmt(pe, "0.##") : Rd.Avg.A) + Rd.Avg.adL + r.Parallel + Rd.Avg.adl + Fmt(r.LengthM ?? 0, "0.##") + Rd.Avg.adM
                            : rPrefix + Rd.Avg.Kb + (r.Mark.Trim().Length > 0 ? r.Mark.Trim() : Rd.Avg.aav) + Rd.Avg.adm + Fmt(r.R0OhmKm ?? 0, Rd.Avg.gW) + Rd.Avg.adN + Fmt(r.X0OhmKm ?? 0.08, Rd.Avg.gW) + Rd.Avg.adn + Fmt(r.LengthM ?? 0, "0.##") + Rd.Avg.adM)
                        : rPrefix + Rd.Avg.Kb + pick.Conductor switch
                        {
                            { } cp => Reference.OverheadLines.Text(cp) + Rd.Avg.ado + r.Parallel + Rd.Avg.adl + Fmt(r.LengthM ?? 0, "0.##") + Rd.Avg.adP + Rd.Avg.adp + (pick.NeutralNote is { } nn ? Rd.Avg.gz + nn : Rd.Avg.A) + Rd.Avg.ad,
                            _ => pick.Problem + Rd.Avg.adO,
                        });
                }
            }
            src.Add(Rd.Avg.adQ + supply.Earthing.ToString().Replace('_', '-') + Rd.Avg.ad);
        }

        // — Методика —
        var meth = new List<string>
        {
            Rd.Avg.adq,
            Rd.Avg.adR + Fmt(u, Rd.Avg.o) + Rd.Avg.adr,
            Rd.Avg.adt + (d.Kud switch
            {
                KudMethod.Sn040401 => Rd.Avg.adS,
                KudMethod.Iec60909 => Rd.Avg.ads,
                _ => Rd.Avg.adT,
            }),
            Rd.Avg.adU + opts.Text + Rd.Avg.ad,
            Rd.Avg.adu,
            Rd.Avg.adV,
        };

        // — Точки (узлы) расчёта и, при детализации, — пошаговое прослеживание по цепочкам —
        var points = new List<ScCalcPoint>();
        if (detailed)
        {
            ScPoint? src0 = sc.Source;
            if (src0 is not null && onlyPanelId is null) points.Add(Mk(src0, Rd.Avg.A, 0, u, d, Rd.Avg.A, true));
            var seen = new HashSet<Panel>();
            void W(Panel pa, int depth)
            {
                if (!seen.Add(pa)) return;
                var bus = sc.Bus(pa);
                var show = onlyPanelId is null || onlyPanelId.Value == pa.Id;
                if (show && bus is not null)
                    points.Add(Mk(bus with { Name = Rd.Avg.afI + pa.Name }, pa.Name, depth, u, d, Rd.Avg.A, true));
                foreach (var g in pa.Groups.OrderBy(gg => gg.GroupNumber))
                {
                    var fed = tree.FedBy(g);
                    if (fed.Count > 0) { foreach (var s in fed) W(s, depth + 1); }
                    else if (show && g.Receivers.Count > 0 && bus is not null && ScNetwork.EndOf(bus, g, pa.Name) is { } es)
                    {
                        var chk = ShortCircuitCalculator.CheckGroup(g, out var nom, bus, pa.Name);
                        var why = chk is not null
                            ? Rd.Avg.aEh + Fmt(chk.IkA, Rd.Avg.o) + Rd.Avg.agw + (chk.Ok ? Rd.Avg.aCj : Rd.Avg.aCJ) + Rd.Avg.aQs + Fmt(chk.RequiredA, Rd.Avg.o) + Rd.Avg.aQT + (chk.Ok ? Rd.Avg.aQU : Rd.Avg.aQt) + (chk.ByGost ? Rd.Avg.A : Rd.Avg.alT)
                            : Rd.Avg.aQu;
                        points.Add(Mk(es with { Name = Rd.Avg.afl + g.GroupNumber + Rd.Avg.M + pa.Name + Rd.Avg.MA + Fmt(nom, "0.##") + Rd.Avg.Zp }, pa.Name, depth + 1, u, d, why, false));
                    }
                }
            }
            foreach (var pa in tree.Roots) W(pa, 1);
            foreach (var pa in panels.Where(pp => !seen.Contains(pp))) W(pa, 1);
        }

        // — Узловая таблица и замечания —
        var table = ScReport.Build(panels, supply, d);
        var rows = table.Where(r => r.Point.StartsWith(Rd.Avg.afI) && !r.Ik3Max.HasValue).Select(r => r.Point[5..]).ToList();
        var nice = table.Where(r => !r.Point.StartsWith(Rd.Avg.afI)).ToList();

        var notes = sc.Notes.Where(n => !n.Text.Contains(Rd.Avg.aQQ)).Select(n => (n.Origin == Elrotia.Domain.Calculators.ValueOrigin.Missing ? Rd.Avg.aQR : Rd.Avg.aQq) + n.Text).ToList();
        if (rows.Count > 0) notes.Insert(0, Rd.Avg.adv + rows.Count + Rd.Avg.vL + string.Join(Rd.Avg.aB, rows) + Rd.Avg.adW + Rd.Avg.adw);

        return new ScCalcDocument(Rd.Avg.adX + projectName, src, meth, nice, points, notes);
    }

    private static ScCalcPoint Mk(ScPoint p, string name, int depth, double u, DesignSettings d, string why, bool src)
    {
        var path = new List<string>();
        var z = p.Z1Max;
        path.Add(Rd.Avg.adx + Fmt(z.R, Rd.Avg.gW) + Rd.Avg.aDo + Fmt(z.X, Rd.Avg.gW) + Rd.Avg.adY + Fmt(z.R, Rd.Avg.gW) + Rd.Avg.ady + Fmt(z.X, Rd.Avg.gW) + Rd.Avg.adZ + Fmt(z.Abs, Rd.Avg.gW) + Rd.Avg.aDP);
        var i3 = p.Ik3Max(u);
        path.Add(Rd.Avg.adz + Fmt(u, Rd.Avg.o) + Rd.Avg.aEA + Fmt(z.Abs, Rd.Avg.gW) + Rd.Avg.Zu + Fmt(i3, Rd.Avg.BM) + Rd.Avg.aEa);
        var kud = p.Kud(d.Kud);
        switch (d.Kud)
        {
            case KudMethod.Sn040401:
                path.Add(Rd.Avg.aEB + Fmt(kud, Rd.Avg.El) + Rd.Avg.MA + (p.AtTransformerBus ? Rd.Avg.aEC : Rd.Avg.aEb) + Rd.Avg.aEc);
                break;
            case KudMethod.Iec60909:
                path.Add(Rd.Avg.aED + Fmt(z.R, Rd.Avg.gW) + Rd.Avg.jP + Fmt(z.X, Rd.Avg.gW) + Rd.Avg.Zu + Fmt(kud, Rd.Avg.gW));
                break;
            default:
            {
                if (z.R > 0 && z.X > 0)
                {
                    var phi = Math.Atan2(z.X, z.R);
                    var kuar = 0.01 * (Math.PI / 2 + phi) / Math.PI;
                    path.Add(Rd.Avg.aEd + Fmt(z.X, Rd.Avg.gW) + Rd.Avg.jP + Fmt(z.R, Rd.Avg.gW) + Rd.Avg.Zu + Fmt(phi * 180 / Math.PI, "0.##") + Rd.Avg.aEE + Fmt(p.Ta, Rd.Avg.pn) + Rd.Avg.aEe + Rd.Avg.aEF + Fmt(kuar, Rd.Avg.pn) + Rd.Avg.aEf + Fmt(kud, Rd.Avg.gW));
                }
                else path.Add(Rd.Avg.aEB + Fmt(kud, Rd.Avg.gW));
                break;
            }
        }
        path.Add(Rd.Avg.aEG + Fmt(kud, Rd.Avg.gW) + Rd.Avg.TF + Fmt(i3, Rd.Avg.BM) + Rd.Avg.abv + Fmt(p.Iud(d.Kud, u), Rd.Avg.BM) + Rd.Avg.aEa);
        if (p.Opts.Method == Ik1Method.LoopArithmetic && p.Z0Max is not null)
        {
            path.Add(Rd.Avg.aEg + Fmt(230.94010767585033, "0.##") + " / (" + Fmt(p.LoopArithMax, Rd.Avg.gW) + Rd.Avg.abv + Fmt(p.Ik1Max ?? 0, Rd.Avg.BM) + Rd.Avg.aEH);
            path.Add(Rd.Avg.aEh + Fmt(230.94010767585033, "0.##") + " / (" + Fmt(p.LoopArithMin, Rd.Avg.gW) + Rd.Avg.abv + Fmt(p.Ik1Min ?? 0, Rd.Avg.BM) + Rd.Avg.aEI);
        }
        else if (p.Z0Max is { } z0)
        {
            var z0p = 2 * z + z0;
            path.Add(Rd.Avg.aEi + Fmt(z0.R, Rd.Avg.gW) + Rd.Avg.aDo + Fmt(z0.X, Rd.Avg.gW) + Rd.Avg.aDP);
            path.Add(Rd.Avg.aEJ + Fmt(z0p.R, Rd.Avg.gW) + Rd.Avg.ady + Fmt(z0p.X, Rd.Avg.gW) + Rd.Avg.aEj + Fmt(z0p.Abs, Rd.Avg.gW) + Rd.Avg.abv + Fmt(p.Ik1Max ?? 0, Rd.Avg.BM) + Rd.Avg.aEa);
            if (p.Z0Min is { } z0mn)
            {
                var z0pmin = 2 * p.Z1Min + z0mn;
                path.Add(Rd.Avg.aEK + Fmt(p.Z1Min.R, Rd.Avg.gW) + Rd.Avg.aDo + Fmt(p.Z1Min.X, Rd.Avg.gW) + Rd.Avg.aEk + Fmt(z0mn.R, Rd.Avg.gW) + Rd.Avg.aDo + Fmt(z0mn.X, Rd.Avg.gW) + Rd.Avg.aDP
                    + (p.Opts.Heating
                        ? Rd.Avg.aEM
                        : Rd.Avg.aEL + Fmt(p.Opts.TempC, Rd.Avg.o) + Rd.Avg.aEl + Fmt(p.Opts.MinRFactor, Rd.Avg.hG) + Rd.Avg.BH)
                    + (p.Opts.Contacts ? Rd.Avg.aEm : Rd.Avg.A));
                path.Add(Rd.Avg.aEN + Fmt(z0pmin.R, Rd.Avg.gW) + Rd.Avg.ady + Fmt(z0pmin.X, Rd.Avg.gW) + Rd.Avg.aEj + Fmt(z0pmin.Abs, Rd.Avg.gW) + Rd.Avg.abv + Fmt(p.Ik1Min ?? 0, Rd.Avg.BM) + Rd.Avg.aEa);
            }
        }
        else path.Add(Rd.Avg.aEn);

        var note = why;
        if (src)
        {
            var brk = p.IkBreaking(u);
            note = Rd.Avg.aEO + Fmt(brk, Rd.Avg.BM) + Rd.Avg.aEa + (Gost28249.RequiredIcnKa(brk) is { } req ? Rd.Avg.aEP + Fmt(req, "0.##") + Rd.Avg.aEa : Rd.Avg.aEo);
        }

        return new ScCalcPoint(p.Name, name, depth, p.Elements.Select(q => new ScCalcElement(q.Name, q.Data, q.Basis, q.Z1, q.Z0, q.Z1Min, q.Z0Min)).ToList(), p.Z1Max, p.Z0Max, p.Z1Min, p.Z0Min, path, p.Notes.Select(n => (n.Origin == Elrotia.Domain.Calculators.ValueOrigin.Missing ? Rd.Avg.aQS : Rd.Avg.aQr) + n.Text).Distinct().ToList(), note);
    }
}
