/*
 * Sizes each panel's feeder cable by stepping its cross-section up until the voltage-drop and
 * short-circuit disconnection checks pass. Size walks the panels from the root down, so each child
 * reads its parent's bus and accumulated voltage drop from dictionaries filled earlier in the same
 * loop. Bus checks use the network model when it can be built, and otherwise CheckSimplified's
 * path-resistance estimate.
 */
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Section selection for cable lines between panels: up to the standard Ik bus check,
/// so that the fault current is abruptly disconnected.
/// </summary>
public static class FeederSelector
{
    /// <summary>
    /// Size the cable of each line group. <paramref name="supply"/> defines the Ik bus at the supply.
    /// The voltage-drop criterion is included in the selection and <see cref="ShortCircuitCheck"/> runs along the cable.
    /// </summary>
    public static void Size(IReadOnlyList<Panel> panels, PanelTree tree, SupplyData? supply)
    {
        var d = DesignSettings.Current;
        // If the network build throws, net stays null and the bus checks fall back to
        // CheckSimplified.
        ScNetwork? net = null;
        if (supply is not null)
        {
            try { net = ScNetwork.Build(panels, supply, null); }
            catch { }
        }
        var busOf = new Dictionary<int, ScPoint?>();
        var downOfPanel = new Dictionary<int, double>();
        // Ordering by depth puts parents before children, so the lookups below find the parent's
        // entries.
        foreach (var p in panels.OrderBy(p => tree.PathToRoot(p).Count))
        {
            // A panel without a feeding group is a root, so it gets the network bus and zero
            // accumulated drop.
            if (tree.Parent(p) is not var (fg, par))
            {
                busOf[p.Id] = net?.Bus(p);
                downOfPanel[p.Id] = 0;
                continue;
            }
            busOf.TryGetValue(par.Id, out var parentBus);
            downOfPanel.TryGetValue(par.Id, out var upParent);
            var mat = MaterialOf(fg);
            int n = Math.Max(1, fg.CableParallel);
            // The section is reselected only when section, length, breaker rating and calculated
            // current are all positive; otherwise the existing values carry forward.
            if (fg.CableSectionMm2 is { } cur0 and > 0 && fg.CableLengthM is { } len0 and > 0
                && fg.BreakerCurrentA is { } inom0 and > 0 && fg.CalculatedCurrentA > 0)
            {
                var tails = d.CumulativeVoltageDrop ? DownstreamTails(tree, p, d) : [];
                var candidates = CableSelector.GetAvailableSections(fg.CableType)
                    .Where(s => s > cur0 + 1e-9 && s <= 240).OrderBy(s => s).Prepend(cur0).ToList();
                // The first section passing both checks is preferred, then the first passing the
                // bus check alone, then the first passing voltage drop alone; null keeps the
                // current section.
                double? pick = FirstOrNull(candidates, Ok) ?? FirstOrNull(candidates, PassesBus)
                               ?? FirstOrNull(candidates, VdOk);
                if (pick is { } pp && pp > cur0) fg.CableSectionMm2 = pp;
                fg.VoltageDropPercent = GroupLineCalculator.VoltageDropPercent(fg);

                // Total voltage drop up the hierarchy: feeding ASU, subgroups, walking receivers.
                bool VdOk(double s)
                {
                    double vd = VdOf(fg, s);
                    if (!d.CumulativeVoltageDrop) return vd <= d.DuOtherPercent + 1e-9;
                    double total = upParent + vd;
                    var viol = tails.Where(t => total + t.drop > t.limit + 1e-9).ToList();
                    // With no violations the section passes if tails exist or the total is within
                    // the general limit; with violations it passes only if this line's drop is no
                    // larger than the biggest violating tail drop.
                    return viol.Count == 0
                        ? tails.Count > 0 || total <= d.DuOtherPercent + 1e-9
                        : vd <= viol.Max(t => t.drop) + 1e-9;
                }

                bool Ok(double s) => VdOk(s) && PassesBus(s);
            }

            // Without a parent bus or a positive length, the parent's bus is returned unchanged.
            ScPoint? Extend(double s) => parentBus is not null && fg.CableLengthM is { } len and > 0
                ? parentBus.Extend($"линия №{fg.GroupNumber} {par.Name} → {p.Name}", mat, s, null, len, n, 1.2)
                : parentBus;
            // The child's bus uses the final section, so grandchildren are checked against the
            // chosen cable.
            busOf[p.Id] = fg.CableSectionMm2 is { } f && f > 0 ? Extend(f) : parentBus;
            downOfPanel[p.Id] = upParent + (fg.VoltageDropPercent ?? 0);

            // Control by Ik in the bus: GOST (corrected according to the final parameters of the cable), otherwise by the simplified criterion.
            bool PassesBus(double s)
            {
                var bus = Extend(s);
                // With no bus or no GOST result the simplified check decides, and a null result
                // from it counts as passing.
                return (bus is not null ? ShortCircuitCalculator.CheckGost(bus, fg.BreakerCurve, inom0, true) : null)
                       is { } sc
                    ? sc.Ok : (CheckSimplified(tree, p, s) is not { } sx || sx.Ok);
            }
        }
    }

    private static double? FirstOrNull(List<double> l, Func<double, bool> f)
    {
        foreach (var x in l)
            if (f(x)) return x;
        return null;
    }

    private static double VdOf(PanelGroup g, double section)
    {
        // The finally block restores the original section even if the calculation throws; a null
        // drop counts as zero.
        double? old = g.CableSectionMm2;
        g.CableSectionMm2 = section;
        try { return GroupLineCalculator.VoltageDropPercent(g) ?? 0; }
        finally { g.CableSectionMm2 = old; }
    }

    /// <summary>Drops across all downstream branches from the selected panel: its walking receivers and feeds to other panels.</summary>
    private static List<(double drop, double limit)> DownstreamTails(PanelTree tree, Panel start, DesignSettings d)
    {
        var res = new List<(double, double)>();
        var seen = new HashSet<Panel>();
        void Walk(Panel p, double drop)
        {
            if (!seen.Add(p)) return;
            foreach (var g in p.Groups)
            {
                if (tree.FeedsPanel(g))
                {
                    // A group that feeds panels adds its own drop and recurses into each fed panel
                    // instead of producing a tail.
                    foreach (var child in tree.FedBy(g)) Walk(child, drop + (g.VoltageDropPercent ?? 0));
                    continue;
                }

                // Receiver groups without a computed drop impose no limit.
                if (g.Receivers.Count > 0 && g.VoltageDropPercent is { } dv)
                    res.Add((drop + dv, d.DuLimit(g)));
            }
        }

        Walk(start, 0);
        return res;
    }

    /// <summary>Simplified Ik in the bus of the segment <c>parent</c> feeding the feeder line <paramref name="fed"/> (when it is not possible to run <see cref="Calc.ShortCircuit.ScNetwork"/>).</summary>
    public static ShortCircuitCheck? CheckSimplified(PanelTree tree, Panel fed, double? sectionOverride = null)
    {
        // Returns null for a root panel, a missing or non-positive breaker rating, or a
        // non-positive section or length.
        if (tree.Parent(fed) is not var (fg, par) || fg.BreakerCurrentA is not ({ } inom and > 0)) return null;
        double s = sectionOverride ?? fg.CableSectionMm2 ?? 0, l = fg.CableLengthM ?? 0;
        if (s <= 0 || l <= 0) return null;
        var mat = MaterialOf(fg);
        double rho = ShortCircuitCalculator.Rho20(mat);
        // Resistance accumulates as length over effective section in this line's material;
        // upstream segments are scaled by the ratio of their resistivity to this line's.
        double R = l / (s * ShortCircuitCalculator.Ksec(s) * ShortCircuitCalculator.Kpar(Math.Max(1, fg.CableParallel)));
        double len = l;
        foreach (var (g, _) in tree.PathToRoot(par))
        {
            if (g.CableSectionMm2 is not { } s0 || s0 <= 0 || g.CableLengthM is not { } l0 || l0 <= 0) continue;
            R += ShortCircuitCalculator.Rho20(MaterialOf(g)) / rho * l0
                 / (s0 * ShortCircuitCalculator.Ksec(s0) * ShortCircuitCalculator.Kpar(Math.Max(1, g.CableParallel)));
            len += l0;
        }

        var sc = ShortCircuitCalculator.CheckPath(fg.BreakerCurve, inom, R, len, mat, null, true);
        // The returned check keeps the computed results but replaces its text with a summary
        // formatted in ru-RU.
        return sc with
        {
            Text = $"\"{fed.Name}\": кабель {len.ToString("F1", Ru)} м; Ik₁п(k=1) = {sc.IkA.ToString("F1", Ru)} A, "
                   + $"Im = {TripCurves.MaxMultiple5s(fg.BreakerCurve):F1}·In = {inom}·{sc.RequiredA.ToString("F1", Ru)} A. ВА {TripCurves.Letter(fg.BreakerCurve)}: Im.n = {inom}."
                   + " " + (sc.Ok ? "** ≤ 5·In Ik₁п" : "** > 5·In Ik₁п!")
        };
    }

    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    private static ConductorMaterial MaterialOf(PanelGroup g) => CableCatalog.MaterialOf(g.CableType);
}
