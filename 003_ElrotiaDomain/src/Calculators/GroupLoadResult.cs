/*
 * Holds one switchboard group's load result. Reactive and apparent power are not stored; they are
 * recomputed on each read from CalculatedKw and PowerFactor.
 */
namespace Elrotia.Domain.Calculators;

/// <summary>
/// Результат электрического расчёта узла: установленная мощность (Pу), расчётная
/// (Pр, кВт), расчётный ток (A) и средний cos φ. Реактивная (кВар) и полная (кВА)
/// мощности производные — считаются <c>LoadCalculator.Reactive/Apparent</c>. Тип для
/// нагрузки группы щитка; для щита целиком — <see cref="PanelLoadResult"/>.
/// </summary>
public record GroupLoadResult(double InstalledKw, double CalculatedKw, double CurrentA, double PowerFactor = 1.0)
{
    /// <summary>
    /// PowerFactor defaults to 1.0 when the producer does not supply one.
    /// </summary>
    public double ReactiveKvar => LoadCalculator.Reactive(CalculatedKw, PowerFactor);
    public double ApparentKva => LoadCalculator.Apparent(CalculatedKw, PowerFactor);
}
