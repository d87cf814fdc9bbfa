using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Оформление одной линии группы: подбор выключателя и ПРОВОДА по одной цепочке —
/// номинал аппарата, сечение по Iдл, проверка ΔU и проверка срабатывания при КЗ.
/// <see cref="SelectForGroup"/> собирает параметры группы и передаёт их в общий подбор.
/// </summary>
public static class CircuitSelector
{
    /// <summary>
    /// Публичный подбор оформления линии: аппарат под I (или под minBreakerA), провод под его номинал
    /// с параллельностью; если ни один провод не покрывает — сечение не задаётся.
    /// Не мутирует группу — только выдаёт <see cref="CircuitPick"/>.
    /// </summary>
    public static CircuitPick Select(double calculatedCurrentA, bool threePhase,
        bool openInstall = false, string? cableMark = null, bool allowParallel = true,
        double? minBreakerA = null)
    {
        if (calculatedCurrentA <= 0)
            return new CircuitPick(null, null, "Нет расчётного тока — выбор не выполнялся.", 1);

        int? breaker = minBreakerA is double minBreaker
            ? ProtectionSelector.SelectRating(Math.Max(minBreaker, calculatedCurrentA), null)
            : ProtectionSelector.SelectBreakerCurrent(calculatedCurrentA, null);
        if (breaker is null)
            return new CircuitPick(null, null,
                $"I > {ProtectionSelector.MaxCurrent} А — ВРУ/СРУ, в оформление линии не включается.", 1);

        int maxParallel = allowParallel ? 6 : 1;
        var fit = FitWire(breaker.Value, threePhase, openInstall, cableMark, maxParallel);
        if (fit is (double section, int par))
        {
            string note = par <= 1
                ? "Провод подобран по Iдл."
                : $"Параллельных линий: {par} — провод подобран по Iдл.";
            return new CircuitPick(breaker, section, note, par);
        }

        var fitK = FitWire(calculatedCurrentA, threePhase, openInstall, cableMark, maxParallel);
        if (fitK is (double ks, int kp))
            return new CircuitPick(breaker, ks, "Провод подобран по Iрасч — защита требует превышения Iдл (ПУЭ 3.1.4).", kp);
        return new CircuitPick(breaker, null, "Требуется кабель большего сечения или параллельная прокладка.", 1);
    }

    /// <summary>
    /// Подбор с учётом падения напряжения и проверки КЗ: провод — от номинала выбранного аппарата.
    /// allowParallel: разрешить набор ветвей (до 6) при «провод не найден» (по умолчанию да —
    /// массовый подбор; в диалоге строки — нет: там автовыбор сбрасывает параллельность).
    /// </summary>
    public static CircuitPick Select(double calculatedCurrentA, bool threePhase,
        double powerKw, double lengthM, double cosPhi,
        bool openInstall = false, double duLimitPercent = 5.0,
        string? cableMark = null, bool allowParallel = true, double? minBreakerA = null,
        TripCurve? curve = null, Func<double, int, double>? duOf = null,
        Func<double, int, double>? lOverSOf = null)
    {
        CircuitPick pick = SelectByVoltageDrop(calculatedCurrentA, threePhase, powerKw, lengthM, cosPhi,
            openInstall, duLimitPercent, cableMark, allowParallel, minBreakerA, duOf);
        if (curve is null || lengthM <= 0 || pick.BreakerCurrentA is not int inom || pick.CableSectionMm2 is not double s0)
            return pick;

        // Материал жил — по каталогу марки, по умолчанию медь.
        ConductorMaterial material = CableCatalog.TryFind(cableMark)?.Material
                                     ?? ConductorMaterial.Copper;
        // КЗ-подбор по марке: кабель не уменьшается, а растёт — берётся наименьшее сечение
        // каталога марки выше выбранного, на котором проверка КЗ проходит.
        // lOverSOf — L/S по цепочке ветви; иначе — проверка по длине линии.
        bool Ok(double s) => lOverSOf is null
            ? ShortCircuitCalculator.Check(curve.Value, inom, lengthM, s, material, pick.Parallel).Ok
            : ShortCircuitCalculator.CheckPath(curve.Value, inom, lOverSOf(s, pick.Parallel), lengthM, material).Ok;
        if (Ok(s0))
            return pick;
        foreach (double s in CableSelector.GetAvailableSections(cableMark)
                                          .Where(s => s > s0 && s <= 240))
        {
            if (Ok(s))
            {
                pick.CableSectionMm2 = s;
                pick.Note = $"Сечение {s:0.###} мм² — КЗ 3-фаза/1-ф (0,9·Iкз ≥ пуск {curve}, {inom} А).";
                return pick;
            }
        }
        pick.Note += $" {(curve == TripCurve.B ? "Уставка В" : "Полный КЗ")} не проходит даже на максимальном сечении — в альбомные решения её нет.";
        return pick;
    }

    /// <summary>
    /// «Сохранить выбор»: полное оформление группы ОДНОЙ ЦЕПОЧКОЙ
    /// (Select + кабельный подбор, с ВЕТВЬЮ до 6 параллельных), а не два независимых подбора.
    /// </summary>
    public static CircuitPick SelectForGroup(PanelGroup g, double? minBreakerA,
        bool openInstall = false, double upstreamDuPercent = 0)
    {
        // Кабель — контур группы: 3 фазы либо однофазный.
        bool threePhase = g.BreakerPoles >= 3 || g.PhaseCount == 3;
        double cos = LoadCalculator.GetAveragePowerFactor(g.Receivers);
        // Если у группы есть цепочка участков — ΔU и L/S считаются по пути, а не по длине контура.
        var tree = GroupLineCalculator.Tree(g);
        Func<double, int, double>? duOf = null;
        Func<double, int, double>? lOverSOf = null;
        if (tree is not null)
        {
            duOf = (s, n) => GroupLineCalculator.Calculate(g, tree, s, n).MaxDu?.DuPercent ?? 0;
            lOverSOf = (s, n) => GroupLineCalculator.Calculate(g, tree, s, n).FarthestLoverS;
        }
        return Select(g.CalculatedCurrentA, threePhase,
            g.CalculatedPowerKw, g.CableLengthM ?? 0, cos,
            openInstall,
            Math.Max(0.1, DesignSettings.Current.DuLimit(g) - upstreamDuPercent),
            g.CableType, minBreakerA: minBreakerA, curve: g.BreakerCurve,
            duOf: duOf, lOverSOf: lOverSOf);
    }

    /// <summary>ΔU-подбор: провод под конкретную длину, при необходимости с параллельными ветвями.</summary>
    private static CircuitPick SelectByVoltageDrop(double calculatedCurrentA, bool threePhase, double powerKw,
        double lengthM, double cosPhi, bool openInstall, double duLimitPercent, string? cableMark,
        bool allowParallel, double? minBreakerA, Func<double, int, double>? duOf = null)
    {
        CircuitPick p = Select(calculatedCurrentA, threePhase, openInstall, cableMark, allowParallel, minBreakerA);
        if (p.BreakerCurrentA is not int inom || p.CableSectionMm2 is null || lengthM <= 0) return p;
        double cos = cosPhi > 0 && cosPhi <= 1 ? cosPhi : 0.85;
        // duOf: ΔU по цепочке ветви; иначе — по длине линии.
        double Du(double s, int n) => duOf?.Invoke(s, n)
            ?? LoadCalculator.CalculateVoltageDrop(powerKw, lengthM, s, cos, threePhase, cableMark, n);
        double s0 = p.CableSectionMm2.Value;
        int par0 = p.Parallel;
        if (Du(s0, par0) <= duLimitPercent) { p.Note += " ΔU по одному кабелю в норме."; return p; }

        // Если исходный провод защищён аппаратом — новый тоже должен держать номинал,
        // иначе достаточно расчётного тока.
        double allowed0 = CableSelector.GetAllowedCurrent(s0, threePhase, openInstall, cableMark, par0, false) ?? 0;
        double minAllowed = allowed0 >= inom ? inom : calculatedCurrentA;
        int maxParallel = allowParallel ? 6 : 1;
        IReadOnlyList<double> sections = CableSelector.GetAvailableSections(cableMark);
        (double s, int n)? fit = null;
        (double s, int n)? oversize = null;
        for (int branches = Math.Max(1, par0); branches <= maxParallel && fit is null; branches++)
        {
            foreach (double section in sections)
            {
                double? allowed = CableSelector.GetAllowedCurrent(section, threePhase, openInstall, cableMark, branches, false);
                if (allowed is null || allowed.Value < minAllowed || Du(section, branches) > duLimitPercent)
                    continue;
                if (section <= 240)
                {
                    fit = (section, branches);
                    break;
                }
                if (oversize is null || section * branches < oversize.Value.s * oversize.Value.n)
                    oversize = (section, branches);
            }
        }

        if ((fit ?? oversize) is (double chosen, int chosenN))
        {
            string note = chosenN <= par0
                ? $"Сечение увеличено по ΔU: {chosen:0.###} мм²."
                : $"По ΔU: {chosenN} параллельных линии {chosen:0.###} мм².";
            p.CableSectionMm2 = chosen;
            p.Parallel = chosenN;
            p.Note = note;
            return p;
        }

        double max = sections.Where(s => s <= 240).DefaultIfEmpty(sections[sections.Count - 1]).Max();
        p.CableSectionMm2 = max;
        p.Parallel = maxParallel;
        p.Note = $"ΔU = {Du(max, maxParallel):0.##}% > {duLimitPercent:0.##}% даже при {maxParallel}×{max:0.###} мм² — требуется иное решение.";
        return p;
    }

    /// <summary>Первое число параллельных кабелей, при котором сечение ≤ 240 мм²; иначе — вариант
    /// с наименьшим n·S сверх 240 мм²; null — сечение не подобрано.</summary>
    private static (double s, int par)? FitWire(double current, bool threePhase, bool openInstall,
        string? cableMark, int maxParallel)
    {
        (double s, int par)? oversize = null;
        for (int n = 1; n <= Math.Max(1, maxParallel); n++)
        {
            double? s = CableSelector.SelectSection(current, threePhase, openInstall, cableMark,
                parallel: n);
            if (s is null) continue;
            if (s is <= 240) return (s.Value, n);
            if (oversize is null || s.Value * n < oversize.Value.s * oversize.Value.par)
                oversize = (s.Value, n);
        }
        return oversize;
    }

    /// <summary>
    /// Согласование выключателя: текущий номинал сохраняется, если он не ниже требуемого
    /// (1,1·Iрасч, либо max(minBreakerA, Iрасч) при заданном minBreakerA) и не выше допустимого
    /// тока кабеля; иначе подбирается новый номинал.
    /// </summary>
    public static BreakerReconcileResult ReconcileBreaker(int? currentBreakerA, double calculatedCurrentA,
        double? cableAllowedCurrentA, double? minBreakerA = null)
    {
        if (calculatedCurrentA <= 0) return new BreakerReconcileResult(null, currentBreakerA.HasValue);

        double minBreaker = minBreakerA ?? calculatedCurrentA * 1.1;
        double need = Math.Max(minBreaker, calculatedCurrentA);
        if (currentBreakerA is int cur && cur + 1e-9 >= need
            && (cableAllowedCurrentA is null || cur <= cableAllowedCurrentA.Value))
        {
            return new BreakerReconcileResult(cur, false); // уже подходит — не трогаем
        }

        int? pick = ProtectionSelector.SelectRating(need, cableAllowedCurrentA);
        int? orig = currentBreakerA;
        return new BreakerReconcileResult(pick, pick != orig);
    }
}
