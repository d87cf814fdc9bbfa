/*
 * A process-wide switch with its user message; the field is volatile so a change made on one
 * thread is seen by others, and it starts open.
 */
namespace Elrotia.Domain.Calculators;

/// <summary>
/// Шлюз доступа к расчётам. Закрыт — расчёты не выполняются.
/// </summary>
public static class CalcGate
{
    public const string Message = "Доступ к программе не подтверждён — расчёты не выполняются (OBVOVIO → «Ключ доступа»)";

    public static volatile bool Allowed = true;
}
