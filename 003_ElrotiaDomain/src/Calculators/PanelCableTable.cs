/*
 * Builds a panel's cable and voltage-drop table with one row per non-empty group, in group-number
 * order. Each row combines the group's stored power and current with GroupLineCalculator results
 * for the farthest receiver, CableSelector ampacities and Mains voltages. The footnote is built
 * from the rows' norm labels and the active mains, with an extra remark for the Pue6 source.
 */
using System.Globalization;
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Таблица «Кабель и расчёт отклонения напряжения» щита,
/// по строке на группу — данные берутся из тех же расчётов, что таблица
/// распределения нагрузок (токи кабелей, длины и ΔU групп).
/// </summary>
public static class PanelCableTable
{
    /// <summary>Построить таблицу для объекта (только группы с потребителями).</summary>
    public static CableCalcTable Build(Panel panel)
    {
        var rows = panel.Groups
            .OrderBy(g => g.GroupNumber)
            .Where(g => g.Receivers.Count > 0)
            .Select(Row)
            .ToList();

        return new CableCalcTable
        {
            Title = "Расчет распределения нагрузок по щиту " + panel.Name
                + " (смоделировано в ПО Электрика)",
            Rows = rows,
            Footnote = CableCalcTable.BuildFootnote(
                rows.Select(r => r.Norm),
                [Mains.Current]) + (DesignSettings.Current.Ampacity == AmpacitySource.Pue6 ? " Сравните с ПУЭ-6." : ""),
        };
    }

    /// <summary>Строка таблицы для одной группы.</summary>
    public static CableCalcTableRow Row(PanelGroup g)
    {
        // A group counts as three-phase when it has at least three breaker poles or three phases.
        // This flag selects the ampacity column, the network label and the nominal voltage.
        var bal = g.BreakerPoles >= 3 || g.PhaseCount == 3;
        var cos = LoadCalculator.GetAveragePowerFactor(g.Receivers);
        // An average power factor outside the range (0, 1] is replaced by 0.85.
        if (cos <= 0 || cos > 1) cos = 0.85;

        var l = GroupLineCalculator.Calculate(g);
        var du = GroupLineCalculator.VoltageDropPercent(g);
        // Длина — до дальнего потребителя; ΔU, кабель и его длина относятся к ней же.
        var length = l?.MaxDu?.PathLengthM ?? g.CableLengthM;
        var laid = g.CableInstallation == InstallationMethod.Ground;
        // TableA is for a single cable, while AllowedA uses the parallel count. Both become 0 when
        // no section is set or no ampacity is found.
        var table = g.CableSectionMm2 is { } sec
            ? CableSelector.GetAllowedCurrent(sec, bal, false, g.CableType, 1, laid) ?? 0
            : 0;
        var effective = g.CableSectionMm2 is { } secP
            ? CableSelector.GetAllowedCurrent(secP, bal, false, g.CableType, g.CableParallel, laid) ?? 0
            : 0;

        // Наиболее удалённый потребитель группы.
        var far = l?.MaxDu;
        // The label uses the receiver's position, or its name when the position is null.
        var where = far != null ? "К" + (far.Receiver.Position ?? far.Receiver.Name) : "";

        var breaker = g.BreakerCurrentA
            .HasValue
                ? "Группа " + g.GroupNumber + " " + TripCurves.Letter(g.BreakerCurve) + g.BreakerCurrentA
                : "Группа " + g.GroupNumber;

        return new CableCalcTableRow
        {
            Line = $"{g.GroupNumber}: {breaker} {where}",
            PowerKw = g.CalculatedPowerKw,
            Cos = cos,
            CurrentA = g.CalculatedCurrentA,
            Network = bal ? $"3ф-{Mains.LineV():0}в" : $"1ф-{Mains.PhaseV():0}в",
            Mains = Mains.Current,
            Conditions = InstallationMethodText.Short(g.CableInstallation),
            LengthM = length,
            Cable = Cable(g),
            TableA = table,
            K = 1.0,
            AllowedA = effective,
            DuPercent = du,
            DuVolts = du is { } pct ? pct / 100.0 * Mains.NominalV(bal) : null,
            Norm = DesignSettings.Current.Ampacity switch
            {
                AmpacitySource.Pue6 => "ГОСТ 31996 (≈ ПУЭ-6)",
                AmpacitySource.Gost31996 => "ГОСТ 31996",
                _ => "ГОСТ 31996 по ГОСТ 32127",
            },
        };
    }

    /// <summary>Кабель группы: ВВГнг(А)-LS 5×16, для нескольких — 2 ВВГнг(А)-LS 3×185.</summary>
    public static string Cable(PanelGroup g)
    {
        // Uses five conductors for three or more poles and three otherwise. The section prints as
        // it is in ru-RU format, so 0.5 reads "0,5", 2.5 "2,5" and 16 "16".
        var wires = g.BreakerPoles >= 3 ? "5" : "3";
        var section = g.CableSectionMm2 is { } s
            ? s.ToString(Ru)
            : "?";
        return g.CableParallel <= 1
            ? $"{g.CableType} {wires}×{section}"
            : $"{g.CableParallel} {g.CableType} {wires}×{section} каждый";
    }

    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
}
