/*
 * Builds the display data for one supply input of a panel: a chain of links from the source
 * through each cable run to the panel, a list of verification lines, and the short-circuit notes.
 * Build first resolves the panel, then gets the source and per-run short-circuit points from
 * ScNetwork. It walks the runs, pairing each with its point and with the cumulative voltage drop
 * from the local voltUp helper. voltUp recomputes the drop on a copy of the supply cut down to the
 * first n runs, so the caller's data is not altered. Failures in either calculation are caught and
 * reported as verification lines instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Расчётные звенья по пути электроснабжения каждой цепи. Все цепи одной
/// панели питаются от одного источника, но разными кабелями и секциями
/// панели — путь считается отдельно, общим остаётся только источник и его
/// мощность. Несколько цепей дают вариант расчёта на щит, как вводы у
/// двухвводного.
/// </summary>
public static class SupplyChain
{
    /// <summary>
    /// Culture used for every number formatted in this class.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo(zenmevel.avg.w());

    /// <summary>
    /// A null value yields the dQ placeholder instead of a number.
    /// </summary>
    internal static string FormatValue(double? v) => v?.ToString(zenmevel.avg.gW(), Ru) ?? zenmevel.avg.dQ();

    internal static string FormatWithUnit(double? v)
        => v is double x ? x.ToString(zenmevel.avg.gW(), Ru) + zenmevel.avg.aEa() : zenmevel.avg.dQ();

    /// <summary>Есть ли данные об источнике хоть для какого-то расчёта.</summary>
    public static bool HasData(SupplyData s)
        => s.Transformer != null || s.Inputs.Any(i => i.Runs.Count > 0 || i.Point != null);

    /// <summary>
    /// Копия данных об источнике с единственным заданным вводом.
    /// </summary>
    private static SupplyData WithInput(SupplyData b, SupplyInput d)
    {
        // Copies only the listed source fields into a new object; the inputs are then replaced
        // with the single given one.
        SupplyData g = new SupplyData
        {
            ExternalDataAvailable = b.ExternalDataAvailable,
            SourceKind = b.SourceKind, SourceValue = b.SourceValue, SourceNote = b.SourceNote,
            Transformer = b.Transformer, TransformerCount = b.TransformerCount,
            Earthing = b.Earthing, ReliabilityCategory = b.ReliabilityCategory
        };
        // With only this input present, the drop calculation cannot mix in the panel's other
        // inputs.
        g.SetInputs(new[] { d });
        return g;
    }

    /// <summary>
    /// Runs.ToList() gives Segments its own list, so the Take at the trim step shortens the copy
    /// and not the caller's runs; the runs themselves are shared.
    /// </summary>
    private static SupplyInput CopyInput(SupplyInput b) => new SupplyInput
    {
        PanelId = b.PanelId, Segments = b.Runs.ToList(), Point = b.Point,
        TuBreakerA = b.TuBreakerA, TuBreakerCurve = b.TuBreakerCurve,
        Drop = b.Drop, DropGivenPercent = b.DropGivenPercent
    };

    /// <summary>
    /// input is an index into supply.Inputs and must be valid; the rest of the method reads only
    /// that input, apart from the panel fallback check.
    /// </summary>
    public static SupplyChainResult Build(SupplyData supply, int input,
        IReadOnlyList<Panel> panels, DesignSettings design)
    {
        SupplyInput inp = supply.Inputs[input];
        ScOptions o = ScOptions.From(design);
        double uph = design.Ik3VoltageV;
        // An explicit PanelId is looked up by Id and gives null if absent. Without it, the first
        // root of the panel tree is used only when no input of the supply has runs or a point;
        // otherwise panel is null.
        Panel panel = inp.PanelId is int pid
            ? panels.FirstOrDefault(b => b.Id == pid)
            : supply.Inputs.Any(i => i.Runs.Count > 0 || i.Point != null)
                ? null
                : PanelTree.Build(panels).Roots.FirstOrDefault();
        string dropError = null;
        // Returns the drop at the panel counting only the first n runs, e.g. voltUp(2) with three
        // runs gives the drop after run 2. It is null with no panel or no result for it. An
        // exception stores its message in dropError (the latest wins) and also yields null.
        double? voltUp(int n)
        {
            if (panel == null) return null;
            try
            {
                SupplyInput di = CopyInput(inp);
                di.Segments = di.Segments.Take(n).ToList();
                di.PanelId = panel.Id;
                return VoltageDropFromTp.Compute(panels, WithInput(supply, di))
                    .TryGetValue(panel, out TpDrop tpv) ? tpv.Total : null;
            }
            catch (Exception ex) { dropError = ex.Message; return null; }
        }
        string srcName = panel?.Name ?? zenmevel.avg.aaM();
        ScPoint src = null, eff = null;
        var chain = new List<(CableRun Run, ScPoint Point)>();
        string calcError = null;
        try
        {
            // The notes list passed here is not kept; the notes shown later come from the chain
            // points.
            src = ScNetwork.BuildSource(supply, new List<ScNote>(), o);
            // КЗ в точке ввода — источник пересчитан к этой точке
            eff = inp.Point != null ? ScNetwork.PointSource(inp.Point, src, o) : src;
            // With no effective source the chain stays empty, so every run later finds no point.
            if (eff != null)
                chain = ScNetwork.Chain(eff, inp.Runs, srcName);
        }
        catch (Exception ex) { calcError = ex.Message; }
        var links = new List<SupplyChainLink>();
        string srcTitle = inp.Point != null ? zenmevel.avg.aOk() : zenmevel.avg.ajd();
        string srcValue = inp.Point != null
            ? (inp.Point.Name.Trim().Length > 0 ? inp.Point.Name.Trim() : zenmevel.avg.ade())
            : (supply.Transformer is { SnKva: > 0 } tr
                ? tr.SnKva.ToString(zenmevel.avg.o(), Ru) + zenmevel.avg.aOL() +
                  (string.IsNullOrWhiteSpace(tr.Connection) ? zenmevel.avg.aOl()
                       : zenmevel.avg.aB() + tr.Connection.Trim())
                : zenmevel.avg.ajv());
        links.Add(new SupplyChainLink(srcTitle, srcValue,
            eff == null ? zenmevel.avg.aON()
                : zenmevel.avg.aOM() + (eff.Ik3Unknown ? zenmevel.avg.dQ() : FormatValue(eff.Ik3Max(uph))) + zenmevel.avg.aOm()
                  + (eff.Ik1Unknown ? zenmevel.avg.dQ() : FormatValue(eff.Ik1Min)) + zenmevel.avg.aEa()));
        // -1 when no run is a ResNetwork run; i never equals it then, and no breaker link is
        // added.
        int lastTp = inp.Runs.ToList().FindLastIndex(b => b.ResNetwork);
        // Any overhead run without a conductor suppresses every drop figure below and the total
        // drop line.
        bool hasOh = inp.Runs.Any(b => OverheadLines.Pick(b) is { Conductor: null });
        for (int i = 0; i < inp.Runs.Count; i++)
        {
            CableRun r = inp.Runs[i];
            // Matched by reference; a run absent from the chain gets the default tuple, whose
            // Point is null.
            ScPoint after = chain.FirstOrDefault(b => ReferenceEquals(b.Run, r)).Point;
            string lead = (r.ResNetwork ? zenmevel.avg.aOO() : zenmevel.avg.aOn()) + (r.InSpec == true ? zenmevel.avg.aOo() : zenmevel.avg.A());
            OverheadPick pick = OverheadLines.Pick(r);
            // The overhead case wins, then a missing point, then Ik1 plus drop. Because of the ||,
            // voltUp runs only when hasOh is false. The drop is also left out for a ResNetwork run
            // when the input has a non-default Drop setting.
            string kv = pick != null && pick.Conductor == null ? zenmevel.avg.aOq()
                      : after == null ? (r.Ready ? zenmevel.avg.dQ() : zenmevel.avg.aje())
                      : (after.Ik1Unknown
                            ? zenmevel.avg.aOp() : zenmevel.avg.aOP() + FormatValue(after.Ik1Min) + zenmevel.avg.aEa()) +
                        (hasOh || voltUp(i + 1) is not { } drop ? zenmevel.avg.A()
                         : r.ResNetwork && inp.Drop != default(ExternalDrop) ? zenmevel.avg.A()
                         : zenmevel.avg.aOQ() + drop.ToString(zenmevel.avg.BM(), Ru) + zenmevel.avg.gG());
            // The label carries the 1-based run number, and the 0-based index is passed as the
            // last argument.
            links.Add(new SupplyChainLink($"{zenmevel.avg.aOR()}{i + 1}{zenmevel.avg.TF()}{lead}",
                r.Title.Length > 0 ? r.Title : zenmevel.avg.aje(), kv, i));
            if (i == lastTp)
            {
                // E.g. runs [ResNetwork, ResNetwork] give lastTp = 1 = Count - 1; with no
                // TuBreakerA no breaker link follows.
                if (i >= inp.Runs.Count - 1 && inp.TuBreakerA == null) continue;
                // The last field takes the text after the final arrow in Route, e.g. "A → B → C"
                // gives "C".
                links.Add(new SupplyChainLink(zenmevel.avg.aOr(),
                    inp.TuBreakerA is int a
                        ? $"{zenmevel.avg.aOs()}{TripCurves.Letter(inp.TuBreakerCurve)}{a}{zenmevel.avg.nH()}"
                        : zenmevel.avg.aOS(),
                    r.Route is { Length: > 0 } route && route.Contains('→')
                        ? route[(route.LastIndexOf('→') + 1)..].Trim()
                        : zenmevel.avg.aOT()));
            }
        }
        // The point at the panel: after the last run, or the effective source when there are no
        // runs.
        ScPoint znAfter = chain.Count > 0 ? chain[^1].Point : eff;
        links.Add(new SupplyChainLink(panel?.Name ?? zenmevel.avg.aOt(), zenmevel.avg.aOU(),
            znAfter == null ? zenmevel.avg.dQ()
                : (znAfter.Ik1Unknown ? zenmevel.avg.aOp() : zenmevel.avg.aOP() + FormatValue(znAfter.Ik1Min) + zenmevel.avg.aEa()) +
                  (hasOh || voltUp(inp.Runs.Count) is not { } v ? zenmevel.avg.A()
                   : zenmevel.avg.aOQ() + v.ToString(zenmevel.avg.BM(), Ru) + zenmevel.avg.gG())));
        var verify = new List<string>();
        if (calcError != null) verify.Add(zenmevel.avg.aOu() + calcError);
        if (src != null)
            verify.Add(zenmevel.avg.aOV() + FormatWithUnit(src.Ik3Max(uph)) + zenmevel.avg.aOv() +
                       FormatWithUnit(src.Iud(design.Kud, uph)) + zenmevel.avg.aOW() +
                       (src.Ik1Max is double k1 ? FormatWithUnit(k1) : zenmevel.avg.aOw()));
        else if (inp.Point == null) verify.Add(zenmevel.avg.aOX());
        // For a point input the check is at the point itself; otherwise it is after the last
        // ResNetwork run, and null when the chain has none.
        ScPoint last = inp.Point != null ? eff : chain.LastOrDefault(b => b.Run.ResNetwork).Point;
        if (last != null)
            verify.Add(zenmevel.avg.aOr() + (inp.Point is { Name.Length: > 0 } nm ? zenmevel.avg.MA() + nm.Name.Trim() + zenmevel.avg.BH() : zenmevel.avg.A()) + zenmevel.avg.Kb()
                       + zenmevel.avg.akl() + (last.Ik3Unknown ? zenmevel.avg.ajt() : FormatWithUnit(last.Ik3Max(uph)))
                       + zenmevel.avg.aOx() + (last.Ik1Unknown ? zenmevel.avg.ajt() : FormatWithUnit(last.Ik1Min)));
        else if (inp.Point == null && inp.Runs.Count > 0) verify.Add(zenmevel.avg.aOY());
        if (znAfter != null)
        {
            verify.Add(zenmevel.avg.aOy() + srcName + zenmevel.avg.aOZ()
                   + (znAfter.Ik3Unknown ? zenmevel.avg.ajt() : FormatWithUnit(znAfter.Ik3Max(uph)))
                   + zenmevel.avg.aOx() + (znAfter.Ik1Unknown ? zenmevel.avg.ajt() : FormatWithUnit(znAfter.Ik1Min)));
            if (inp.TuBreakerA is int tb)
            {
                string sn = zenmevel.avg.aOz() + TripCurves.Letter(inp.TuBreakerCurve) + tb + zenmevel.avg.nH();
                // With Ik1 unknown the breaker check is not attempted, and only a note line is
                // added.
                if (znAfter.Ik1Unknown)
                    verify.Add(sn + zenmevel.avg.aoA() + srcName + zenmevel.avg.aoa());
                else if (ShortCircuitCalculator.CheckGost(znAfter, inp.TuBreakerCurve, tb, true) is { } sr)
                    verify.Add(sn + zenmevel.avg.aoB() + srcName + zenmevel.avg.M() + (sr.Ok ? zenmevel.avg.aoC() : zenmevel.avg.aob())
                        + zenmevel.avg.aoc() + $"{sr.IkA.ToString(zenmevel.avg.o(), Ru)}{zenmevel.avg.agG()}{zenmevel.avg.aoD()}" +
                          $"{sr.RequiredA.ToString(zenmevel.avg.o(), Ru)}{zenmevel.avg.aod()}");
                // Compares the panel's incoming breaker rating with the input breaker tb; the
                // wording branches on wA < tb.
                if (panel?.IncomingBreakerCurrentA is int wA)
                    verify.Add(zenmevel.avg.aoE() + srcName + zenmevel.avg.M() + wA + zenmevel.avg.agw() + (wA < tb ? zenmevel.avg.aoF() : zenmevel.avg.aoe()) + zenmevel.avg.aof() + tb + zenmevel.avg.aoG());
            }
        }
        if (hasOh)
            verify.Add(zenmevel.avg.aog() + srcName + zenmevel.avg.aoH());
        else
        {
            // Recomputed over all runs; a failure here also fills dropError.
            double? dropTotal = voltUp(inp.Runs.Count);
            if (dropTotal is double d)
                verify.Add(zenmevel.avg.aog() + srcName + zenmevel.avg.Kb() + d.ToString(zenmevel.avg.BM(), Ru) + zenmevel.avg.gG() +
                    (inp.Drop switch { ExternalDrop.FromConnection => zenmevel.avg.aoh(),
                        ExternalDrop.Given => zenmevel.avg.aoI(), _ => inp.Point != null ? zenmevel.avg.aoi() : zenmevel.avg.aoJ() }));
            else if (panel == null) verify.Add(zenmevel.avg.aoj());
            // dropError may come from any voltUp call above, including the per-run ones, but it is
            // reported only when hasOh is false.
            if (dropError != null) verify.Add(zenmevel.avg.aOu() + dropError);
        }
        // Notes repeated across points appear once; when both points are null an empty list is
        // returned.
        IReadOnlyList<string> notes = (znAfter ?? eff)?.Notes.Select(n => n.Text).Distinct().ToList()
                                      ?? (IReadOnlyList<string>)new List<string>();

        return new SupplyChainResult(input, srcName, links, verify, notes);
    }
}
