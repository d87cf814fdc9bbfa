using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>Load and current calculations.</summary>
public static class LoadCalculator
{
    /// <summary>Group calculation: installed Pу, connected Pр, current (A).</summary>
    public static GroupLoadResult CalculateGroup(PanelGroup group)
    {
        if (group.Receivers.Count == 0)
            return new GroupLoadResult(0, 0, 0, 1.0);

        var installedKw = group.InstalledPowerKw;
        // Design power for a group line via the specialized node
        var node = SpNode.Compose(group.Receivers.ToList(), SpLevel.GroupLine);
        var connectedKw = node.Pp;
        var powerFactor = GetAveragePowerFactor(group.Receivers);
        // Three-phase: explicit PhaseCount==3 or 3-pole Circuit Breaker in group
        var current = CalculateCurrent(connectedKw, powerFactor,
            group.BreakerPoles >= 3 || group.PhaseCount == 3);

        return new GroupLoadResult(installedKw, connectedKw, current, powerFactor);
    }

    /// <summary>Panel calculation: installed Pу, connected Pр, current.</summary>
    public static PanelLoadResult CalculatePanel(Panel panel) =>
        CalculateReceivers(panel.Groups.SelectMany(d => d.Receivers).ToList(),
            panel.IsThreePhase, panel.InstalledPowerKw);

    /// <summary>Calculation for any receiver set (panel / switchboard / whole object).</summary>
    public static PanelLoadResult CalculateReceivers(
        IReadOnlyList<ElectricalReceiver> allReceivers,
        bool threePhase, double? installedKw = null, bool catering = false)
    {
        var installed = installedKw ?? allReceivers.Sum(d => d.TotalPowerKw);
        if (allReceivers.Count == 0)
            return new PanelLoadResult(0, 0, 0, 1.0);

        var node = SpNode.Compose(allReceivers, SpLevel.Node, catering);
        var total = node.Pp;
        var pf = node.Counted.Count > 0
            ? GetAveragePowerFactor(node.Counted)
            : GetAveragePowerFactor(allReceivers);
        var current = CalculateCurrent(total, pf, threePhase);

        return new PanelLoadResult(installed, total, current, pf);
    }

    /// <summary>
    /// Design power of one receiver category: P_cat·Kс, not less than the largest receiver in the category.
    /// Exposes the flag of the largest receiver raising it.
    /// </summary>
    public static double CategoryPowerKw(ReceiverCategory? category,
        IReadOnlyCollection<ElectricalReceiver> receivers, out bool raisedToLargest)
    {
        var pCat = receivers.Sum(d => d.TotalPowerKw)
                 * GetDemandFactor(category, receivers.Sum(d => d.Quantity));
        return NotLessThanLargest(pCat, receivers, out raisedToLargest);
    }

    /// <summary>
    /// Raises a design power to the power of the largest single receiver if it is lower.
    /// Sets <paramref name="raised"/> when the largest receiver was taken.
    /// </summary>
    public static double NotLessThanLargest(double pp, IReadOnlyCollection<ElectricalReceiver> receivers, out bool raised)
    {
        var biggest = receivers.Count == 0 ? 0 : receivers.Max(d => d.PowerKw);
        raised = biggest > pp + 1e-9;
        return raised ? biggest : pp;
    }

    /// <summary>
    /// Demand factor Kс of the category at quantity n.
    /// Category rows (quantity range) first, then the nearest row below; without rows — Кс = 1.
    /// </summary>
    public static double GetDemandFactor(ReceiverCategory? category, int quantity)
    {
        if (category == null) return 1.0;
        if (category.DemandTableType == DemandTableType.AlwaysOne) return 1.0;
        if (quantity <= 0) return 1.0;
        if (category.DemandTableType == DemandTableType.Table714_Dishwashers)
            return PublicBuildingTables.DishwashersT714(quantity, category.Id == 30);

        // A single receiver is taken at full power
        if (quantity == 1) return 1.0;

        if (category.DemandTableType == DemandTableType.Table710_HVAC)
            return DemandTable710.Factor(quantity);
        if (category.DemandTableType == DemandTableType.Table715_CateringHeat)
            return PublicBuildingTables.CateringThermal(quantity);

        if (category.DemandTableType == DemandTableType.Table712_Sockets)
            return 1.0;

        if (category.DemandTableType == DemandTableType.Table79_Lifts)
            return PublicBuildingTables.Lifts(DesignSettings.Current.LiftsOver12Floors).Factor(quantity);
        if (category.DemandTableType == DemandTableType.Table73_WaterHeaters)
            return PublicBuildingTables.WaterHeaters(quantity);

        if (category.DemandTableType == DemandTableType.Formula710_Heating)
            return 0.9;

        // Matching interval (from ≤ q ≤ to)
        var factor = category.DemandFactors
                         .Where(d => quantity >= d.QuantityFrom && quantity <= d.QuantityTo)
                         .OrderByDescending(d => d.QuantityFrom)
                         .FirstOrDefault()
                     // Otherwise the row with the highest starting quantity
                     ?? category.DemandFactors
                         .OrderByDescending(d => d.QuantityFrom)
                         .FirstOrDefault();

        return factor?.Factor ?? 1.0;
    }

    /// <summary>
    /// Whether the demand factor at quantity <c>q</c> is interpolated between the fixed points of the table.
    /// Without a table — false.
    /// </summary>
    public static bool IsDemandFactorInterpolated(ReceiverCategory? category, int quantity)
    {
        var strictTbl = category != null && quantity > 1 && category.DemandTableType switch
        {
            DemandTableType.Table710_HVAC => DemandTable710.IsInterpolated(quantity),
            DemandTableType.Table715_CateringHeat => PublicBuildingTables.T715.IsInterpolated(quantity),
            DemandTableType.Table79_Lifts => PublicBuildingTables.Lifts(DesignSettings.Current.LiftsOver12Floors).IsInterpolated(quantity),
            DemandTableType.Table73_WaterHeaters => PublicBuildingTables.T73.IsInterpolated(quantity),
            _ => false
        };
        return strictTbl;
    }

    /// <summary>Reactive power, kvar: Q = P·tan(φ), tan(φ) = √(1−cos²φ)/cos_φ.</summary>
    public static double Reactive(double pKw, double pf) =>
        pf > 0 && pf < 1 ? pKw * Math.Sqrt(1 - pf * pf) / pf : 0;

    /// <summary>Full power, kVA: S = P/cos_φ.</summary>
    public static double Apparent(double pKw, double pf) =>
        pf > 0 && pf <= 1 ? pKw / pf : pKw;

    /// <summary>
    /// Current: I = P / (U·cos_φ) at the current mains voltage.
    /// </summary>
    public static double CalculateCurrent(double powerKw, double powerFactor, bool threePhase) =>
        CalculateCurrent(powerKw, powerFactor, threePhase, Mains.Current);

    /// <summary>Current with explicit mains voltage.</summary>
    public static double CalculateCurrent(double powerKw, double powerFactor, bool threePhase, MainsVoltage mains)
    {
        if (powerFactor <= 0 || powerFactor > 1)
            throw new ArgumentException(Resources.S.CurrentCalc_PowerFactorOutOfRange);
        var voltage = threePhase
            ? Mains.LineV(mains) / 1000 * Math.Sqrt(3)
            : Mains.PhaseV(mains) / 1000;
        return powerKw / (voltage * powerFactor);
    }

    /// <summary>Voltage drop, %, along the line.</summary>
    public static double CalculateVoltageDrop(double powerKw, double lengthM, double sectionMm2,
        double powerFactor, bool threePhase, string? cableMark = null, int parallel = 1)
    {
        if (sectionMm2 <= 0 || lengthM <= 0)
            return 0;

        var (r0, x0) = CableCatalog.GetImpedance(cableMark, sectionMm2);
        var current = CalculateCurrent(powerKw, powerFactor, threePhase);
        return VoltageDropPercentByCurrent(current, lengthM, r0, x0, powerFactor, threePhase, parallel);
    }

    /// <summary>
    /// Nominal voltage of the network for single-phase or three-phase circuits.
    /// </summary>
    public static double NominalVoltageV(bool threePhase) => Mains.NominalV(threePhase);

    /// <summary>
    /// Voltage drop, %, along the line from the current and active/inductive impedances
    /// (r0·L/n, x0·L/n for n parallel cables).
    /// </summary>
    public static double VoltageDropPercentByCurrent(double currentA, double lengthM,
        double rOhmPerKm, double xOhmPerKm, double powerFactor, bool threePhase, int parallel = 1) =>
        VoltageDropPercentByCurrent(currentA, lengthM, rOhmPerKm, xOhmPerKm, powerFactor,
                                    threePhase, parallel, Mains.Current);

    /// <summary>Voltage drop, %, with explicit mains voltage.</summary>
    public static double VoltageDropPercentByCurrent(double currentA, double lengthM,
        double rOhmPerKm, double xOhmPerKm, double powerFactor, bool threePhase, int parallel, MainsVoltage mains)
    {
        if (lengthM <= 0 || currentA <= 0) return 0;
        var count = Math.Max(1, parallel);
        var rPerM = rOhmPerKm / 1000.0 / count;
        var xPerM = xOhmPerKm / 1000.0 / count;
        var pf = Math.Min(Math.Max(powerFactor, 0), 1);
        var sinPhi = Math.Sqrt(Math.Max(0, 1 - pf * pf));
        var coef = threePhase ? Math.Sqrt(3) : 2.0;

        return coef * currentA * lengthM * (rPerM * pf + xPerM * sinPhi)
               / Mains.NominalV(threePhase, mains) * 100.0;
    }

    /// <summary>Average cos_phi weighted by power.</summary>
    public static double GetAveragePowerFactor(IEnumerable<ElectricalReceiver> receivers)
    {
        var list = receivers as ICollection<ElectricalReceiver> ?? receivers.ToList();
        var totalPower = list.Sum(d => d.TotalPowerKw);
        if (totalPower == 0) return 0.85;

        return list.Sum(d => d.TotalPowerKw * (d.PowerFactor ?? d.Category?.PowerFactorFor(d.PowerKw) ?? 0.85)) / totalPower;
    }
}
