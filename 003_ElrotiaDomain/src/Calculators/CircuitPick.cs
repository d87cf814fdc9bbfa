namespace Elrotia.Domain.Calculators;

/// <summary>
/// Результат подбора для линии: номинал автомата, сечение кабеля, примечание
/// и число параллельных кабелей.
/// </summary>
public record struct CircuitPick(int? BreakerCurrentA, double? CableSectionMm2, string? Note, int Parallel = 1);
