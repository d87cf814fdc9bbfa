/*
 * Builds the sanitary-group (II.2) demand load for a node or a cluster from a list of electrical
 * receivers. Compose sorts the receivers into counted, reserve and node-level lighting lists. It
 * groups the counted receivers by category and gives each group a demand factor, active and
 * reactive demand load, and a source note, chosen by which table the category belongs to. At node
 * level it then appends correction rows for combined thermal and dishwasher loads, catering
 * refrigeration, process plates and heaters affected by fire shutoff. Result totals are the part
 * loads plus the correction deltas.
 */
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// SpNode II.2 sanitary — one composition operator for both the node and the cluster.
/// At node level reserve receivers and lighting are listed separately and not demand-factored.
/// </summary>
public static class SpNode
{
    /// <summary>
    /// Trims a table row's source text so it starts at the _s.TR marker, or keeps the whole text if
    /// the marker is absent.
    /// </summary>
    private static string SourceTail(DemandRanges d)
    {
        int R = d.Source.IndexOf(_s.TR, StringComparison.Ordinal);
        return R < 0 ? d.Source : d.Source[R..];
    }

    public static Result Compose(IReadOnlyList<ElectricalReceiver> eps, SpLevel level, bool catering = false)
    {
        // Node level lists reserve and lighting receivers separately and adds the correction rows
        // below; cluster level applies the lighting minimum instead.
        bool qn = level == SpLevel.Node;

        List<Part> parts = [];
        List<ElectricalReceiver> counted = [], reserve = [], lightingAtCluster = [];
        foreach (ElectricalReceiver q in eps)
        {
            if (qn && q.IsReserve) { reserve.Add(q); continue; }       // reserve listed separately
            if (qn && q.Category?.Id == 31) { lightingAtCluster.Add(q); continue; } // lighting not demand-factored at node level
            counted.Add(q);
        }

        int nThermal = counted.Where(j => j.Category?.Id == 6).Sum(j => j.Quantity);
        // Category 28 also counts as group-2 thermal equipment when no category 6 receivers are
        // present; otherwise, unless its own table type is group 2, it goes to the T715 branch
        // with category 6.
        bool isGroup2(ReceiverCategory? c) =>
            c is { DemandTableType: DemandTableType.Table710_ThermalGroup2 } || c?.Id == 28 && nThermal == 0;
        // The quantity is summed across every group-2 category, so each of those groups is
        // factored by the joint count rather than by its own.
        int nThermalStoves = counted.Where(j => isGroup2(j.Category))
            .Sum(j => j.Quantity);
        int nDish = counted.Where(j => j.Category?.DemandTableType == DemandTableType.Table714_Dishwashers)
            .Sum(j => j.Quantity);
        bool ventAtNode = counted.Any(j => j.Category?.Id == 33);

        // Without ventilation (category 33), the 100 % row of table 710 is used and no information
        // row is added.
        double nonWorking = 100;
        DemandRanges t710Formula = DemandTable710.Row(100, false);
        string? gePvkAdjust = null;
        if (ventAtNode)
        {
            double tGrpKw = counted.Where(j => j.Category is { } k && ReceiverCatalog.SanitaryRefrigeration.Contains(k.Id))
                .Sum(j => j.TotalPowerKw);
            double stovesKw = counted.Where(j => j.Category is { } k && !ReceiverCatalog.NotWorkingPower.Contains(k.Id))
                .Sum(j => j.TotalPowerKw);
            // This is the refrigeration share of working power, in percent. For example, 20 kW of
            // refrigeration over 80 kW of working power gives 25, and table 710 is read at that
            // row. Zero working power falls back to 100.
            nonWorking = stovesKw > 0 ? 100 * tGrpKw / stovesKw : 100;
            t710Formula = DemandTable710.Row(nonWorking, false);
            gePvkAdjust = _s.AA + nonWorking.ToString(_s.Fq) + _s.AB + tGrpKw.ToString(_s.Fb) + _s.AC
                + stovesKw.ToString(_s.Fb) + _s.AD + _s.AE + SourceTail(t710Formula) + _s.AF;
        }
        // When the share is under 85 and there are fewer than five group-2 units, the group-2
        // groups go back to the 100 % row and their source is marked.
        bool gePvk = ventAtNode && nonWorking < 85 && nThermalStoves < 5;

        // group shares of group II.2 (§119.1)
        foreach (IGrouping<ReceiverCategory?, ElectricalReceiver> cat in counted.GroupBy(j => j.Category))
        {
            ReceiverCategory? c = cat.Key;
            List<ElectricalReceiver> grp = cat.ToList();
            int N = grp.Sum(j => j.Quantity);
            double pin = grp.Sum(j => j.TotalPowerKw);

            int nEff = N;
            double ks;
            string src;
            if (isGroup2(c))
            {
                nEff = nThermalStoves;
                DemandRanges row = gePvk ? DemandTable710.Row(100, false) : t710Formula;
                // With one unit or none, the factor stays 1 without reading the table.
                ks = nThermalStoves <= 1 ? 1 : row.Factor(nThermalStoves);
                src = _U.tf + (ventAtNode ? _s.B + SourceTail(row) : _s.A)
                    + (row.IsInterpolated(nThermalStoves) && nThermalStoves > 1 ? _U.vz : _s.A)
                    + (gePvk ? _U.tx : _s.A);
                if (c?.Id == 28) src += _U.tz;
            }
            else if (c?.Id is 6 or 28)
            {
                // The category 6 count is used here for both categories, including a category 28
                // group.
                nEff = nThermal;
                ks = nThermal <= 1 ? 1 : PublicBuildingTables.T715.Factor(nThermal);
                src = _U.tg + (PublicBuildingTables.T715.IsInterpolated(nThermal) && nThermal > 1 ? _U.vz : _s.A);
            }
            else if (c?.DemandTableType == DemandTableType.Table714_Dishwashers)  // dishwashers
            {
                // The second argument tells the table whether the category is 30.
                nEff = nDish; ks = PublicBuildingTables.DishwashersT714(nDish, c.Id == 30); src = _U.th + (nDish > 3 ? _U.tv : _s.A);
            }
            else
            {
                ks = LoadCalculator.GetDemandFactor(c, N);
                src = c is null ? _U.tm : SpLoadFormBuilder.DemandTableSource(c.DemandTableType) + (LoadCalculator.IsDemandFactorInterpolated(c, N) ? _U.vz : _s.A);
            }

            // Records the count the factor was read at when it differs from the group's own
            // quantity.
            if (nEff != N) src += _U.uq + nEff;
            double pp = LoadCalculator.NotLessThanLargest(pin * ks, grp, out bool noteLargest);
            if (noteLargest) src += _U.tb;
            if (!qn && c?.Id == 31)  // lighting: minimum load depends on three-phase fixtures
            {
                // At cluster level, lighting is raised to 9 kW if any fixture is three-phase,
                // otherwise to 4 kW. For example, 3 kW of single-phase lighting becomes 4 kW.
                double lmin = grp.Any(j => j.PhaseCount == 3) ? 9 : 4;
                if (pp < lmin) { pp = lmin; src += _U.ts + lmin.ToString(_s.Fo) + _U.tt; }
            }

            // Keeps Ks consistent with Pp after any raise. For example, pin 10 kW with ks 0.5
            // lifted to pp 9 kW reports ks 0.9.
            if (pin > 0 && Math.Abs(pp - pin * ks) > 1e-12) ks = pp / pin;  // the effective factor under the largest single load
            double cos = LoadCalculator.GetAveragePowerFactor(grp);
            // An average power factor outside (0, 1] falls back to 0.85.
            if (cos is <= 0 or > 1) cos = 0.85;
            // For example, pp 10 kW at cos 0.8 gives tan 0.75 and qp 7.5 kvar.
            double qp = pp * Math.Tan(Math.Acos(cos));

            parts.Add(new Part(c?.Name ?? _s.tn, c, grp, N, pin, ks, pp, qp, cos, src));
        }

        if (lightingAtCluster.Count > 0)
            parts.Add(ExcludedPart(ReceiverCatalog.ById(31), lightingAtCluster, _s.TC));

        if (reserve.Count > 0)
            parts.Add(ExcludedPart(null, reserve, _s.tl));

        List<Adjust> adjusts = [];
        // This row only carries the text about the ventilation share; its zero deltas leave the
        // totals unchanged.
        if (gePvkAdjust is not null) adjusts.Add(new Adjust(gePvkAdjust, 0, 0));
        if (qn)
        {
            List<Part> thermal = parts.Where(j => !j.Excluded && (j.Category?.Id == 6 || j.Category?.Id == 28 && nThermal > 0)).ToList();
            List<Part> dishes  = parts.Where(j => j.Category?.DemandTableType == DemandTableType.Table714_Dishwashers).ToList();
            double rv = thermal.Sum(j => j.Pp), ck = dishes.Sum(j => j.Pp);
            if (rv > 0 && ck > 0)
            {
                // The combined load is the larger of dishwashers plus 65 % of thermal, or thermal
                // alone. For example, rv 40 and ck 60 give S 86 against a sum of 100, a delta of
                // -14, and reactive power is scaled by the same ratio.
                double S = Math.Max(ck + 0.65 * rv, rv);
                double d = rv + ck;
                adjusts.Add(new Adjust(_s.tj, S - d,
                    (thermal.Sum(j => j.Qp) + dishes.Sum(j => j.Qp)) * (S / d - 1)));
            }
            if (catering)
            {
                List<Part> rats = parts.Where(j => j.Category is { } k && ReceiverCatalog.SanitaryRefrigeration.Contains(k.Id)).ToList();  // -40%, once
                // A single row cuts the demand load of all refrigeration groups together by 40 %.
                if (rats.Sum(j => j.Pp) > 0)
                    adjusts.Add(new Adjust(_s.tk, -0.4 * rats.Sum(j => j.Pp), -0.4 * rats.Sum(j => j.Qp)));
            }

            List<Part> plates = parts.Where(j => j.Category?.DemandTableType is DemandTableType.Table716_ProcessGroupA
                or DemandTableType.Table716_ProcessGroupB).ToList();
            // Process plates of table 716 groups A and B are cut by 10 %.
            if (plates.Sum(j => j.Pp) > 0)
                adjusts.Add(new Adjust(_s.tp, -0.1 * plates.Sum(j => j.Pp), -0.1 * plates.Sum(j => j.Qp)));

            // Receivers shut off in fire reduce the group 32 load by their share of the other groups' demand.
            List<Part> heaters = parts.Where(j => j.Category?.Id == 32).ToList();
            double maxHeater = heaters.Sum(j => j.Pp);
            if (maxHeater > 0)
            {
                // Each other counted group adds its demand load prorated by the installed power of
                // its receivers shut off in fire. For example, Pp 20 kW, Pinst 40 kW and 20 kW
                // shut off adds 10 kW.
                double stateSum = parts.Where(j => !j.Excluded && j.Category?.Id != 32 && j.Pinst > 0)
                    .Sum(j => j.Pp * j.Receivers.Where(r => r.ShutOffInFire).Sum(r => r.TotalPowerKw) / j.Pinst);
                // The heater load drops by that sum but not below zero. For example, 30 kW of
                // heaters with a 10 kW sum stays at 20 kW, a delta of -10, with reactive power
                // scaled by 20/30.
                double buiSum = Math.Max(0, maxHeater - stateSum);
                string name = buiSum > 0
                    ? _s.to + stateSum.ToString(_s.Fb) + _s.toe
                    : _s.tm + stateSum.ToString(_s.Fb) + _s.tme;
                adjusts.Add(new Adjust(name, buiSum - maxHeater,
                    heaters.Sum(j => j.Qp) * (buiSum / maxHeater - 1)));
            }
        }

        return new Result(parts, adjusts, counted);
    }

    private static Part ExcludedPart(ReceiverCategory? cat, List<ElectricalReceiver> d, string e)
    {
        string name = (cat?.Name ?? _s.tu) + _s.tv + d.Sum(j => j.TotalPowerKw).ToString(_s.Fb) + _s.tw;
        // Excluded parts have zero installed, demand and reactive loads, so they add nothing to
        // the totals; their installed kW appears only in the name.
        return new Part(name, cat, d, d.Sum(j => j.Quantity), 0, 0, 0, 0, 0, e, true);
    }

    public sealed record Part(string Name, ReceiverCategory? Category, IReadOnlyList<ElectricalReceiver> Receivers,
        int N, double Pinst, double Ks, double Pp, double Qp, double Cos, string Source, bool Excluded = false);

    /// <summary>
    /// A correction row whose deltas are added directly to the result totals.
    /// </summary>
    public sealed record Adjust(string Name, double DeltaP, double DeltaQ);

    public sealed record Result(IReadOnlyList<Part> Parts, IReadOnlyList<Adjust> Adjusts, IReadOnlyList<ElectricalReceiver> Counted)
    {
        /// <summary>
        /// The total is the sum of part demand loads plus every adjustment delta; excluded parts
        /// contribute zero.
        /// </summary>
        public double Pp => Parts.Sum(j => j.Pp) + Adjusts.Sum(j => j.DeltaP);
        public double Qp => Parts.Sum(j => j.Qp) + Adjusts.Sum(j => j.DeltaQ);
    }
}
