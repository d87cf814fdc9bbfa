/*
 * Holds a snapshot of the three global settings the calculators read: mains voltage, design
 * settings and load method. Of takes the snapshot from a project, Current reads the live globals,
 * and Apply writes a snapshot back. Use applies a snapshot and returns a scope that restores the
 * previous one, so nested scopes must be disposed in reverse order.
 */
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Контекст расчётов — глобальные настройки, от которых зависят расчёты:
/// напряжение сети, настройки проектирования и метод расчёта нагрузок.
/// </summary>
public sealed record CalcContext(
    MainsVoltage Mains, DesignSettings Design, CalculationMethod Method = CalculationMethod.Sp040404)
{
    public static CalcContext Of(Project p) => new(p.MainsVoltage, p.Design, p.CalculationMethod);

    public static CalcContext Current => new(Models.Mains.Current,
        DesignSettings.Current, LoadMethod.Current);

    public void Apply()
    {
        Models.Mains.Current = Mains;
        DesignSettings.Current = Design;
        LoadMethod.Current = Method;
    }

    public IDisposable Use()
    {
        // The old state is captured before Apply; otherwise disposal would restore the new values.
        var previous = Current; Apply();
        return new RestoreScope(previous);
    }

    private sealed class RestoreScope(CalcContext previous) : IDisposable
    {
        private bool _done;
        /// <summary>
        /// The flag makes a second Dispose do nothing, so the earlier state is never reapplied over
        /// later changes.
        /// </summary>
        public void Dispose() { if (_done) return; _done = true; previous.Apply(); }
    }
}
