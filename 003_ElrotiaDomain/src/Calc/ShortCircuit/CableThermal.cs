/*
 * Chooses the I²t a cable must withstand and turns it into a minimum section √(I²t)/k. For
 * breakers rated up to ModularMaxA, only a positive passport I²t is accepted; if it is missing,
 * the result carries no minimum and Ok is null. Breakers above that band, or a missing rating,
 * fall through to a computed thermal impulse at DefaultTripTimeS, which is flagged as Assumed.
 */
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calc.ShortCircuit;

/// <summary>
/// Thermal withstand check of a cable under fault current: the minimum section is √(I²t)/k, with I²t taken
/// from the breaker passport or from the fault current over an assumed clearing time.
/// </summary>
public sealed record ThermalResult(double? I2tA2s, double K, double? MinMm2, double SectionMm2, string Basis, bool Assumed)
{
    /// <summary>Null when no minimum section could be determined.</summary>
    public bool? Ok => MinMm2 is { } m ? SectionMm2 + 1e-9 >= m : null;
}

public static class CableThermal
{
    public const double DefaultTripTimeS = 0.1;
    public const int ModularMaxA = 63;

    /// <summary>Thermal coefficient k by conductor material and insulation (XLPE or PVC).</summary>
    public static double K(ConductorMaterial m, bool xlpe) =>
        m == ConductorMaterial.Aluminium ? (xlpe ? 94 : 76) : (xlpe ? 143 : 115);

    public static ThermalResult Check(Elrotia.Domain.Models.PanelGroup g, double ikKa, double taS, double? passportI2t)
    {
        var s = g.CableSectionMm2 ?? 0;
        // Parallel runs add their sections, so 2 × 95 mm² is checked as 190 mm². A parallel count
        // below 1 counts as 1, and a missing section counts as 0.
        var sLine = (double)s * Math.Max(1, (int)g.CableParallel);
        var c = CableCatalog.TryFind(g.CableType);
        var material = c?.Material ?? CableCatalog.MaterialOf(g.CableType);
        var xlpe = c is not null && CableSelector.IsXlpe(c);
        var k = K(material, xlpe);
        var breakerNominalCurrentA = g.BreakerCurrentA;
        // A null breaker current does not match the pattern, so it takes the computed branch.
        bool hasInBandBreaker = breakerNominalCurrentA is <= ModularMaxA;
        if (hasInBandBreaker && passportI2t is { } i2t && i2t > 0)
            return new ThermalResult(i2t, k, Math.Sqrt(i2t) / k, sLine,
                $"Using breaker passport I²t {i2t:0} A²·s (fault current {ikKa:0.#} kA)", false);
        if (hasInBandBreaker)
            return new ThermalResult(null, k, null, sLine,
                $"I²t unknown (fault current {ikKa:0.#} kA above the modular-trip tabulation range — passport required)", false);
        // The fault current is converted from kA to A. An infinite Ta is passed as 0, which makes
        // the exponential term vanish and leaves Ip0²·0.1. For example, 5 kA gives 2.5e6 A²·s; √ ≈
        // 1581, and with copper PVC k = 115 the minimum section is about 13.7 mm².
        var bk = Gost28249.Bk(ikKa * 1000.0, DefaultTripTimeS, double.IsInfinity(taS) ? 0 : taS);
        return new ThermalResult(bk, k, Math.Sqrt(bk) / k, sLine,
            $"I²t of fault {ikKa:0.#} kA scenario {DefaultTripTimeS:0.#} s", true);
    }
}
