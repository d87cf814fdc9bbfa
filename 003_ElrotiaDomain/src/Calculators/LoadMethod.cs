/*
 * Routes load calculations either to the classic LoadCalculator or to the RTM form builder,
 * according to one process-wide static method setting. Use switches that setting and returns a
 * scope whose Dispose restores the previous value, so a calculation can run under another method
 * and then revert. Group passes a panel group's receivers to Node, which either delegates to the
 * classic calculator or builds an RTM form and reads its total row.
 */
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Глобальный переключатель метода расчёта электрических нагрузок: узел/щит — <see cref="PanelLoadResult"/>,
/// группа щитка — <see cref="GroupLoadResult"/>.
/// </summary>
public static class LoadMethod
{
    /// <summary>Активный метод расчёта.</summary>
    public static CalculationMethod Current { get; set; }

    /// <summary>Включён метод РТМ 36.18.32.</summary>
    public static bool IsRtm => Current == CalculationMethod.Rtm361832;

    /// <summary>
    /// Переключает метод на время расчёта и возвращает ранее активный — восстановить в finally
    /// (синхронные расчёты; не потокобезопасно под конкуренцию, как и прежний глобальный статик).
    /// </summary>
    public static IDisposable Use(CalculationMethod method)
    {
        // The previous method is captured before switching, so nested Use calls unwind in reverse
        // order as each scope is disposed.
        var prev = Current;
        Current = method;
        return new Scope(prev);
    }

    private sealed class Scope(CalculationMethod prev) : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            // Repeated Dispose calls are ignored, so the restore happens once and cannot overwrite
            // a setting made after it.
            if (_done)
            {
                return;
            }
            _done = true;
            Current = prev;
        }
    }

    /// <summary>
    /// Суммарный итог узла по списку электроприёмников.
    /// Классика — <see cref="LoadCalculator"/>; РТМ — <see cref="RtmFormBuilder"/>.
    /// Фаза приёмника опциональна.
    /// </summary>
    public static PanelLoadResult Node(IReadOnlyList<ElectricalReceiver> receivers, bool threePhase,
        double? installedKw = null, Func<ElectricalReceiver, PhaseLeg>? phaseOf = null)
    {
        if (!IsRtm)
        {
            return LoadCalculator.CalculateReceivers(receivers, threePhase, installedKw, false);
        }
        // In RTM mode an explicit installedKw takes precedence over the sum of the receivers'
        // powers.
        var pu = installedKw ?? receivers.Sum(b => b.TotalPowerKw);
        if (receivers.Count == 0)
        {
            return new PanelLoadResult(0, 0, 0, 1);
        }
        var t = RtmFormBuilder.Build("", receivers, false, threePhase, phaseOf).Total;
        // Power factor is Pp/Sp from the RTM total, falling back to 1.0 when Sp is zero; for
        // example, Pp 8 and Sp 10 give 0.8.
        return new PanelLoadResult(pu, t.Pp, t.Ip, t.Sp > 0 ? t.Pp / t.Sp : 1.0);
    }

    /// <summary>
    /// Расчёт одной группы щитка (узел = группа).
    /// </summary>
    public static GroupLoadResult Group(PanelGroup g)
    {
        if (!IsRtm)
        {
            return LoadCalculator.CalculateGroup(g);
        }
        if (g.Receivers.Count == 0)
        {
            return new GroupLoadResult(0, 0, 0, 1);
        }
        // Трёхфазная группа — по числу полюсов автомата или числу фаз.
        var t = Node(g.Receivers.ToList(), g.BreakerPoles >= 3 || g.PhaseCount == 3, g.InstalledPowerKw);
        return new GroupLoadResult(t.InstalledKw, t.CalculatedKw, t.CurrentA, t.PowerFactor);
    }
}
