/*
 * Whole-panel counterpart of the group result, produced by LoadMethod.Node. Reactive and apparent
 * power are recomputed from CalculatedKw and PowerFactor on each read.
 */
namespace Elrotia.Domain.Calculators;

/// <summary>
/// Результат электрического расчёта щита целиком (узел, вводная, смежный щит):
/// установленная мощность, расчётная (кВт), расчётный ток (A) и средний cos φ.
/// </summary>
public record PanelLoadResult(double InstalledKw, double CalculatedKw, double CurrentA, double PowerFactor = 1.0)
{
    public double ReactiveKvar => LoadCalculator.Reactive(CalculatedKw, PowerFactor);
    public double ApparentKva => LoadCalculator.Apparent(CalculatedKw, PowerFactor);
}
