using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Распределение однофазных групп по фазам L1..L3: жадное заполнение наименее
/// нагруженной фазы, с закреплением однофазных групп одного УЗО на одной фазе —
/// такие группы неразделимы в шине и питаются одной фазой. Группы с режимом
/// <see cref="PhaseLeg.All"/> («=») в распределении не участвуют.
/// </summary>
public static class PhaseBalancer
{
    public static void Balance(Panel panel)
    {
        // Трёхфазные группы («=») в распределении не участвуют
        foreach (var g in panel.Groups.Where(e => Phases(e) == 3))
        {
            g.Phase = PhaseLeg.All;
        }

        // Начальная загрузка фаз — по трёхфазным группам; далее однофазные
        // добавляются одна за другой, и на каждую загрузка уже отражает добавленное.
        var fixl = panel.Legs(e => e.Phase == PhaseLeg.All);
        double l1 = fixl.L1, l2 = fixl.L2, l3 = fixl.L3;

        // Однофазные группы, делящие одно однофазное УЗО, образуют единый узел
        // размещения: группам одного УЗО запрещено находиться на разных фазах.
        var units = new List<List<PanelGroup>>();
        var index = new Dictionary<int, List<PanelGroup>>();

        foreach (var g in panel.Groups.Where(e => Phases(e) == 1))
        {
            if (g.RcdId is int id
                && panel.Rcds.FirstOrDefault(b => b.Id == id) is PanelRcd rcd
                && rcd.OnePhase
                && panel.Groups.Where(b => b.RcdId == id).All(b => Phases(b) <= 1 && b.BreakerPoles < 3))
            {
                if (!index.TryGetValue(id, out var unit))
                {
                    index[id] = unit = [];
                    units.Add(unit);
                }
                unit.Add(g);
            }
            else
            {
                units.Add([g]);
            }
        }

        foreach (var unit in units.OrderByDescending(e => e.Sum(c => c.CalculatedPowerKw)))
        {
            double kw = unit.Sum(e => e.CalculatedPowerKw);
            PhaseLeg phase;
            if (l1 <= l2 && l1 <= l3) { phase = PhaseLeg.L1; l1 += kw; }
            else if (l2 <= l1 && l2 <= l3) { phase = PhaseLeg.L2; l2 += kw; }
            else { phase = PhaseLeg.L3; l3 += kw; }

            foreach (var g in unit)
            {
                g.Phase = phase;
            }
        }

        foreach (var g in panel.Groups.Where(e => Phases(e) == 0))
        {
            g.Phase = PhaseLeg.None;
        }
    }

    /// <summary>
    /// Эффективное число фаз группы: явный режим, иначе — по факту потребителей.
    /// </summary>
    public static int Phases(PanelGroup g)
    {
        if (g.PhaseCount != 0)
        {
            return g.PhaseCount;
        }

        // Группа без потребителей считается нагруженной, только если у неё
        // есть расчётная мощность.
        if (g.Receivers.Count > 0 || g.CalculatedPowerKw > 0)
        {
            return g.BreakerPoles >= 3 ? 3 : 1;
        }

        return 0;
    }

    /// <summary>
    /// Трёхфазные линии без потребителей — «внешние» линии ABC: вводы от
    /// нижестоящих щитов и проходящие присоединения. Им назначается режим
    /// <see cref="PhaseLeg.All"/>.
    /// </summary>
    public static void FeedLines(Panel panel)
    {
        foreach (var g in panel.Groups.Where(e => e.Receivers.Count == 0 && Phases(e) == 3))
        {
            g.Phase = PhaseLeg.All;
        }
    }
}
