/*
 * Builds a flat list of Assumption rows recording where the load, cable, protection and
 * short-circuit calculations fall back to a default (ValueOrigin.Assumption) or lack a required
 * input (ValueOrigin.Missing). Collect first checks each non-empty group of each panel, then runs
 * panel-wide and project-wide checks, then builds a short-circuit network from the panels and
 * supply data to check supply parameters. The first Per overload turns a set of receivers into one
 * row naming them, and the second Per adds rows for HVAC motor sets. A HashSet of keys is passed
 * to both the group-level and panel-level HVAC passes, so a given receiver set is reported once.
 * Rows appear in the order the checks run.
 */
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Агрегатор assumptions — проекция инвариантов калькуляторов в секцию
/// «Сделано допущений».
/// </summary>
public static class AssumptionAudit
{
    /// <summary>
    /// Returns a new list on every call. When supply is null, a Missing "Сеть" row is always added,
    /// so the result is never empty in that case.
    /// </summary>
    public static IReadOnlyList<Assumption> Collect(IReadOnlyList<Panel> panels, SupplyData? supply = null)
    {
        var result = new List<Assumption>();
        // The tree is built once and answers which groups feed downstream panels and which
        // calculation method applies to a panel or its subtree.
        var tree = PanelTree.Build(panels);
        // defaultMethod is the fallback passed to MethodOf and MethodsBelow wherever a panel has
        // no method of its own.
        var defaultMethod = LoadMethod.Current;
        // anyantsThree becomes true once any group has positive length, section and breaker
        // current; category-14 receivers are collected across all groups and reported together at
        // project level further down.
        bool anyantsThree = false; var category14Receivers = new List<ElectricalReceiver>();
        // Each key is a category id plus the sorted receiver ids, so an HVAC set checked in a
        // group and again in a panel subtree produces only one row.
        var idleRows = new HashSet<string>();
        foreach (var panel in panels)
        foreach (var group in panel.Groups)
        {
            var prefix = $"{panel.Name} · ГР {group.GroupNumber}";
            var fedByPanel = tree.FeedsPanel(group);
            // A group with no receivers is kept when it feeds another panel, so its cable and
            // breaker checks still run.
            if (group.Receivers.Count == 0 && !fedByPanel) continue; // пустая группа
            // Under Rtm361832, ψ and cos φ are reported as assumed 1 only when neither the
            // receiver nor its category provides a value.
            if (tree.MethodOf(panel, defaultMethod) == CalculationMethod.Rtm361832)
            {
                Per(result, ValueOrigin.Assumption, prefix, "ψ", group.Receivers.Where(i => i.UtilizationFactor == null && i.Category?.DefaultUtilizationFactor is null), "ψ", "1");
                Per(result, ValueOrigin.Assumption, prefix, "cos φ", group.Receivers.Where(i => i.PowerFactor == null && i.Category?.DefaultPowerFactor is null), "cos φ", "1");
            }
            else
            {
                // Under the other method, ψ is flagged only for receivers without a category.
                Per(result, ValueOrigin.Assumption, prefix, "ψ", group.Receivers.Where(i => i.Category is null), "ψ", "1 (категория не указана)");
                category14Receivers.AddRange(group.Receivers.Where(i => i.Category?.Id == 14));
                // Feeder groups are skipped here because their downstream receivers are covered by
                // the panel-subtree pass after the loop.
                if (!fedByPanel) {
                    Per(result, idleRows, prefix, group.Receivers);
                }
                // In this branch, cos φ is flagged only for category 14 receivers that have no
                // explicit power factor.
                Per(result, ValueOrigin.Assumption, prefix, "cos φ", group.Receivers.Where(i => i.Category != null && i.PowerFactor == null && i.Category.Id == 14), "cos φ", "1");
            }
            // This check applies under both methods: a power factor of 0 or 1.2 is flagged, while
            // 1.0 passes.
            Per(result, ValueOrigin.Assumption, prefix, "cos φ", group.Receivers.Where(i => i.PowerFactor is double c && (c <= 0 || c > 1)), "cos φ", "1 (вне допустимого диапазона)");
            Per(result, ValueOrigin.Assumption, prefix, "ψ", group.Receivers.Where(i => i.EffectiveProtectionKind == ProtectionLoadKind.Motor && i.StartMultiplier is null), "ψ", "1");
            // Only a positive section is checked against the catalog; a null or non-positive
            // section produces a Missing row instead.
            if (group.CableSectionMm2 is double cs && cs > 0)
            {
                var catCable = CableCatalog.TryFind(group.CableType);
                // A non-blank cable type that the catalog does not recognise is reported; a blank
                // type falls back to the default without a row.
                if (catCable == null && !string.IsNullOrWhiteSpace(group.CableType))
                    result.Add(new(ValueOrigin.Assumption, prefix, "марка кабеля не найдена в справочнике",
                        "принята марка по умолчанию", $"марка «{group.CableType}» не распознана → металл по марке отключён"));
                var cable = catCable ?? CableCatalog.Find(null);
                var row = CableCatalog.GetRow(cable, cs);
                // A missing catalog row, or one whose resistance is not positive, adds an
                // assumption row.
                if (row is not { ResistanceOhmPerKm: > 0 })
                    result.Add(new(ValueOrigin.Assumption, prefix, "удельное сопротивление принято по эталону (20 °C)",
                        $"ρ источника: {CableCatalog.DefaultReactanceOhmPerKm:0.###} Ом/км", $"{cable.Name} {cs:0.0} мм²: строки нет в справочнике (металл по марке отключён)"));
            }
            else result.Add(new(ValueOrigin.Missing, prefix, "сечение кабеля не указано",
                "В ячейке прочерк", "Укажите сечение, выбрав марку кабеля, — рассчитаем по ПУЭ 1.9.7"));
            // A null, zero or negative length is reported as missing.
            if (!group.CableLengthM.HasValue || group.CableLengthM <= 0)
                result.Add(new(ValueOrigin.Missing, prefix, "длина кабеля не указана",
                    "В ячейке прочерк", "Укажите длину, чтобы учесть потери и провести проверку по напряжению"));
            // The series lookup runs only when a positive current is present and the breaker is
            // not an RCBO, because RCBOs are checked against the RCD catalog below.
            if (group.BreakerCurrentA is null or <= 0)
                result.Add(new(ValueOrigin.Missing, prefix, "номинал автомата группы не указан",
                    "В ячейке прочерк", "Укажите номинал защитного аппарата — без него кабель не выбирается и отключающий дифференциал не проверяется"));
            else if (group.BreakerType != BreakerType.RCBO && group.BreakerCurrentA is int gbn
                     && BreakerCatalog.Analog(gbn, group.BreakerPoles, group.BreakerCurve, panel.Equipment.GroupBreakersSeries) is null)
                result.Add(new(ValueOrigin.Missing, prefix, "автомата такого номинала нет в серии", "В ячейке прочерк",
                    BreakerNotInSeries(gbn, group.BreakerPoles, group.BreakerCurve)));
            // RCBOs are looked up with a 30 mA residual current; the message shows 4P for three or
            // more poles and 2P otherwise.
            if (group.BreakerType == BreakerType.RCBO && group.BreakerCurrentA is int rbn
                && RcdCatalog.Rcbo(rbn, group.BreakerPoles, group.BreakerCurve, 30) == null)
                result.Add(new(ValueOrigin.Missing, prefix, "УЗО-Д такого номинала нет в каталоге",
                    "В ячейке прочерк", $"В серии АВДТ нет {group.BreakerCurve}{rbn} в исполнении {(group.BreakerPoles >= 3 ? "4P" : "2P")}; выберите из ряда 16…63 А (I13 — по кабелю, шаг 4)"));
            // This check applies only when no RCD is chosen explicitly; the rating comes from
            // SocketProtection.RcdRatingA and is checked at 30 mA with 4 or 2 poles.
            if (group.BreakerType == BreakerType.RCDWithBreaker && group.RcdId == null
                && SocketProtection.RcdRatingA(group.BreakerCurrentA) is int rcdR
                && RcdCatalog.Rcd(rcdR, group.BreakerPoles >= 3 ? 4 : 2, 30) == null)
                result.Add(new(ValueOrigin.Missing, prefix, "расчётный УЗО не нашёлся в каталоге",
                    "В ячейке прочерк", RcdNotInCatalog(rcdR, group.BreakerPoles >= 3 ? 4 : 2, 30)));
            // This flag is used after the network is built to decide whether a network-level Ik
            // assumption is relevant.
            if (group.CableLengthM is > 0 && group.CableSectionMm2 is > 0 && group.BreakerCurrentA is > 0)
                anyantsThree = true;
        }
        // This HVAC pass covers panels whose whole subtree avoids Rtm361832, and it includes
        // receivers of downstream panels.
        foreach (var panel in panels.Where(p => tree.MethodsBelow(p, defaultMethod).All(m => m != CalculationMethod.Rtm361832)))
            Per(result, idleRows, panel.Name, tree.ReceiversBelow(panel));
        foreach (var panel in panels)
        {
            // Quantities are summed across the panel's groups. For example, two rows of 2
            // dishwashers give 4, which exceeds 3 and adds a row.
            var dishwashers = panel.Groups.SelectMany(g => g.Receivers)
                .Where(i => i.Category?.DemandTableType == DemandTableType.Table714_Dishwashers).ToList();
            if (dishwashers.Sum(i => i.Quantity) > 3)
                Per(result, ValueOrigin.Assumption, panel.Name, "ψ", dishwashers, "Кс по табл. 714", "посудомоечные машины: более 3 шт.");
        }
        // Category 32 receivers from all panels are reported in a single row.
        Per(result, ValueOrigin.Assumption, "Все щиты", "η", panels.SelectMany(p => p.Groups).SelectMany(g => g.Receivers).Where(i => i.Category?.Id == 32), "η", "1");
        // Distinct removes repeated receiver references before their names are listed.
        Per(result, ValueOrigin.Assumption, "Проект", "ψ", category14Receivers.Distinct(), "ψ", "1");
        foreach (var panel in panels)
        foreach (var r in panel.Rcds)
        {
            // Each panel RCD is checked using the rating and poles from CommonRcd and its own
            // residual current.
            if (CommonRcd.RatingA(panel, r) is int cr && RcdCatalog.Rcd(cr, CommonRcd.Poles(panel, r), r.ResidualMa) == null)
                result.Add(new(ValueOrigin.Missing, $"{panel.Name} / {r.Name}", "расчётный УЗО не нашёлся в каталоге",
                    "В ячейке прочерк", RcdNotInCatalog(cr, CommonRcd.Poles(panel, r), r.ResidualMa)));
        }
        // The incoming breaker is checked with 3 poles for a three-phase panel and 1 pole
        // otherwise.
        foreach (var panel in panels)
            if (panel.IncomingBreakerCurrentA is int bn
                && BreakerCatalog.Analog(bn, panel.IsThreePhase ? 3 : 1, panel.IncomingBreakerCurve, panel.Equipment.IncomingSeries) is null)
                result.Add(new(ValueOrigin.Missing, $"{panel.Name} / вводной автомат", "такого номинала нет в серии",
                    "В ячейке прочерк",
                    BreakerNotInSeries(bn, panel.IsThreePhase ? 3 : 1, panel.IncomingBreakerCurve)));
        // One row is added for each panel whose subtree reports more than one method; its text
        // depends on whether CoincidenceFactor is set.
        foreach (var panel in panels.Where(p => tree.MethodsBelow(p, defaultMethod).Count > 1))
            result.Add(panel.CoincidenceFactor == null
                ? new(ValueOrigin.Assumption, panel.Name, "коэффициент одновременности не задан", "Руководство 318/пр", "Деление на коэффициент занижает расчётный ток")
                : new(ValueOrigin.Assumption, panel.Name, "Ки не задан", "кВт без Ки", "Заполните Ки инсталлятора для ввода с двигателей / УПП"));
        var net = ScNetwork.Build(panels, supply);
        // Supply counts as known only when a source exists and at least one bus has an Ik3 value.
        var supplyKnown = net.Source != null && net.Buses.Values.Any(p2 => p2.Ik3Ka != null);
        if (anyantsThree && !supplyKnown)
            result.Add(new(ValueOrigin.Assumption, "Сеть", "режим Ik при фазных КЗ",
                "Ik3=Ik1, I2=Ik3·0,866, Ikп=Ik3", "Ik3 не задан; полный перечень допущений — во вкладке «Ток КЗ» в разделе «Допущения расчёта Ik:»"));
        // Bus notes come before source notes; notes with the same text are collapsed, keeping the
        // first.
        if (net.Source != null)
            foreach (var note in net.Buses.Values.SelectMany(p2 => p2.Notes).Concat(net.Source.Notes).GroupBy(n => n.Text).Select(g => g.First()))
                result.Add(new(note.Origin, "Ток КЗ", "", "", note.Text));
        // When a source exists, this adds a Missing row for each panel that has no
        // GroupBreakersIcnKa value but has a group with both a breaker current and receivers.
        if (net.Source != null)
            foreach (var panel in panels.Where(p3 => !p3.Equipment.GroupBreakersIcnKa.HasValue
                                                     && p3.Groups.Any(g => g.BreakerCurrentA.HasValue && g.Receivers.Count > 0)))
                result.Add(new(ValueOrigin.Missing, panel.Name, "щит не присоединён", "В ячейке прочерк",
                    "Укажите параметры кабеля отдельного ввода (комбинация длина + сечение + исполнение N(PE)) или снимите признак отдельного ввода"));
        if (supplyKnown) result.Add(new(ValueOrigin.Assumption, "Ток КЗ", "расчётные допущения Ik в оболочке",
            ScOptions.From(DesignSettings.Current).Text, "полный перечень — во вкладке «Ток КЗ»"));
        // A Missing row is added when there is no supply, or when there is neither a transformer
        // nor a source of kind IkAtIntakeKa; otherwise the transformer data is checked.
        if (supply is null || (supply.Transformer is null && supply.SourceKind != SourceKind.IkAtIntakeKa))
            result.Add(new(ValueOrigin.Missing, "Сеть", "режим Ik при фазных КЗ", "В ячейке прочерк", "Задайте узел присоединения во вкладке «Сеть и зоны» или вариант «Своя Ik между КЗ»"));
        else
        {
            if (supply.Transformer is { } sspec)
            {
                if (sspec.PkW is null)
                    result.Add(new(ValueOrigin.Missing, "Трансформатор", "потери Pк не заданы", "В ячейке прочерк", "Pк берётся из паспорта, а не из класса напряжения; подставьте паспортные потери"));
                if (string.IsNullOrWhiteSpace(sspec.Connection))
                    result.Add(new(ValueOrigin.Missing, "Трансформатор", "группа соединения обмоток не задана", "В ячейке прочерк", "Трехфазная некорректность (I17) в расчет принимается по схеме звезда/треугольник"));
                // The system-impedance row is added only when the source kind is Transformer, and
                // it is nested inside the transformer-present check.
                if (supply.SourceKind == SourceKind.Transformer)
                    result.Add(new(ValueOrigin.Assumption, "Сеть", "импеданс системы от мощности КЗ", "Sки = 250 MВА",
                        "принят на уровне 10 кВ; используется только если notice Ik имени отсутствует"));
            }
        }
        return result;
    }
    /// <summary>
    /// Builds the shared message text for a breaker rating that is not in the series, used for both
    /// group breakers and incoming breakers.
    /// </summary>
    private static string BreakerNotInSeries(int currentA, int poles, TripCurve curve)
        => $"В выпадающем списке «Номинал» текущей строки — {currentA} А, {poles}P, тип {curve}; такого номинала в каталоге нет" + "; выберите номинал из ряда или снимите серию оборудования";

    private static string RcdNotInCatalog(int ratingA, int poles, int residualMa)
        => $"Подобрано УЗО {ratingA} А, {poles}P, {residualMa} mA; точного исполнения в каталоге нет";

    /// <summary>
    /// Labels each receiver by its position when one is set and by its name otherwise, then removes
    /// duplicate labels. No row is added for an empty set. With more than three labels, only the
    /// first three are shown plus a count; for example, five labels give "a, b, c и ещё 2".
    /// </summary>
    private static void Per(List<Assumption> result, ValueOrigin origin, string target, string field, IEnumerable<ElectricalReceiver> items, string meaning, string fallback)
    {
        var list = items.Select(i => !string.IsNullOrWhiteSpace(i.Position) ? "поз. " + i.Position : i.Name).Distinct().ToList();
        if (list.Count == 0) return;
        var names = list.Count > 3 ? $"{string.Join(", ", list.Take(3))} и ещё {list.Count - 3}" : string.Join(", ", list);
        result.Add(new(origin, target + " (" + names + ")", field, meaning, fallback));
    }

    /// <summary>
    /// Handles receivers whose category uses table 710 (HVAC), grouped by category id; each group
    /// may add one row through the formatting overload.
    /// </summary>
    private static void Per(List<Assumption> result, HashSet<string> idleRows, string target, IEnumerable<ElectricalReceiver> items)
    {
        foreach (var grp in items.Where(i => i.Category?.DemandTableType == DemandTableType.Table710_HVAC).GroupBy(i => i.Category!.Id))
        {
            // A quantity below 1 counts as 1; for example, quantities 0 and 2 give a sum of 3.
            var summa = grp.Sum(i => System.Math.Max(1, i.Quantity));
            // Only sets with a total of 2 to 5 units are considered.
            if (summa < 2 || summa > 5) continue;
            // Only motor receivers above 30 kW are named in the row; without any, the set is
            // skipped.
            var idle = grp.Where(i => i.PowerKw > 30 && i.EffectiveProtectionKind == ProtectionLoadKind.Motor).ToList();
            if (idle.Count == 0) continue;
            // HashSet.Add returns false for a key already seen, so a repeated set produces no
            // second row.
            if (!idleRows.Add(grp.Key.ToString() + "|" + string.Join(",", grp.Select(i => i.Id).OrderBy(static x => x)))) continue;
            // Both factors use the same unit count; k comes from the category's demand factor and
            // f directly from table 710.
            var k = LoadCalculator.GetDemandFactor(grp.First().Category!, summa);
            var f = DemandTable710.Factor(summa, 100, true);
            Per(result, ValueOrigin.Assumption, target, "ψ", idle, $"ψ = {k:0.###} (kп по табл. 710 = {f:0.###})",
                "Idle по ГОСТ 30323 — одиночные двигатели > 30 кВт без коэффициента");
        }
    }
}
