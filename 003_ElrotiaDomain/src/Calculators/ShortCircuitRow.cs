namespace Elrotia.Domain.Calculators;

/// Запись Ik1/«успеет ли cработать автомат»; ByGost — расчёт по схеме всего проекта с Rp (ГОСТ).
public sealed record ShortCircuitRow(int GroupNumber, string Breaker, string Cable,
    double? PathM, double? IkA, double? RequiredA, double? LmaxM, bool? Ok, bool ByGost = false);
