using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;

namespace Elrotia.Domain.Plan;

/// <summary>Dry run of a set of receiver moves between panel groups: what the plan would compute afterwards — no panels are mutated.</summary>
public static class Redistribution
{
    /// <summary>For each move: is it legal (different phase counts → a <see cref="CheckLevel.Error"/> check, the move skipped) and, when it targets a group of a panel, what happens to that group's circuit and to the panel's phase loads. New groups appear among the group deltas; emptying one — leaving a breaker / a run of wiring with nothing on it — raises an informational check and is marked <see cref="GroupDelta.BecomesEmpty"/>.</summary>
    public static RedistributionPreview Preview(IEnumerable<Panel> panels, IEnumerable<EpMove> moves)
    {
        var all = panels.ToList();
        var checks = new List<MoveCheck>();
        var applicable = new List<EpMove>();                       //: the moves that will be applied — the moves minus the skipped ones
        var after = new Dictionary<PanelGroup, List<ElectricalReceiver>>();   //: consumption after the moves: one entry per touched existing group, holding the receivers that will remain on it
        var pending = new Dictionary<Panel, (PanelGroup, List<ElectricalReceiver>)>();   //: new groups to be created, keyed by target (each createdIn panel gets its own)
        PanelGroup GroupIn(Panel panel, out List<ElectricalReceiver> rcv)             //: the freshly created group on this panel; rcv is the shared list holding its receivers
        {
            if (!pending.TryGetValue(panel, out var made))
            {
                var used = panel.Groups.Select(g => g.GroupNumber).ToHashSet();
                var n = 1;
                while (used.Contains(n)) n++;
                made = (new PanelGroup { Id = -n, PanelId = panel.Id, Panel = panel, GroupNumber = n }, new List<ElectricalReceiver>());
                pending[panel] = made;
            }
            rcv = made.Item2;
            return made.Item1;
        }
        List<ElectricalReceiver> ReceiversOf(PanelGroup group) =>
            after.TryGetValue(group, out var r) ? r : after[group] = group.Receivers.ToList();

        foreach (var move in moves)
        {
            var rcv = move.Receiver;
            var to = move.To;
            List<ElectricalReceiver> target;
            if (to is null && move.NewGroupIn is { } createdIn)
                to = GroupIn(createdIn, out target);
            else if (to is not null)
                target = ReceiversOf(to);
            else
            {
                checks.Add(new(CheckLevel.Error, zenmevel.avg.xf() + PlanLinker.PositionOf(rcv) + zenmevel.avg.xG(), move));
                continue;
            }
            if (ReferenceEquals(rcv.PanelGroup, to))
            {
                checks.Add(new(CheckLevel.Information, zenmevel.avg.xf() + PlanLinker.PositionOf(rcv) + zenmevel.avg.Vs() + rcv.Name + zenmevel.avg.xg() + to.GroupNumber + zenmevel.avg.xH(), move));
                continue;
            }
            var count = target.Count > 0 ? target[0].PhaseCount : 0;
            if (count != 0 && count != rcv.PhaseCount)
            {
                checks.Add(new(CheckLevel.Error, zenmevel.avg.xf() + PlanLinker.PositionOf(rcv) + zenmevel.avg.Vs() + rcv.Name + zenmevel.avg.vX() + (rcv.PhaseCount == 3 ? zenmevel.avg.VL() : zenmevel.avg.Vk()) + zenmevel.avg.xh() + to.GroupNumber + zenmevel.avg.M() + zenmevel.avg.jG() + (count == 3 ? zenmevel.avg.VL() : zenmevel.avg.Vk()) + zenmevel.avg.xI(), move));
                continue;
            }
            if (move.IsPartial)                                    //: split — the rest of rcv's quantity (q<sub>x</sub> − n) stay where they are and a ЭП with q<sub>x</sub> = n is added
            {
                int n = move.Count!.Value, rest = Math.Max(1, rcv.Quantity) - n;
                if (rcv.PanelGroup is { } src && ReceiversOf(src) is var srcRcv && srcRcv.IndexOf(rcv) is var i && i >= 0)
                    srcRcv[i] = rcv.CopyWith(rest, rcv.Id);        //: the source keeps the original receiver with the remaining quantity
                target.Add(rcv.CopyWith(n, -rcv.Id));              //: a new ЭП with q<sub>x</sub> = n in the target group
                checks.Add(new(CheckLevel.Information, zenmevel.avg.xf() + PlanLinker.PositionOf(rcv) + zenmevel.avg.Vs() + rcv.Name + zenmevel.avg.xi() + n + zenmevel.avg.xJ() + to.GroupNumber + zenmevel.avg.aB() + rest + zenmevel.avg.xj(), move));
                applicable.Add(move);
                continue;
            }
            if (rcv.PanelGroup is {} source)                       // removes the whole ЭП from its group
                ReceiversOf(source).Remove(rcv);
            target.Add(rcv);
            applicable.Add(move);
        }

        var engine = PanelTree.Build(all);
        var method = LoadMethod.Current;
        var groupDeltas = new List<GroupDelta>();
        //: existing groups whose consumption after the moves differs (in content) from what is in the plan
        foreach (var (group, remaining) in after)
        {
            if (remaining.Count == group.Receivers.Count && remaining.All(group.Receivers.Contains)) continue;
            var panel = all.FirstOrDefault(p => p.Groups.Contains(group)) ?? group.Panel;
            groupDeltas.Add(ComputeGroupDelta(panel, group, remaining, false, engine.MethodOf(panel, method)));
        }
        //: one new group per target panel that receives something
        foreach (var (panel, made) in pending)
            if (made.Item2.Count > 0)
                groupDeltas.Add(ComputeGroupDelta(panel, made.Item1, made.Item2, true, engine.MethodOf(panel, method)));

        foreach (var d in groupDeltas.Where(x => !x.BecomesEmpty))
        {
            var list = d.IsNew ? pending[d.Panel].Item2 : after[d.Group!];
            var socket = list.Any(r => PlanLinker.SymbolFor(r) == PlanSymbol.Socket);
            if (GroupTally.LightAndSockets(list))
                checks.Add(new(CheckLevel.Warning, zenmevel.avg.vV() + d.GroupNumber + zenmevel.avg.xK(), null));
            var breaker = d.Group?.BreakerType ?? BreakerType.CircuitBreaker;
            if (socket && breaker == BreakerType.CircuitBreaker && d.Panel.Earthing != EarthingSystem.TN_C)
                checks.Add(!d.IsNew && SocketProtection.HasSockets(d.Group)
                    ? new(CheckLevel.Warning, zenmevel.avg.vV() + d.GroupNumber + zenmevel.avg.xk(), null)
                    : new(CheckLevel.Information, zenmevel.avg.vV() + d.GroupNumber + zenmevel.avg.xL() + zenmevel.avg.xl() + zenmevel.avg.BH(), null));
            if (d.BreakerChanges || d.SectionChanges)              // the suggested breaker / section differs from what is in the plan — worth noting, not an error
                checks.Add(new(CheckLevel.Information, zenmevel.avg.vV() + d.GroupNumber + zenmevel.avg.xM() + A(d.BreakerBefore) + zenmevel.avg.xm() + A(d.BreakerAfter) + zenmevel.avg.xN() + A(d.SectionBefore) + zenmevel.avg.xm() + A(d.SectionAfter), null));
        }
        foreach (var d in groupDeltas.Where(d => d.BecomesEmpty))
            checks.Add(new(CheckLevel.Information, zenmevel.avg.vV() + d.GroupNumber + zenmevel.avg.xn(), null));

        var panelDeltas = new List<PanelDelta>();
        foreach (var p in groupDeltas.Select(d => d.Panel).Distinct())
        {
            double[] before = [p.PowerL1, p.PowerL2, p.PowerL3], afterLoad = (double[])before.Clone();
            var total = p.ThreePhaseSharePerPhaseKw; var totalAfter = total;
            foreach (var d in groupDeltas.Where(d => d.Panel == p))
            {
                var leg = d.IsNew ? SuggestLeg(p, afterLoad, pending[p].Item2) : d.Group!.Phase;
                Add(afterLoad, leg, -(d.IsNew ? 0 : d.KwBefore));
                Add(afterLoad, leg, d.KwAfter);
                if (leg == PhaseLeg.All) totalAfter += (d.KwAfter - (d.IsNew ? 0 : d.KwBefore)) / 3;
            }
            var delta = new PanelDelta(p, before[0], before[1], before[2], Imbalance(before, total), afterLoad[0], afterLoad[1], afterLoad[2], Imbalance(afterLoad, totalAfter), total, totalAfter);
            panelDeltas.Add(delta);
            var limit = PhaseImbalance.LimitPercent(p);
            if (p.IsThreePhase && delta.ImbAfter > limit && delta.ImbAfter > delta.ImbBefore + 0.5)
                checks.Add(new(CheckLevel.Warning, zenmevel.avg.vU() + p.Name + zenmevel.avg.xO() + delta.ImbBefore.ToString(zenmevel.avg.o()) + zenmevel.avg.xo() + delta.ImbAfter.ToString(zenmevel.avg.o()) + zenmevel.avg.xP() + limit.ToString(zenmevel.avg.o()) + zenmevel.avg.xp() + zenmevel.avg.xQ(), null));
        }

        return new(applicable, checks, groupDeltas, panelDeltas);

        // one group's consumption after the moves and the breaker / cable section a recalculation would pick for it
        static GroupDelta ComputeGroupDelta(Panel panel, PanelGroup group, List<ElectricalReceiver> after, bool isNew, CalculationMethod method)
        {
            var kwBefore = isNew ? 0 : group.CalculatedPowerKw;
            var curBefore = isNew ? 0 : group.CalculatedCurrentA;
            if (after.Count == 0)                                   // the whole content was moved away: the group would be left empty
                return new(panel, group.GroupNumber, isNew ? null : group, isNew, kwBefore, 0, curBefore, 0,
                    group.BreakerCurrentA, null,
                    group.CableSectionMm2, null,
                    group.VoltageDropPercent, null, true);
            var gp = new PanelGroup { Id = group.Id, GroupNumber = group.GroupNumber, Panel = panel, PanelId = panel.Id, BreakerType = group.BreakerType, BreakerPoles = after[0].PhaseCount >= 3 ? 3 : 1, BreakerCurve = group.BreakerCurve, CableType = group.CableType, CableSectionMm2 = group.CableSectionMm2, CableParallel = group.CableParallel, CableLengthM = group.CableLengthM, CableInstallation = group.CableInstallation, Phase = group.Phase };
            foreach (var r in after) gp.Receivers.Add(r);
            using var scope = LoadMethod.Use(method);                    //: the breaker / cable below come out of the load figure under the panel's calculation method
            var load = LoadMethod.Group(gp);
            gp.CalculatedPowerKw = load.CalculatedKw;
            gp.CalculatedCurrentA = load.CurrentA;
            var circuit = CircuitSelector.SelectForGroup(gp, BreakerSelector.Requirement(gp).MinRatingA);
            if (circuit.CableSectionMm2 is {} section) gp.CableSectionMm2 = section;   //: the voltage drop is taken with the section the selection picked
            var dropAfter = GroupLineCalculator.VoltageDropPercent(gp);
            return new(panel, group.GroupNumber, isNew ? null : group, isNew, kwBefore, load.CalculatedKw,
                curBefore, load.CurrentA,
                isNew ? null : group.BreakerCurrentA, circuit.BreakerCurrentA,
                isNew ? null : group.CableSectionMm2, circuit.CableSectionMm2,
                isNew ? null : group.VoltageDropPercent, dropAfter, false);
        }
    }

    /// <summary>Which leg the receivers should be on: spread across the three legs if any of them is three-phase; otherwise the leg that carries the least load.</summary>
    public static PhaseLeg SuggestLeg(Panel p, double[] load, IEnumerable<ElectricalReceiver> eps)
    {
        if (eps.Any(r => r.PhaseCount >= 3)) return PhaseLeg.All;
        var idx = load[0] <= load[1] && load[0] <= load[2] ? 0 : load[1] <= load[2] ? 1 : 2;
        return idx == 1 ? PhaseLeg.L2 : idx == 0 ? PhaseLeg.L1 : PhaseLeg.L3;
    }

    private static void Add(double[] d, PhaseLeg l, double kw)
    {
        switch (l)
        {
            case PhaseLeg.L1: d[0] += kw; break;
            case PhaseLeg.L2: d[1] += kw; break;
            case PhaseLeg.L3: d[2] += kw; break;
            case PhaseLeg.All: for (var i = 0; i < 3; i++) d[i] += kw / 3; break;
        }
    }

    private static double Imbalance(double[] l, double total) => PhaseImbalance.PercentByCurrent(l[0], l[1], l[2], total);

    private static string A(int? v) => v is {} x ? x + zenmevel.avg.nH() : zenmevel.avg.dQ();

    private static string A(double? v) => v is {} x ? x.ToString(zenmevel.avg.BM(), System.Globalization.CultureInfo.GetCultureInfo(zenmevel.avg.w())) : zenmevel.avg.dQ();
}
