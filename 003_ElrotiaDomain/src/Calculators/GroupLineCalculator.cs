using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Линейный расчёт групп: древовидная сеть проводников, ΔU от источника до каждой розетки.
/// Если маршрут не задан — берётся звезда от щита (CableLengthM).
/// </summary>
public static class GroupLineCalculator
{
    /// <summary>
    /// Маршрут по умолчанию: звезда от щита до каждой розетки — магистраль CableLengthM и ответвления BranchLengthM.
    /// </summary>
    public static IReadOnlyList<LineSegment>? StarTree(PanelGroup g)
    {
        if (g.CableLengthM is not > 0) return null;
        if (!g.Receivers.Any(r => r.BranchLengthM is > 0)) return null;

        var tree = new List<LineSegment>();
        tree.Add(new LineSegment(1, null, g.CableLengthM.Value));
        int nextId = 2;
        foreach (var r in g.Receivers)
            tree.Add(new LineSegment(nextId++, 1, Math.Max(0.0, r.BranchLengthM ?? 0.0), null, r.Id));
        return tree;
    }

    /// <summary>Сеть группы для расчётов: сохранённый маршрут или звезда от щита; null — длин нет.</summary>
    public static IReadOnlyList<LineSegment>? Tree(PanelGroup g)
        => (g.RouteTree is { Count: > 0 } saved) ? saved : StarTree(g);

    /// <summary>ΔU% сети группы; null — длин нет.</summary>
    public static GroupLineResult? Calculate(PanelGroup g)
    {
        var tree = Tree(g);
        return tree is null ? null : Calculate(g, tree);
    }

    /// <summary>Длина пути от щита до каждой розетки (конечного приёмника) по дереву: Σ длин звеньев от корня.</summary>
    public static IReadOnlyDictionary<int, double> PathLengths(IReadOnlyList<LineSegment> tree)
    {
        var byId = tree.ToDictionary(s => s.Id);
        var paths = new Dictionary<int, double>();
        foreach (var leaf in tree.Where(s => s.ReceiverId is not null))
        {
            double len = 0.0;
            LineSegment? cur = leaf;
            while (cur is not null)
            {
                len += cur.LengthM;
                cur = cur.ParentId is int p && byId.TryGetValue(p, out var up) ? up : null;
            }
            int rid = leaf.ReceiverId!.Value;
            paths[rid] = paths.TryGetValue(rid, out var best) ? Math.Max(best, len) : len;
        }
        return paths;
    }

    /// <summary>
    /// ΔU% самой нагруженной линии группы (по маршруту/звезде).
    /// Единый источник для отчёта.
    /// </summary>
    public static double? VoltageDropPercent(PanelGroup g)
    {
        if (g.CableSectionMm2 is not > 0) return null;
        var r = Calculate(g);
        if (r?.MaxDu is { } worst) return worst.DuPercent;
        if (g.CableLengthM is not > 0) return null;
        // Без сети: cosφ группы — только при отсутствии приёмников и заданной мощности,
        // иначе средний cosφ приёмников.
        double pf = g.Receivers.Count == 0 && g.CalculatedPowerKw > 0 && g.CalculatedPowerFactor is > 0 and <= 1
            ? g.CalculatedPowerFactor
            : LoadCalculator.GetAveragePowerFactor(g.Receivers);
        return LoadCalculator.CalculateVoltageDrop(
            g.CalculatedPowerKw, g.CableLengthM.Value, g.CableSectionMm2.Value, pf,
            g.BreakerPoles >= 3 || g.PhaseCount == 3, g.CableType, g.CableParallel);
    }

    /// <summary>Суммарная длина кабеля группы: вся сеть маршрута/звезды; без сети — CableLengthM.</summary>
    public static double? CableLengthTotal(PanelGroup g)
    {
        var tree = Tree(g);
        if (tree is null) return g.CableLengthM;
        return tree.Sum(s => s.LengthM);
    }

    /// <summary>Длины схем из дерева маршрута: участки, питающие один приёмник, относятся к этому приёмнику;
    /// участки, питающие несколько приёмников, — к общей сумме. Без маршрута общая сумма — CableLengthM,
    /// а приёмнику — его BranchLengthM. При одном приёмнике — только «Всего».</summary>
    public static SchemeLengths SchemeSplit(PanelGroup g)
    {
        var room = new Dictionary<int, double?>();
        if (g.Receivers.Select(r => r.Id).Distinct().Count() <= 1)
            return new SchemeLengths(CableLengthTotal(g), room);

        double? total = g.CableLengthM;
        var tree = g.RouteTree;
        if (tree is { Count: > 0 })
        {
            var children = tree.Where(s => s.ParentId is not null)
                               .GroupBy(s => s.ParentId!.Value)
                               .ToDictionary(c => c.Key, c => c.ToList());
            var memo = new Dictionary<int, HashSet<int>>();

            static HashSet<int> Down(LineSegment b, Dictionary<int, HashSet<int>> m,
                                     Dictionary<int, List<LineSegment>> children)
            {
                if (m.TryGetValue(b.Id, out var cached)) return cached;
                var set = new HashSet<int>();
                if (b.ReceiverId is int own) set.Add(own);
                if (children.TryGetValue(b.Id, out var kids))
                    foreach (var k in kids) set.UnionWith(Down(k, m, children));
                return m[b.Id] = set;
            }

            double rest = 0.0;
            foreach (var seg in tree)
            {
                var desc = Down(seg, memo, children);
                if (desc.Count == 1)
                {
                    int rid = desc.First();
                    room[rid] = (room.TryGetValue(rid, out var rr) ? rr ?? 0.0 : 0.0) + seg.LengthM;
                }
                else rest += seg.LengthM;
            }
            total = rest;
        }
        foreach (var r in g.Receivers)
            if (!room.ContainsKey(r.Id))
                room[r.Id] = r.BranchLengthM is > 0 ? r.BranchLengthM : null;
        return new SchemeLengths(total, room);
    }

    /// <summary>ΔU по дереву группы: на каждом звене — расчётный ток приёмников ниже по дереву
    /// (копии приёмника на разных ветвях делят его количество); ΔU до приёмника — сумма по пути от щита.
    /// </summary>
    public static GroupLineResult Calculate(PanelGroup g, IReadOnlyList<LineSegment> tree, double? sectionOverride = null, int? parallelOverride = null)
    {
        bool ph3 = g.BreakerPoles >= 3 || g.PhaseCount == 3;
        double section = sectionOverride ?? g.CableSectionMm2 ?? 0;
        int par = Math.Max(1, parallelOverride ?? g.CableParallel);

        double pf = LoadCalculator.GetAveragePowerFactor(g.Receivers);
        if (pf <= 0 || pf > 1) pf = 0.85;

        var byId = tree.ToDictionary(s => s.Id);

        var children = tree.Where(s => s.ParentId is not null)
                           .GroupBy(s => s.ParentId!.Value)
                           .ToDictionary(c => c.Key, c => c.ToList());

        var receiversById = g.Receivers.GroupBy(r => r.Id).ToDictionary(k => k.Key, k => k.First());

        var instances = tree.Where(s => s.ReceiverId is not null)
                            .GroupBy(s => s.ReceiverId!.Value)
                            .ToDictionary(c => c.Key, c => c.Count());
        var downstream = new Dictionary<int, Dictionary<int, int>>();
        Dictionary<int, int> Down(LineSegment b)
        {
            if (downstream.TryGetValue(b.Id, out var cached)) return cached;
            var map = new Dictionary<int, int>();
            if (b.ReceiverId is int own && receiversById.ContainsKey(own)) map[own] = 1;
            if (children.TryGetValue(b.Id, out var kids))
                foreach (var k in kids)
                    foreach (var kv in Down(k))
                        map[kv.Key] = (map.TryGetValue(kv.Key, out var cur) ? cur : 0) + kv.Value;
            downstream[b.Id] = map;
            return map;
        }

        ElectricalReceiver Scaled(int rid, int copies)
        {
            var src = receiversById[rid];
            int planned = instances.TryGetValue(rid, out var n) ? n : 1;
            if (copies >= planned) return src;
            int qty = Math.Max(1, (int)Math.Round(Math.Max(1, src.Quantity) * (double)copies / planned));
            return new ElectricalReceiver
            {
                Id = src.Id, Name = src.Name, Position = src.Position, PowerKw = src.PowerKw,
                Quantity = qty, PhaseCount = src.PhaseCount, PowerFactor = src.PowerFactor,
                UtilizationFactor = src.UtilizationFactor, OperatingMode = src.OperatingMode,
                DutyCyclePercent = src.DutyCyclePercent, Category = src.Category, CategoryId = src.CategoryId,
                ProtectionKind = src.ProtectionKind, StartMultiplier = src.StartMultiplier,
                IsReserve = src.IsReserve, ShutOffInFire = src.ShutOffInFire
            };
        }

        // Iб звена = расчётный ток приёмников ниже по дереву.
        // Корневое звено, несущее все приёмники целиком, — расчётный ток группы.
        double NominalBranchCurrent(LineSegment b)
        {
            var map = Down(b);
            if (map.Count == 0) return 0;
            bool full = map.All(k => k.Value >= (instances.TryGetValue(k.Key, out var p) ? p : 1));
            if (b.ParentId is null && full && map.Count == receiversById.Count) return g.CalculatedCurrentA;
            var recs = map.Select(kv => Scaled(kv.Key, kv.Value)).ToList();
            if (recs.Count == 1) return recs[0].CurrentA;
            var sub = new PanelGroup { BreakerPoles = g.BreakerPoles };
            foreach (var r in recs) sub.Receivers.Add(r);
            return LoadMethod.Group(sub).CurrentA;
        }

        // ΔU% каждого звена по его току и сопротивлению кабеля; параллельно — вклад звена в путь КЗ.
        var du = new Dictionary<int, double>();
        var short_ = new Dictionary<int, double>();
        foreach (var s in tree)
        {
            double sec = s.SectionMm2 ?? section;
            if (sec <= 0 || s.LengthM <= 0) { du[s.Id] = 0; short_[s.Id] = 0; continue; }
            var (R, X) = CableCatalog.GetImpedance(g.CableType, sec);
            du[s.Id] = LoadCalculator.VoltageDropPercentByCurrent(NominalBranchCurrent(s), s.LengthM, R, X,
                pf, ph3, par);
            short_[s.Id] = s.LengthM / (sec * ShortCircuitCalculator.Ksec(sec) * ShortCircuitCalculator.Kpar(par));
        }

        var drops = new List<ReceiverDrop>();
        double maxSkz = 0;
        foreach (var s in tree.Where(s => s.ReceiverId is not null))
        {
            if (!receiversById.TryGetValue(s.ReceiverId!.Value, out var r)) continue;
            double duSum = 0, len = 0, skz = 0;
            for (LineSegment? cur = s; cur is not null; cur = cur.ParentId is int p && byId.TryGetValue(p, out var up) ? up : null)
            {
                duSum += du[cur.Id];
                len += cur.LengthM;
                skz += short_[cur.Id];
            }
            drops.Add(new ReceiverDrop(r, duSum, len));
            maxSkz = Math.Max(maxSkz, skz);
        }
        var maxDu = drops.OrderByDescending(d => d.DuPercent).FirstOrDefault();
        return new GroupLineResult(drops, maxDu, tree.Sum(s => s.LengthM), maxSkz, IsTree: true);
    }
}
