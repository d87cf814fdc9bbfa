/*
 * Builds the per-group disconnection-check rows for a panel and picks the note printed under that
 * table. Build takes the panel's groups in group-number order, skips groups with no receivers, and
 * runs ShortCircuitCalculator.CheckGroup on each one. FootnoteFor then reads those rows together
 * with the optional bus point. It chooses a fixed note when the single-phase fault at the bus is
 * unknown, a table-method note when no row used GOST, or a composed GOST summary for the bus.
 * Title builds the table heading from the panel name.
 */
using System.Linq;
using Elrotia.Domain.Models;
using Elrotia.Domain.Calc.ShortCircuit;

namespace Elrotia.Domain.Calculators;

/// <summary>Таблица проверки отключения — присоединённая к щиту.</summary>
public static class ShortCircuitTable
{
    public const string Footnote =
        "ДОПУЩЕНИЕ (≈): Iк(1) = 0,8·U0·S / (1,5·ρ20·(1 + m)·L) — упрощённо (без трансформатора и "
        + "питающей линии щита, PE = фаза), ±20 %; по дереву участков — Σ L/S до самого удалённого ЭП. "
        + "Требование: Iк(1) ≥ 1,1·k·Iн (B 5, C 10, D 20) — отключение ≤ 0,4 с (ТКП 339-2022 п. 4.3.5.4). "
        + "Не проходит: больше сечение, короче линия, характеристика «B» или УЗО (ТКП 339 п. 8.7.4).";

    /// <summary>Подпись при однофазном КЗ, которое не определи́ть (тост 209).</summary>
    public const string Ik1UnknownNote =
        "Отключение при однофазном КЗ НЕ ПРОВЕРЕНО: по ТУ задан только Iк(3) на вводе, "
        + "Iк(1) не определяется (нулевой последовательности сети до ввода нет), упрощённая "
        + "оценка не применяется — сеть до ввода может быть длинной ВЛ. Задайте трансформатор "
        + "и линию до ввода («Электроснабжение»).";

    public static string Title(Panel p) => $"ЩИТ «{p.Name}» — ПРОВЕРКА ОТКЛЮЧЕНИЯ";

    /// <summary>Подпавал ниже таблицы; при однофазном КЗ, которое не определи́ть, — свой текст (тост 209).</summary>
    public static string FootnoteFor(IReadOnlyList<ShortCircuitRow> rows, ScPoint? bus, KudMethod kud, double uV)
    {
        // An unknown single-phase fault at the bus takes precedence over everything else,
        // including rows that were computed by GOST.
        if (bus is { Ik1Unknown: true }) return Ik1UnknownNote;
        // An empty row list also lands here, because Any returns false for it.
        if (!rows.Any(r => r.ByGost))
            return "Проверка ведётся по таблицам ТКП 339 — методике из свода правил 33-1 (не действует на территории РФ); в примечании — отключающая способность.";
        // With no bus point the GOST part is empty, so the result begins with spaces. A non-finite
        // Ta is shown as off-scale rather than as a number. The scale value from RequiredIcnKa is
        // used when it exists; otherwise the raw breaking current is shown.
        var gost = bus is null
            ? string.Empty
            : $"ГОСТ 28249 (360 В~): пиковый ударный ток Iп = √2·Iк(3)·Куд — "
              + $"{bus.Iud(kud, uV):F2} кА, тепловой импульс Bк = (Iп/2)²·(0,05 + Ta) — {Gost28249.Bk(bus.Ik3Max(uV), 0.05, bus.Ta):F4} кА²·с "
              + $"при Kуд {bus.Kud(kud):F2} и Ta = " + (double.IsFinite(bus.Ta) ? $"{bus.Ta * 1000:F2} ms" : "(нет на шкале)") + "; "
              + (Gost28249.RequiredIcnKa(bus.IkBreaking(uV)) is { } icf
                  ? $"отключающая способность выбранной защиты ≥ {icf:F2} кА (ближайшая на шкале)"
                  : $"отключающая способность выбранной защиты ≥ {bus.IkBreaking(uV):F2} кА")
              + " — §3 правил устройства электроустановок, 1998 г., с поправкой на напряжение "
              + "(410/360) — порог UВМ ~210 В и ударный ток sh=√3·кк·Iп-ост из 3.15 исключены)";
        // With a null bus, bus?.Opts.Text is null, and string concatenation turns it into empty
        // text.
        return gost + " " + bus?.Opts.Text + " "
               + (rows.Any(r => r is not null && r.IkA is not null && !r.ByGost) ? " Таблица в точке (ввод, 10 кА) не сверена с первоисточником — " + "см. ревью 18." : "");
    }

    public static List<ShortCircuitRow> Build(Panel panel, ScPoint? bus = null)
        => panel.Groups.OrderBy(g => g.GroupNumber).Where(g => g.Receivers.Count > 0)
                       .Select(g =>
    {
        // ik1 is kept for the row even when the check itself returns null.
        var check = ShortCircuitCalculator.CheckGroup(g, out var ik1, bus, panel.Name);
        // For example, group 3 with a 16 A breaker gives "№3 " plus the curve letter plus "16".
        // Without a rating the label is "№3 —".
        var breaker = g.BreakerCurrentA is { } a ? $"№{g.GroupNumber} {TripCurves.Letter(g.BreakerCurve)}{a}" : $"№{g.GroupNumber} —";
        // A null check gives a row with only the number, breaker and cable, and ByGost set to
        // false. A NaN maximum length becomes null.
        return check is null
            ? new(g.GroupNumber, breaker, PanelCableTable.Cable(g), null, null, null, null, null, false)
            : new ShortCircuitRow(g.GroupNumber, breaker, PanelCableTable.Cable(g), ik1, check.IkA, check.RequiredA, check.MaxLengthM is double.NaN ? null : (double?)check.MaxLengthM, check.Ok, check.ByGost);
    }).ToList();
}
