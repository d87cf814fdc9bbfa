using Elrotia.Domain.Models;
using Elrotia.Domain.Network;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Расчётный конвейер проекта: нагрузки групп и щитов, подбор аппаратов
/// и сечений, падения напряжения.
/// </summary>
public static class ProjectCalculator
{
    /// <summary>
    /// Пересчитывает проект на месте: нагрузки групп и щитов, подбор
    /// сечений и аппаратов, падения напряжения.
    /// </summary>
    /// <param name="project">Проект.</param>
    /// <param name="selectEquipment">Подбор сечений и номиналов аппаратов.</param>
    public static Result Recalculate(Project project, bool selectEquipment = true)
    {
        using var _ = CalcContext.Of(project).Use();
        return Recalculate(project.Panels, selectEquipment, project.Supply);
    }

    /// <summary>То же для заданного набора щитов.</summary>
    /// <param name="panels">Щиты (с группами и потребителями).</param>
    /// <param name="selectEquipment">Подбор сечений и аппаратов.</param>
    /// <param name="supply">Данные ввода, передаются подбору питающих линий.</param>
    public static Result Recalculate(IReadOnlyList<Panel> panels, bool selectEquipment = true,
        SupplyData? supply = null, IEnumerable<ElectricalReceiver>? allReceivers = null)
    {
        if (!CalcGate.Allowed)
            return new Result(new[] { new NetworkIssue("Расчёт недоступен.", null, null) }, 0,
                Array.Empty<(string Context, Exception Error)>());

        var loads = new HierarchicalLoads(panels, allReceivers);
        // Щиты, питаемые от каждой группы.
        foreach (var panel in panels)
            foreach (var group in panel.Groups)
                group.FedPanels = loads.Tree.FedBy(group).ToList();  // редактируемая копия

        int swapped = 0;
        var errors = new List<(string Context, Exception Error)>();

        // Шаг 1: однофазные группы трёхфазных щитов, рассчитываемых по РТМ.
        using (LoadMethod.Use(CalculationMethod.Rtm361832))
        foreach (var panel in panels.Where(p => p.IsThreePhase
                 && loads.MethodOf(p) == CalculationMethod.Rtm361832))
        {
            try
            {
                foreach (var group in panel.Groups.Where(g => g.PhaseCount == 1))
                    group.CalculatedPowerKw = LoadMethod.Group(group).CalculatedKw;
                PhaseBalancer.Balance(panel);
            }
            catch (Exception ex) { errors.Add(($"«{panel.Name}»", ex)); }
        }

        // Падения до щитов до пересчёта.
        var previousDrops = panels.ToDictionary(p => p, p => p.UpstreamVoltageDropPercent);

        // Шаг 2: нагрузки, аппараты и сечения групп, затем нагрузка щита.
        foreach (var panel in panels)
        {
            using var _ = LoadMethod.Use(loads.MethodOf(panel));
            foreach (var group in panel.Groups)
            {
                try { if (Size(group, loads, selectEquipment, panel.UpstreamVoltageDropPercent)) swapped++; }
                catch (Exception ex) { errors.Add(($"«{panel.Name}» гр.{group.GroupNumber}", ex)); }
            }
            try { ComputePanelLoad(panel, loads); }
            catch (Exception ex) { errors.Add(($"«{panel.Name}»: нагрузка щита", ex)); }
        }

        // Шаг 3: распределение по фазам — от листьев к корню.
        foreach (var panel in panels.OrderByDescending(p => loads.Tree.PathToRoot(p).Count))
            try { ComputePanel(panel, loads); }
            catch (Exception ex) { errors.Add(($"«{panel.Name}»", ex)); }

        // Шаг 4: аппарат и сечение линий к щитам — от листьев к корню.
        if (selectEquipment)
        {
            try
            {
                swapped += ProjectCalculator.SizePanels(panels, loads, supply);
            }
            catch (Exception ex) { errors.Add(("Расчёт ввода щитов", ex)); }
        }

        // Шаг 5: падение до щита — сумма падений линий на пути к корню.
        foreach (var panel in panels)
            panel.UpstreamVoltageDropPercent = DesignSettings.Current.CumulativeVoltageDrop
                ? loads.Tree.PathToRoot(panel).Sum(x => x.Item1.VoltageDropPercent.GetValueOrDefault())
                : 0;

        if (selectEquipment)
        {
            foreach (var panel in panels)
                if (!(Math.Abs(panel.UpstreamVoltageDropPercent - previousDrops[panel]) < 1e-6))
                using (LoadMethod.Use(loads.MethodOf(panel)))
                    // Группы с подбираемым кабелем подбираются заново по новому падению до щита.
                    foreach (var group in panel.Groups.Where(g => SelectCableSection(g, loads)
                                                                  && g.CalculatedCurrentA > 0))
                        try
                        {
                            if (SelectCableByBreaker(group, loads, panel.UpstreamVoltageDropPercent))
                                group.VoltageDropPercent = group is { CableLengthM: > 0, CableSectionMm2: > 0 }
                                        ? GroupLineCalculator.VoltageDropPercent(group)
                                        : null;
                        }
                        catch (Exception ex)
                        {
                            errors.Add(($"«{panel.Name}» гр.{group.GroupNumber} (пересчёт по падению)", ex));
                        }
        }

        return new Result(loads.Tree.Issues, swapped, errors);
    }

    /// <summary>
    /// Подбирается ли кабель группы: сечение автоматическое или не задано,
    /// и группа не питает щит.
    /// </summary>
    private static bool SelectCableSection(PanelGroup group, HierarchicalLoads loads)
        => (group.CableSectionAuto || group.CableSectionMm2 == null)
           && !loads.Tree.FeedsPanel(group);

    /// <summary>Подбирает автомат и кабель группы совместно с учётом падения до щита.</summary>
    private static bool SelectCableByBreaker(PanelGroup group, HierarchicalLoads loads,
        double upstreamDropPercent)
    {
        double minRating = loads.Requirement(group).MinRatingA;
        double targetRating = group.BreakerCurrentA is { } breaker && breaker + 1e-9 >= Math.Max(minRating,
                                  group.CalculatedCurrentA) ? breaker : minRating;
        var pick = CircuitSelector.SelectForGroup(group, targetRating, false, upstreamDropPercent);
        if (pick.BreakerCurrentA is not { } breakerA || pick.CableSectionMm2 is not { } section)
            return false;
        group.BreakerCurrentA = breakerA;
        group.CableSectionMm2 = section;
        group.CableParallel = Math.Max(1, pick.Parallel);
        group.CableSectionAuto = true;
        return true;
    }

    /// <summary>Аппарат и сечение линии группы.</summary>
    /// <param name="group">Группа.</param>
    /// <param name="loads">Нагрузки дерева.</param>
    /// <param name="selectEquipment">Выбор аппарата и сечения.</param>
    /// <param name="upstreamDropPercent">Падение напряжения до щита группы, %.</param>
    private static bool Size(PanelGroup group, HierarchicalLoads loads, bool selectEquipment,
        double upstreamDropPercent = 0)
    {
        if (LoadMethod.IsRtm && group.Receivers.Count > 0)
            group.BreakerPoles = group.PhaseCount == 3 ? 3 : 1;  // однополюсный — однофазная цепь
        var result = loads.Group(group);
        group.CalculatedPowerKw = result.CalculatedKw;
        group.CalculatedCurrentA = result.CurrentA;
        group.CalculatedPowerFactor = result.PowerFactor;
        if (result.CurrentA <= 0)
        {
            if (selectEquipment)
                group.BreakerCurrentA = null;
            group.VoltageDropPercent = null;
            return false;
        }

        bool changed = false;
        int? previousBreakerA = group.BreakerCurrentA;

        if (selectEquipment && SelectCableSection(group, loads) && SelectCableByBreaker(group, loads,
                upstreamDropPercent))
        {
            changed = previousBreakerA is not null && previousBreakerA != group.BreakerCurrentA;
        }
        else if (selectEquipment)
        {
            double? maximumALowerRating = group.CableSectionMm2 is { } selectedSection
                ? CableSelector.GetAllowedCurrent(selectedSection, group.BreakerPoles >= 3, false,
                    group.CableType, group.CableParallel, false)
                : null;
            var adjustment = CircuitSelector.ReconcileBreaker(
                group.BreakerCurrentA, result.CurrentA, maximumALowerRating,
                loads.Requirement(group).MinRatingA);
            changed = adjustment.Changed && group.BreakerCurrentA != null;
            group.BreakerCurrentA = adjustment.BreakerCurrentA;
            if (group.CableSectionMm2 == null)
                group.CableSectionMm2 = CableSelector.SelectSection(result.CurrentA,
                    group.BreakerPoles >= 3, false, group.CableType, group.CableParallel, false);
        }

        // Пересчёт падения по выбранному/заданному сечению
        group.VoltageDropPercent = group is { CableLengthM: > 0, CableSectionMm2: > 0 }
            ? GroupLineCalculator.VoltageDropPercent(group)
            : null;

        return changed;
    }

    /// <summary>
    /// Подбор аппарата и сечения линий, питающих щиты, от листьев к корню:
    /// автомат ввода щита, автомат питающей группы не ниже требования,
    /// автомата ввода и на две ступени выше автоматов групп щита; кабель
    /// не слабее автомата; затем подбор питающих линий с учётом данных ввода.
    /// </summary>
    private static int SizePanels(IReadOnlyList<Panel> panels, HierarchicalLoads loads, SupplyData? supply)
    {
        var tree = loads.Tree;
        int changed = 0;
        foreach (var panel in panels.OrderByDescending(p => tree.PathToRoot(p).Count))
        {
            if (panel.IncomingBreakerAuto)
                panel.IncomingBreakerCurrentA = panel.CalculatedCurrentA > 0
                    ? BreakerSelector.PickIncoming(panel, panel.IncomingBreakerCurve,
                        tree.ReceiversBelow(panel)).Item1 : null;
            if (tree.Parent(panel) is not { } parent || parent.Item1.CalculatedCurrentA <= 0)
                continue;
            var (group, parentPanel) = parent;
            // Нижнее допустимое значение: требование группы и номинал автомата ввода.
            double minRating = loads.Requirement(group).MinRatingA;
            if (panel.IncomingBreakerCurrentA is { } incomingA)
                minRating = Math.Max(minRating, incomingA);

            // Селективность: на две ступени выше наибольшего автомата групп щита.
            if (BreakerSelector.MaxGroupBreaker(panel) is { } childBreaker
                && ProtectionSelector.StepsAbove(childBreaker, 2) is { } one)
                minRating = Math.Max(minRating, one);

            // Автомат только увеличивается, уменьшать нельзя.
            bool replaceBreaker = group.BreakerCurrentA is not int oldA
                                   || oldA + 1e-9 < minRating;

            if (replaceBreaker)
            {
                if (ProtectionSelector.SelectRating(minRating) is not int newA)
                {
                    continue;
                }
                if (group.BreakerCurrentA is { } oldRating && oldRating != newA)
                    changed++;  // фактическая смена аппарата
                group.BreakerCurrentA = newA;
            }
            // Кабель должен выдерживать номинал автомата.
            if (group.BreakerCurrentA is { } currentA)
            {
                bool threePhase = group.BreakerPoles >= 3;
                double? allowedA = group.CableSectionMm2 is { } section
                    ? CableSelector.GetAllowedCurrent(section, threePhase, false,
                        group.CableType, group.CableParallel, false)
                    : null;
                if (allowedA is not { } allowed || allowed < currentA)
                {
                    double? minSection = CableSelector.SelectSection(currentA, threePhase, false,
                        group.CableType, group.CableParallel, false);
                    if (minSection is { } newSection && (group.CableSectionMm2 is not double oldSection
                                                          || newSection > oldSection))
                        group.CableSectionMm2 = newSection;
                }
            }
            // Падение в линии к щиту — методом щита, от которого она отходит.
            if (group.BreakerCurrentA is not null)
                using (LoadMethod.Use(loads.MethodOf(parentPanel)))
                    group.VoltageDropPercent = group is { CableLengthM: > 0, CableSectionMm2: > 0 }
                        ? GroupLineCalculator.VoltageDropPercent(group)
                        : null;
        }

        FeederSelector.Size(panels, tree, supply);
        return changed;
    }

    /// <summary>Нагрузка щита по методу расчёта, выбранному для него.</summary>
    private static void ComputePanelLoad(Panel panel, HierarchicalLoads loads)
    {
        var result = loads.Panel(panel);
        panel.CalculatedPowerKw = result.CalculatedKw;
        panel.CalculatedCurrentA = result.CurrentA;
        panel.SymmetricCurrentA = result.CurrentA;
        panel.CalculatedPowerFactor = result.PowerFactor;
    }

    /// <summary>Распределение групп трёхфазного щита по фазам.</summary>
    private static void ComputePanel(Panel panel, HierarchicalLoads loads)
    {
        if (!panel.IsThreePhase)
            return;
        if (loads.MethodOf(panel) != CalculationMethod.Rtm361832)
            PhaseBalancer.Balance(panel);
        else
            PhaseBalancer.FeedLines(panel);
        // Ток щита — по наиболее загруженной фазе, если ниже нет щитов, рассчитываемых по РТМ.
        if (DesignSettings.Current.PanelCurrentByMaxPhase
            && !loads.MethodsBelow(panel).Contains(CalculationMethod.Rtm361832))
            panel.CalculatedCurrentA = HierarchicalLoads.MaxPhaseCurrent(panel, panel.SymmetricCurrentA);
    }

    /// <summary>Итоги прогона: замечания дерева, число заменённых аппаратов и ошибки расчёта.</summary>
    public sealed record Result(
        IReadOnlyList<NetworkIssue> Issues,
        int BreakersReplaced,
        IReadOnlyList<(string Context, Exception Error)> Errors);
}
