/*
 * Splits a pool of electrical receivers into circuit groups. Three-phase receivers either get one
 * group each or are split by category and packed onto all legs. Single-phase receivers are first
 * balanced across three legs by power, and then each leg is split by category and packed by
 * current and receiver count.
 */
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <summary>Автоматическое распределение приёмников по группам.</summary>
public static class GroupAutoDistributor
{
    /// <summary>Авто-распределение приёмников по группам (LPT + компактировка + фаза).</summary>
    public static List<DistributedGroup> Distribute(IEnumerable<ElectricalReceiver> pool, AutoDistributeOptions opt)
    {
        var all = pool.ToList();
        var groups = new List<DistributedGroup>();

        // Only a PhaseCount of exactly 3 or 1 is picked up, so receivers with any other value end
        // up in no group.
        var threePhase = all.Where(r => r.PhaseCount == 3).ToList();
        var singlePhase = all.Where(r => r.PhaseCount == 1).ToList();

        // Обработка 3-фазных
        if (opt.ThreePhaseSeparate)
        {
            foreach (var r in threePhase)
            {
                groups.Add(new DistributedGroup(new List<ElectricalReceiver> { r }, PhaseLeg.All));
            }
        }
        else
        {
            var subs3 = SplitByCategory(threePhase, opt);
            foreach (var sub in subs3)
            {
                foreach (var chunk in Split(sub, opt))
                {
                    groups.Add(new DistributedGroup(chunk, PhaseLeg.All));
                }
            }
        }

        // Обработка 1-фазных (балансировка по фазам)
        var legs = new[] { PhaseLeg.L1, PhaseLeg.L2, PhaseLeg.L3 };
        var byLeg = new List<ElectricalReceiver>[]
        {
            new List<ElectricalReceiver>(),
            new List<ElectricalReceiver>(),
            new List<ElectricalReceiver>()
        };
        var load = new double[3];

        // Greedy balancing puts receivers in descending power order onto the leg with the smallest
        // running kW sum. For example, 5, 4, 3 and 2 kW go to L1, L2, L3 and then L3, giving
        // 5/4/5.
        foreach (var r in singlePhase.OrderByDescending(r => r.TotalPowerKw))
        {
            var idx = MinIdx(load);
            byLeg[idx].Add(r);
            load[idx] += r.TotalPowerKw;
        }

        for (int i = 0; i < 3; i++)
        {
            foreach (var sub in SplitByCategory(byLeg[i], opt))
            {
                foreach (var chunk in Split(sub, opt))
                {
                    groups.Add(new DistributedGroup(chunk, legs[i]));
                }
            }
        }

        return groups;
    }

    /// <summary>Разделяет список на подгруппы по категории (если включено).</summary>
    private static IEnumerable<List<ElectricalReceiver>> SplitByCategory(IEnumerable<ElectricalReceiver> items, AutoDistributeOptions opt)
    {
        if (!opt.SeparateByCategory)
        {
            // With category separation off, the whole input is a single sub-list even when it is
            // empty, and Split then returns no chunks for it.
            return new[] { items.ToList() };
        }
        return items.GroupBy(r => r.CategoryId).Select(g => g.ToList());
    }

    /// <summary>Компактировка группы: упаковка по макс. току и числу приёмников в группе.</summary>
    private static List<List<ElectricalReceiver>> Split(List<ElectricalReceiver> items, AutoDistributeOptions opt)
    {
        var result = new List<List<ElectricalReceiver>>();
        var current = new List<ElectricalReceiver>();
        double amps = 0;

        // Packing is next-fit in descending current order, which closes the open group when the
        // next receiver would break the count or current limit. For example, with a 16 A limit,
        // currents 10, 8 and 5 give [10] and [8, 5].
        foreach (var r in items.OrderByDescending(r => r.CurrentA))
        {
            var noSpace = current.Count >= opt.MaxReceiversPerGroup;
            // A receiver always joins an empty group, so one above the current limit sits alone
            // rather than being dropped.
            var tooMuchI = current.Count > 0 && (amps + r.CurrentA) > opt.MaxGroupCurrentA;
            if (noSpace || tooMuchI)
            {
                result.Add(current);
                current = new List<ElectricalReceiver>();
                amps = 0;
            }
            current.Add(r);
            amps += r.CurrentA;
        }

        if (current.Count > 0)
        {
            result.Add(current);
        }

        return result;
    }

    /// <summary>Индекс минимального элемента в массиве.</summary>
    private static int MinIdx(double[] a)
    {
        var k = 0;
        for (int i = 1; i < a.Length; i++)
        {
            // The strict less-than keeps the lower index on ties, so equal loads fill L1 before L2
            // and L3.
            if (a[i] < a[k])
            {
                k = i;
            }
        }
        return k;
    }
}
