using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calc.Impedance;

/// <summary>Series impedance of the transformer, referred to the low-voltage winding (mΩ).</summary>
public sealed record TransformerZ(double Z, double? R, double? X);

/// <summary>
/// Series impedance of the transformer referred to the low-voltage winding (GOST 28249:
/// <c>|Z| = uₖ·V²/Sₙ</c>, <c>R = pₖ·V²/Sₙ²</c>, <c>X = √(|Z|² − R²)</c>).
/// </summary>
/// <remarks>
/// X is the remainder once R is taken out; when the load losses are unknown, R and X are
/// left unknown rather than set to 0.
/// </remarks>
public static class TransformerImpedance
{
    public static TransformerZ Compute(TransformerData t, double uLowV = 400)
    {
        if (t.SnKva <= 0 || t.UkPercent <= 0)
            throw new ArgumentException("Sn and Uk% must be > 0.");
        double sNom = t.SnKva * 1000;                                // ВА
        double z = t.UkPercent / 100.0 * uLowV * uLowV / sNom * 1000;            // мОм
        if (t.PkW is not > 0) return new TransformerZ(z, null, null);   // losses unknown — the remainder is UNKNOWN, not 0
        double r = t.PkW.Value * uLowV * uLowV / (sNom * sNom) * 1000;   // мОм
        double x = Math.Sqrt(Math.Max(0, z * z - r * r));
        return new TransformerZ(z, r, x);
    }
}
