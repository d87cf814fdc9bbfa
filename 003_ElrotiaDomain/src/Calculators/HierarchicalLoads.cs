/*
 * Computes loads over a tree of panels, where every panel or panel-feeding group is a node whose
 * load covers all receivers below it. The constructor builds the PanelTree and indexes each
 * receiver found in a panel's groups to that group and panel; project-level receivers passed
 * separately are merged into a node by their PanelId or PanelGroupId. A node is split by the
 * calculation method of each receiver's panel. When both methods occur, it becomes a mixed node:
 * the larger part plus the coincidence factor times the smaller one. Otherwise the node is
 * calculated with its own panel's method.
 */
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Нагрузки по дереву щитов: узел (щит или питающая группа) считается по всем приёмникам ниже него
/// методом своего щита; узел с приёмниками обоих методов — смешанный (большая часть + Ку·меньшая).
/// </summary>
public sealed class HierarchicalLoads
{
    /// <summary>Смешанный узел: части по Кс и по РТМ, Ку к меньшей части и итог.</summary>
    public sealed record MixedNode(PanelLoadResult Kc, PanelLoadResult Rtm, double? Coincidence,
        PanelLoadResult Total, string Line)
    {
        /// <summary>
        /// Ties count as Kc being larger, the same choice Mixed makes when ordering the two parts.
        /// </summary>
        public bool KcIsLarger => Kc.CalculatedKw >= Rtm.CalculatedKw;
    }

    /// <summary>
    /// Project-level receivers, copied once; a null argument becomes an empty list.
    /// </summary>
    private readonly IReadOnlyList<ElectricalReceiver> _receivers;
    private readonly CalculationMethod _method;
    /// <summary>
    /// Keyed by reference identity, so receivers that compare equal by value still resolve to their
    /// own group; TryAdd keeps the first group and panel if one object appears twice.
    /// </summary>
    private readonly Dictionary<ElectricalReceiver, (PanelGroup Group, Panel Owner)> _home = new(ReferenceEqualityComparer.Instance);

    public PanelTree Tree { get; }

    public HierarchicalLoads(IReadOnlyList<Panel> panels, IEnumerable<ElectricalReceiver>? receivers,
        CalculationMethod? method = null)
    {
        Tree = PanelTree.Build(panels);
        _receivers = receivers?.ToList() ?? [];
        // The default method is read from LoadMethod.Current once, at construction, and later
        // changes to it are not seen by this instance.
        _method = method ?? LoadMethod.Current;
        foreach (var p in panels)
            foreach (var g in p.Groups)
                foreach (var r in g.Receivers)
                    _home.TryAdd(r, (g, p));
    }

    public CalculationMethod MethodOf(Panel p) => Tree.MethodOf(p, _method);

    public CalculationMethod NodeMethod(Panel p) => MethodOf(p);

    public CalculationMethod NodeMethod(PanelGroup g) => Tree.Owner(g) is { } p ? MethodOf(p) : _method;

    public IReadOnlyList<CalculationMethod> MethodsBelow(Panel p) => Tree.MethodsBelow(p, _method);

    /// <summary>
    /// A group counts as three-phase if it has a breaker with 3 or more poles, a phase count of 3,
    /// or any panel it feeds is three-phase.
    /// </summary>
    public bool IsThreePhase(PanelGroup g)
        => g.BreakerPoles >= 3 || g.PhaseCount == 3 || Tree.FedBy(g).Any(p => p.IsThreePhase);

    /// <summary>Приёмники щита и всех щитов ниже; приёмники проекта добавляются по щиту.</summary>
    public List<ElectricalReceiver> NodeReceivers(Panel p)
    {
        // The set of ids includes the panel itself, so project receivers assigned directly to it
        // are picked up.
        var ids = Tree.Descendants(p).Append(p).Select(x => x.Id).ToHashSet();
        return Merge(Tree.ReceiversBelow(p), r => r.PanelId is int id && ids.Contains(id));
    }

    /// <summary>Приёмники группы; группа, питающая щиты, — приёмники под ними.</summary>
    public List<ElectricalReceiver> NodeReceivers(PanelGroup g)
    {
        var ids = Tree.FedBy(g).SelectMany(p => Tree.Descendants(p).Append(p)).Select(x => x.Id).ToHashSet();
        // A project receiver joins when it names this group, or any panel the group feeds or any
        // panel below those.
        return Merge(Tree.ReceiversBelow(g), r => r.PanelGroupId == g.Id || r.PanelId is int id && ids.Contains(id));
    }

    private List<ElectricalReceiver> Merge(IEnumerable<ElectricalReceiver> below, Func<ElectricalReceiver, bool> more)
    {
        // Duplicate references coming from the tree are dropped first.
        var list = below.Distinct(ReferenceEqualityComparer.Instance).Cast<ElectricalReceiver>().ToList();
        var ids = list.Where(r => r.Id != 0).Select(r => r.Id).ToHashSet();
        // A project receiver is skipped when its nonzero Id is already present or the list already
        // contains it; receivers with Id 0 are matched only by list.Contains.
        list.AddRange(_receivers.Where(r => more(r) && !(r.Id != 0 && ids.Contains(r.Id)) && !list.Contains(r)));
        return list;
    }

    /// <summary>Фаза приёмника на вводе: фаза его группы, у однофазного щита — фаза питающей группы.</summary>
    public PhaseLeg PhaseOf(ElectricalReceiver r)
    {
        if (r.PhaseCount >= 3) return PhaseLeg.All;
        // A receiver not found in any panel group falls back to the phase of its own PanelGroup,
        // or None.
        if (!_home.TryGetValue(r, out var at)) return r.PanelGroup?.Phase ?? PhaseLeg.None;
        // Climbs from a single-phase panel to the group that feeds it until a three-phase owner is
        // reached, at most 32 steps. Example: a receiver in a single-phase panel fed from group
        // phase L2 of a three-phase panel gets L2.
        for (int depth = 0; depth < 32 && !at.Owner.IsThreePhase && Tree.Parent(at.Owner) is { } up; depth++)
            at = up;
        return at.Group.Phase;
    }

    private CalculationMethod MethodOfReceiver(ElectricalReceiver r)
        => _home.TryGetValue(r, out var at) ? MethodOf(at.Owner)
            : Tree.Panels.FirstOrDefault(p => p.Id == r.PanelId) is { } p ? MethodOf(p) : _method;

    /// <summary>Приёмники щита по методам: справочный (Кс) и линейный (РТМ).</summary>
    public (IReadOnlyList<ElectricalReceiver> St, IReadOnlyList<ElectricalReceiver> Line) PartReceivers(Panel p)
        => Split(NodeReceivers(p));

    private (IReadOnlyList<ElectricalReceiver>, IReadOnlyList<ElectricalReceiver>) Split(List<ElectricalReceiver> all)
    {
        // Only Rtm361832 goes to the line part; every other method counts as the reference (Kc)
        // part. Except also removes duplicates from that part.
        var line = all.Where(r => MethodOfReceiver(r) == CalculationMethod.Rtm361832).ToList();
        return (all.Except(line).ToList(), line);
    }

    public MixedNode? Mixed(Panel p) => Mixed(NodeReceivers(p), p.IsThreePhase, Tree.InCatering(p), p.CoincidenceFactor);

    public MixedNode? Mixed(PanelGroup g)
    {
        // Only groups that feed a panel can be mixed nodes.
        if (!Tree.FeedsPanel(g)) return null;
        var fed = Tree.FedBy(g);
        var owner = Tree.Owner(g);
        // The coincidence factor comes from the first fed panel that has one, otherwise from the
        // group's owner panel.
        return Mixed(NodeReceivers(g), IsThreePhase(g), fed.Any(Tree.InCatering),
            fed.Select(p => p.CoincidenceFactor).FirstOrDefault(k => k != null) ?? owner?.CoincidenceFactor);
    }

    private MixedNode? Mixed(List<ElectricalReceiver> all, bool threePhase, bool catering, double? ku)
    {
        var (st, line) = Split(all);
        // A node needs receivers of both methods to be mixed; otherwise callers fall back to a
        // single-method calculation.
        if (st.Count == 0 || line.Count == 0) return null;
        var kc = LoadCalculator.CalculateReceivers(st, threePhase, null, catering);
        var rt = RtmFormBuilder.Build("", line, false, threePhase, PhaseOf).Total;
        // The power factor is Pp/Sp, or 1 when Sp is zero; installed power is the sum of
        // TotalPowerKw.
        var rtm = new PanelLoadResult(line.Sum(r => r.TotalPowerKw), rt.Pp, rt.Ip, rt.Sp > 0 ? rt.Pp / rt.Sp : 1.0);
        var (big, small) = kc.CalculatedKw >= rtm.CalculatedKw ? (kc, rtm) : (rtm, kc);
        double k = ku ?? 1.0;
        // Example: Kc part 40 kW, RTM part 25 kW, factor 0.8 gives P = 40 + 0.8·25 = 60 kW; a null
        // factor acts as 1. Reactive power is combined the same way.
        double p = big.CalculatedKw + k * small.CalculatedKw, q = big.ReactiveKvar + k * small.ReactiveKvar;
        double s = Math.Sqrt(p * p + q * q), pf = s > 0 ? p / s : 1.0;
        // The current is zero when P is not positive, so CalculateCurrent is only called with a
        // positive power.
        var total = new PanelLoadResult(kc.InstalledKw + rtm.InstalledKw, p, p > 0 ? LoadCalculator.CalculateCurrent(p, pf, threePhase) : 0, pf);
        string line0 = $"Pр = {big.CalculatedKw:0.##} ({(ReferenceEquals(big, kc) ? "Кс" : "РТМ")}) + {k:0.##}·{small.CalculatedKw:0.##} ({(ReferenceEquals(big, kc) ? "РТМ" : "Кс")}) кВт";
        return new MixedNode(kc, rtm, ku, total, line0);
    }

    /// <summary>Нагрузка щита его методом по всем приёмникам ниже.</summary>
    public PanelLoadResult Panel(Panel p)
    {
        // A mixed result takes precedence over the panel's own method.
        if (Mixed(p) is { } mx) return mx.Total;
        var rcv = NodeReceivers(p);
        if (MethodOf(p) != CalculationMethod.Rtm361832)
            return LoadCalculator.CalculateReceivers(rcv, p.IsThreePhase, null, Tree.InCatering(p));
        using (LoadMethod.Use(CalculationMethod.Rtm361832))
            return LoadMethod.Node(rcv, p.IsThreePhase, null, PhaseOf);
    }

    /// <summary>Нагрузка группы; группа, питающая щиты, — как узел приёмников ниже.</summary>
    public GroupLoadResult Group(PanelGroup g)
    {
        if (Mixed(g) is { } mx) return Of(mx.Total);
        var method = NodeMethod(g);
        // This scope covers the rest of the method, including the plain group calculation.
        using var _ = LoadMethod.Use(method);
        // A group that feeds no panel is calculated as an ordinary group line.
        if (!Tree.FeedsPanel(g)) return LoadMethod.Group(g);
        var rcv = NodeReceivers(g);
        return Of(method == CalculationMethod.Rtm361832
            ? LoadMethod.Node(rcv, IsThreePhase(g), null, PhaseOf)
            : LoadCalculator.CalculateReceivers(rcv, IsThreePhase(g), null, Tree.FedBy(g).Any(Tree.InCatering)));
    }

    private static GroupLoadResult Of(PanelLoadResult r) => new(r.InstalledKw, r.CalculatedKw, r.CurrentA, r.PowerFactor);

    /// <summary>
    /// The requirement uses every receiver below the group, together with the group's stored
    /// current and breaker curve.
    /// </summary>
    public BreakerRequirement Requirement(PanelGroup g)
        => BreakerSelector.Requirement(Tree.ReceiversBelow(g).ToList(), g.CalculatedCurrentA, g.BreakerCurve);

    /// <summary>Ток щита по наиболее загруженной фазе; без нагрузки фаз — симметричный.</summary>
    public static double MaxPhaseCurrent(Panel panel, double symmetricA)
    {
        var l = panel.Legs();
        double avg = (l.L1 + l.L2 + l.L3) / 3;
        // Zero or negative average leg power means no phase data, so the symmetric current is
        // returned unchanged.
        if (avg <= 0) return symmetricA;
        return new[] { l.L1, l.L2, l.L3 }.Max(x => PhaseImbalance.PhaseCurrent(symmetricA, x, avg, l.ThreePhase));
    }
}
