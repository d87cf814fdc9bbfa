namespace Elrotia.Domain.Reference;

/// <summary>
/// Справочная строка коэффициента спроса K_c в функции числа ЭО: упорядоченные по возрастанию
/// диапазоны числа ЭО со значениями. Внутри диапазона – значение диапазона, между диапазонами –
/// линейная интерполяция по числу ЭО, ниже первого и выше последнего – значение крайнего.
/// Признак интерполированного значения – <see cref="IsInterpolated"/>.
/// </summary>
public sealed class DemandRanges
{
    public DemandRanges(
        string source,
        params (int Min, int Max, double Value)[] ranges)
    {
        if (ranges.Length == 0)
        {
            throw new ArgumentException(
                Rr.DemandRanges_DemandRanges_Диапазоны_отсутствуют, nameof(ranges));
        }

        for (var i = 0; i < ranges.Length; i++)
        {
            if (ranges[i].Max < ranges[i].Min
                || (i > 0 && ranges[i].Min <= ranges[i - 1].Max))
            {
                throw new ArgumentException(
                    source + Rr.DemandRanges_DemandRanges_Диапазоны_числа_ЭО_по_, nameof(ranges));
            }
        }

        Source = source;
        Ranges = ranges;
    }

    public string Source { get; }

    /// Диапазоны числа ЭО по возрастанию, без перекрытий, со значениями.
    public IReadOnlyList<(int Min, int Max, double Value)> Ranges { get; }

    /// Коэффициент спроса K_c этой строки для числа ЭО <paramref name="n"/>.
    public double Factor(int n)
    {
        // не выше начала первого диапазона – значение первого
        if (n <= Ranges[0].Min)
        {
            return Ranges[0].Value;
        }

        for (var i = 0; i < Ranges.Count; i++)
        {
            var r = Ranges[i];
            if (n <= r.Max && n >= r.Min)
            {
                return r.Value;                                 // внутри диапазона
            }

            if (n < r.Min)
            {
                var prev = Ranges[i - 1];
                var t = (double)(n - prev.Max) / (r.Min - prev.Max);

                return prev.Value + (t * (r.Value - prev.Value));
            }
        }

        return Ranges[Ranges.Count - 1].Value;                  // выше последнего диапазона
    }

    /// <c>true</c>, если число <paramref name="n"/> лежит между началами первого и последнего
    /// диапазонов и не попадает ни в один диапазон, т. е. значение получено интерполяцией.
    public bool IsInterpolated(int n)
    {
        // вне интервала между началами первого и последнего диапазонов интерполяции нет
        if (n > Ranges[0].Min && n < Ranges[Ranges.Count - 1].Min)
        {
            return !Ranges.Any(r => n <= r.Max && n >= r.Min);
        }

        return false;
    }

    /// <summary>Строка из столбцов таблицы: каждое число ЭО со значением становится диапазоном из
    /// одного числа; столбцы без значения пропускаются.
    /// </summary>
    public static DemandRanges FromColumns(
        string source,
        int[] counts,
        double?[] values) =>
        new(
            source,
            counts.Zip(values, (n, v) => (Count: n, Value: v))
                .Where(x => x.Value.HasValue)
                .Select(x => (x.Count, x.Count, x.Value!.Value))
                .ToArray());
}
