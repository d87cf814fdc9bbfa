/*
 * Computes the neutral current from three phase currents. Negative inputs and a negative radicand
 * are clamped to zero, so equal currents give 0 and currents of 10, 0, 0 give 10.
 */
namespace Elrotia.Domain.Calculators;

/// <summary>Ток по нулевому проводу 0.4 кВ: In = √(Ia²+Ib²+Ic² − Ia·Ib − Ib·Ic − Ia·Ic).</summary>
public static class NeutralCurrentCalculator
{
    public static double Calculate(double ia, double ib, double ic)
    {
        ia = Math.Max(0, ia);
        ib = Math.Max(0, ib);
        ic = Math.Max(0, ic);
        var inner = ia * ia + ib * ib + ic * ic - ia * ib - ib * ic - ia * ic;
        return Math.Sqrt(Math.Max(0, inner));
    }
}
