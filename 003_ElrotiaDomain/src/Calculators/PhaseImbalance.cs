using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Неравномерность токов по фазам с учётом смещённого фазного напряжения при
/// неравномерных нагрузках. Допустимая неравномерность — 30% на щите и 15% на
/// головном щите.
/// </summary>
public static class PhaseImbalance
{
    /// <summary>
    /// Допустимая неравномерность на щите, %.
    /// </summary>
    public const double PanelLimitPercent = 30;

    /// <summary>
    /// Допустимая неравномерность на головном щите, %.
    /// </summary>
    public const double HeadLimitPercent = 15;

    /// <summary>
    /// Неравномерность токов фаз (макс−мин)/макс в процентах.
    /// </summary>
    public static double Percent(double l1, double l2, double l3)
    {
        double max = Math.Max(l1, Math.Max(l2, l3));
        double min = Math.Min(l1, Math.Min(l2, l3));
        return max > 0 ? (max - min) / max * 100 : 0;
    }

    /// <summary>
    /// Фазный ток: симметричный ток, пересчитанный по весу мощности фазы
    /// относительно средней мощности фазы (см. <see cref="CurrentWeight"/>).
    /// </summary>
    public static double PhaseCurrent(double symmetricCurrentA, double phaseKw,
        double avgPhaseKw, double threePhaseShareKw)
    {
        return avgPhaseKw <= 0 || symmetricCurrentA <= 0
            ? 0
            : symmetricCurrentA / avgPhaseKw * CurrentWeight(phaseKw, threePhaseShareKw);
    }

    /// <summary>
    /// Весовой коэффициент мощности фазы: до трёхфазной доли мощность учитывается
    /// как есть, сверх неё — с поправкой на соотношение линейного и фазного напряжения.
    /// </summary>
    public static double CurrentWeight(double phaseKw, double threePhaseShareKw)
    {
        double pb = Math.Max(0.0, Math.Min(threePhaseShareKw, phaseKw));
        return pb + (phaseKw - pb) * Mains.LineKv / (Math.Sqrt(3) * Mains.PhaseKv);
    }

    /// <summary>
    /// Неравномерность токов фаз по току с учётом смещённого фазного напряжения.
    /// </summary>
    public static double PercentByCurrent(double l1, double l2, double l3, double threePhaseShareKw)
    {
        return Percent(CurrentWeight(l1, threePhaseShareKw),
            CurrentWeight(l2, threePhaseShareKw), CurrentWeight(l3, threePhaseShareKw));
    }

    /// <summary>
    /// Головной щит: главный, вторичный или распределительный —
    /// для него допустимая неравномерность 15%, иначе 30%.
    /// </summary>
    public static bool IsHead(Panel p)
    {
        return p.IsMain || p.Kind is PanelKind.Secondary or PanelKind.Distribution;
    }

    /// <summary>
    /// Допустимая неравномерность щита, %: для головного 15%, иначе 30%.
    /// </summary>
    public static double LimitPercent(Panel p)
    {
        return IsHead(p) ? HeadLimitPercent : PanelLimitPercent;
    }
}
