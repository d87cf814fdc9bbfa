using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Потеря напряжения от ТП (точки присоединения) до вводного щита по участкам питающей линии
/// при расчётном токе щита; щиты ниже ввода получают ту же внешнюю потерю.
/// </summary>
public static class VoltageDropFromTp
{
    public static Dictionary<Panel, TpDrop> Compute(IReadOnlyList<Panel> panels, SupplyData? supply)
    {
        var res = new Dictionary<Panel, TpDrop>();
        if (supply == null) return res;
        var tree = PanelTree.Build(panels);
        bool bound = supply.Inputs.Any(i => i.PanelId != null);
        foreach (var inp in supply.Inputs)
        {
            var targets = inp.PanelId is int id ? panels.Where(p => p.Id == id).ToList()
                : bound ? [] : tree.Roots.ToList();
            foreach (var p in targets)
            {
                if (Drop(p, inp) is not { } d) continue;
                foreach (var x in tree.Descendants(p).Prepend(p))
                    if (x == p || !res.ContainsKey(x)) res[x] = d;
            }
        }
        return res;
    }

    /// <summary>Записывает внешнюю потерю в щиты (<see cref="Panel.ExternalVoltageDrop"/>).</summary>
    public static void Apply(IReadOnlyList<Panel> panels, SupplyData? supply)
    {
        var drops = Compute(panels, supply);
        foreach (var p in panels)
            p.ExternalVoltageDrop = drops.TryGetValue(p, out var d) ? d : null;
    }

    private static TpDrop? Drop(Panel p, SupplyInput inp)
    {
        // В режимах «уже учтена» и «задана в ТУ» участки сети РЭС не считаются.
        var runs = inp.Runs.Where(r => inp.Drop == ExternalDrop.ComputeSegmentMethod || !r.ResNetwork).ToList();
        if (inp.Drop == ExternalDrop.ComputeSegmentMethod && runs.Count == 0) return null;
        double pf = p.CalculatedPowerFactor is > 0 and <= 1 ? p.CalculatedPowerFactor : 1.0;
        double sum = 0;
        foreach (var r in runs.Where(r => r.Ready))
        {
            double r0, x0;
            if (r.Kind == RunKind.Wire || r.R0OhmKm is > 0) (r0, x0) = (r.R0OhmKm ?? 0, r.X0OhmKm ?? CableCatalog.DefaultReactanceOhmPerKm);
            else (r0, x0) = CableCatalog.GetImpedance(r.Mark, r.SectionMm2!.Value);
            sum += LoadCalculator.VoltageDropPercentByCurrent(p.CalculatedCurrentA, r.LengthM!.Value, r0, x0, pf,
                true, Math.Max(1, r.Parallel));
        }
        if (inp.Drop == ExternalDrop.Given) sum += inp.DropGivenPercent ?? 0;
        return new TpDrop(sum, inp.Drop);
    }
}
