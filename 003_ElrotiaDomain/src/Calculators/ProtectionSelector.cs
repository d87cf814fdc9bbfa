namespace Elrotia.Domain.Calculators;

/// <summary>
/// Стандартный ряд номинальных токов автоматических выключателей
/// от 6 до 1600 А.
/// </summary>
public static class ProtectionSelector
{
    /// <summary>Стандартный ряд.</summary>
    private static readonly int[] StandardCurrents =
    {
        6, 10, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400,
        500, 630, 800, 1000, 1250, 1600
    };

    /// <summary>Наибольший стандартный ток.</summary>
    public static int MaxCurrent => StandardCurrents[^1];

    /// <summary>
    /// Выбирает стандартный номинал автомата для заданного тока.
    /// </summary>
    /// <param name="minRequiredA">Нижнее допустимое значение, А.</param>
    /// <param name="maxAllowedA">Верхнее допустимое значение или <c>null</c>.</param>
    /// <returns>
    /// Ближайший стандартный ток (округление вверх), не меньше
    /// <paramref name="minRequiredA"/>; <c>null</c>, если он выше
    /// <paramref name="maxAllowedA"/> или превышает максимальное стандартное значение.
    /// </returns>
    public static int? SelectRating(double minRequiredA, double? maxAllowedA = null)
    {
        foreach (int current in StandardCurrents)
        {
            if (current + 1e-9 < minRequiredA)
                continue;

            return maxAllowedA is not null && current > maxAllowedA.Value ? null : current;
        }

        return null;
    }

    /// <summary>
    /// Выбирает номинал автомата для заданного расчётного тока группы.
    /// Номинал = расчётный ток × 1.1, округление вверх до ближайшего
    /// стандартного значения, не выше <paramref name="maxAllowedA"/>.
    /// </summary>
    /// <param name="calculatedCurrentA">Расчётный ток, А.</param>
    /// <param name="maxAllowedA">
    /// Верхнее допустимое значение или <c>null</c>.
    /// </param>
    /// <returns>
    /// Стандартный ток автомата или <c>null</c>, если он выше допустимого
    /// или максимального стандартного значения.
    /// </returns>
    public static int? SelectBreakerCurrent(double calculatedCurrentA, double? maxAllowedA = null)
        => calculatedCurrentA <= 0
            ? throw new ArgumentException(Messages.NominalCurrentMustBePositive, nameof(calculatedCurrentA))
            : SelectRating(calculatedCurrentA * 1.1, maxAllowedA);

    /// <summary>
    /// Расстояние в ступенях ряда: на сколько номиналов нижний автомат
    /// отличается от верхнего. Номинал не из ряда
    /// округляется до ступени выше.
    /// </summary>
    public static int StepsBetween(int upperA, int lowerA) => IndexOf(upperA) - IndexOf(lowerA);

    /// <summary>
    /// Номинал на <paramref name="steps"/> ступеней выше <paramref name="ratingA"/> по
    /// ряду. <c>null</c> — за пределами ряда.
    /// </summary>
    public static int? StepsAbove(int ratingA, int steps)
    {
        int index = IndexOf(ratingA) + steps;
        return index >= StandardCurrents.Length ? null : StandardCurrents[index];
    }

    private static int IndexOf(int ratingA)
    {
        for (int i = 0; i < StandardCurrents.Length; i++)
            if (StandardCurrents[i] >= ratingA)
                return i;
        return StandardCurrents.Length;
    }

    /// <summary>Полный список стандартных номиналов.</summary>
    public static IReadOnlyList<int> GetStandardCurrents() => StandardCurrents;
}
