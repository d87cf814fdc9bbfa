using System.Collections.Generic;

namespace Elrotia.Domain.Calc.ShortCircuit;

/// <summary>
/// Промежуточная модель расчёта КЗ, сконструированная в формате книги КЗ
/// (табл. 1 — элементы схемы; табл. 2 — сводная; формулы метода
/// симметричных составляющих), — источник для DOCX-отчёта и его
/// проверки на совпадение с примерами. Сборка в <see cref="ShortCircuitReportBuilder"/>
/// не меняет результаты расчётов, только представляет их по структуре книги.
/// </summary>
public sealed record ScCalcElement(string Name, string Data, string Basis, Zc
    Z1, Zc? Z0, Zc Z1Min, Zc? Z0Min);

/// <summary>Точка расчёта (n1…, К1…): цепочка элементов + формулы.</summary>
public sealed record ScCalcPoint(string Title, string Panel, int Depth,
    IReadOnlyList<ScCalcElement> Elements,
    Zc Z1Max, Zc? Z0Max, Zc Z1Min, Zc? Z0Min,
    IReadOnlyList<string> Formulas, IReadOnlyList<string> Notes,
    string Conclusion);

public sealed record ScCalcDocument(
    string Title,
    IReadOnlyList<string> Source,
    IReadOnlyList<string> Method,
    IReadOnlyList<ScRow> Brief,
    IReadOnlyList<ScCalcPoint> Points,
    IReadOnlyList<string> Notes);
