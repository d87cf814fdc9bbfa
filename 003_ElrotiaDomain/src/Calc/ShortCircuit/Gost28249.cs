/*
 * Provides complex impedance arithmetic and the standard low-voltage fault formulas built on it.
 * With the source side in mΩ (SystemBySk gives U²/Sk × 1e3, so 400 V at 200 MVA gives j0.8 mΩ) and
 * the cable impedances added, Ik3 and Ik1 return kA. Ta and Kud feed the peak current Iud, and Ta
 * with a clearing time feeds the thermal impulse Bk. RequiredIcnKa maps a fault current onto the
 * rated breaking-capacity series.
 */
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calc.ShortCircuit;

/// <summary>
/// Complex impedance R + jX with its magnitude.
/// </summary>
public readonly record struct Zc(double R, double X)
{
    /// <summary>
    /// Magnitude |Z| = √(R² + X²); for example, 3 + j4 gives 5.
    /// </summary>
    public double Abs => Math.Sqrt(R * R + X * X);
    public static readonly Zc Zero = new(0, 0);
    public static Zc operator +(Zc a, Zc b) => new(a.R + b.R, a.X + b.X);
    /// <summary>
    /// Only scalar-on-the-left multiplication is defined, which is why expressions are written as 2
    /// * z1.
    /// </summary>
    public static Zc operator *(double k, Zc a) => new(k * a.R, k * a.X);
    public static Zc operator /(Zc a, double k) => new(a.R / k, a.X / k);
    public override string ToString() => $"{R:0.0##}+j{X:0.0##}";
}

/// <summary>Short-circuit quantities for low-voltage networks: source impedance, fault currents, shock coefficient and thermal impulse.</summary>
public static class Gost28249
{
    /// <summary>
    /// Nominal LV line voltage in volts, also the default uV of the current formulas.
    /// </summary>
    public const double Uav = 400;
    /// <summary>
    /// Angular frequency at 50 Hz, about 314.16 rad/s, used for Ta = X/(ωR).
    /// </summary>
    public const double Omega = 2 * Math.PI * 50;
    public const double HeatingApprox = 1.5;

    /// <summary>Arc resistance at the transformer bus by transformer rating (250–2500 kVA); null outside the range.</summary>
    public static double? ArcResistanceAtTransformer(double snKva) =>
        snKva is < 250 - 1e-6 or > 2500 + 1e-6 ? null : (((double, double)[])[(250, 15), (Uav, 10), (630, 7), (1000, 5), (1600, 4), (2500, 3)]).Aggregate(15.0, (r, e) => snKva >= e.Item1 - 1e-6 ? e.Item2 : r);

    /// <summary>Average voltage of the HV network for a nominal voltage, kV.</summary>
    public static double AverageHvKv(double uNomKv) => uNomKv switch
    {
        >= 5.5 and <= 6.6 => 6.3, >= 9.5 and <= 11 => 10.5, >= 19 and <= 22 => 20, >= 33 and <= 38.5 => 37,
        _ => uNomKv * 1.05,
    };

    /// <summary>System reactance referred to the LV side from the short-circuit power of the source.</summary>
    public static Zc SystemBySk(double skMva, double uLowV = 400) =>
        new(0, uLowV * uLowV / (skMva * 1e6) * 1e3);

    /// <summary>System reactance referred to the LV side from the HV fault current.</summary>
    public static Zc SystemByIkHv(double ikHvKa, double uAvHvKv, double uLowV = 400) =>
        SystemBySk(Math.Sqrt(3) * uAvHvKv * ikHvKa, uLowV);

    /// <summary>Three-phase fault current.</summary>
    public static double Ik3(Zc z1, double uV = 400) =>
        !(z1.Abs > 0) ? double.PositiveInfinity : uV / (Math.Sqrt(3) * z1.Abs);

    /// <summary>Single-phase earth fault current from the positive- and zero-sequence impedances.</summary>
    public static double Ik1(Zc z1, Zc z0, double uV = 400)
    {
        // Positive-sequence impedance counts twice, once for the outgoing path and once for the
        // return path. For example, Z1 = Z0 = 10 + j10 gives zd = 30 + j30, |zd| ≈ 42.43, and Ik1
        // ≈ 692.8 / 42.43 ≈ 16.3 kA.
        var zd = 2 * z1 + z0;
        // The negated test also catches NaN, so a zero or undefined impedance returns infinity
        // instead of throwing.
        return !(zd.Abs > 0) ? double.PositiveInfinity : Math.Sqrt(3) * uV / zd.Abs;
    }

    /// <summary>Line-to-line fault current (≈0.87 of the three-phase current).</summary>
    public static double Ik2(double ik3) => Math.Sqrt(3) / 2 * ik3;

    /// <summary>Decay time constant of the aperiodic component Ta = X/(ω·R).</summary>
    public static double Ta(Zc z1) => !(z1.R > 0) ? double.PositiveInfinity : z1.X / (Omega * z1.R);

    /// <summary>
    /// Shock coefficient by the chosen method: from the impedance angle and Ta, by IEC 60909 (1.02 + 0.98·e^(−3R/X)),
    /// or a fixed 1.0 (1.1 at the transformer bus).
    /// </summary>
    public static double Kud(Zc z1, KudMethod m = KudMethod.Gost28249, bool atTransformerBus = false) => (z1.X <= 0, m) switch
    {
        (_, KudMethod.Sn040401) => atTransformerBus ? 1.1 : 1.0,
        (_, KudMethod.Iec60909) => !(z1.X > 0) ? 1.02 : Math.Min(2.0, 1.02 + 0.98 * Math.Exp(-3 * z1.R / z1.X)),
        (true, _) => 1.0,
        (_, _) when z1.R <= 0 => 2.0,
        _ => 1 + Math.Sin(Math.Atan2(z1.X, z1.R)) * Math.Exp(-(0.01 * (Math.PI / 2 + Math.Atan2(z1.X, z1.R)) / Math.PI) / Ta(z1)),
    };

    /// <summary>Ascending series of rated breaking capacities, kA; the required one is the smallest not below the fault current.
    /// Null when the fault current exceeds the highest rating.</summary>
    public static readonly double[] StandardIcnKa = [1.5, 3, 4.5, 6, 10, 20];
    /// <summary>
    /// Casting to double? makes FirstOrDefault return null rather than 0 when nothing fits. For
    /// example, 7 kA gives 10, and 25 kA gives null.
    /// </summary>
    public static double? RequiredIcnKa(double ikKa) => StandardIcnKa.Cast<double?>().FirstOrDefault(c => c >= ikKa - 1e-9);

    /// <summary>Peak fault current iуд = √2·Ip0·Kуд.</summary>
    public static double Iud(double ip0, double kud) => Math.Sqrt(2) * ip0 * kud;

    /// <summary>Thermal impulse Bk = Ip0²·(tOff + Ta·(1 − e^(−2·tOff/Ta))); Ip0²·tOff when Ta is infinite.</summary>
    public static double Bk(double ip0, double tOffS, double taS)
    {
        // An infinite Ta means zero resistance, so only the periodic term Ip0²·tOff remains.
        if (double.IsInfinity(taS))
            return ip0 * ip0 * tOffS;
        // For example, Ip0 = 10000 A, tOff = 0.1 s and Ta = 0.01 s give 1e8 × (0.1 + 0.01 × (1 −
        // e⁻²⁰)) ≈ 1.1e7 A²·s.
        return ip0 * ip0 * (tOffS + taS * (1 - Math.Exp(-2 * tOffS / taS)));
    }
}
