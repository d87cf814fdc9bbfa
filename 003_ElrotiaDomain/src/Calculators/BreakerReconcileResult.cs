namespace Elrotia.Domain.Calculators;

/// <summary>
/// Итог сверки номинала автомата с каталогом.
/// </summary>
public readonly record struct BreakerReconcileResult(int? BreakerCurrentA, bool Changed);
