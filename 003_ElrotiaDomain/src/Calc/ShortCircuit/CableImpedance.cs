/*
 * Looks up a conductor's resistance per km at 20 °C by material and exact section, and falls back
 * to resistivity over section when the section is not tabulated. Both LoopRecommendations1986 and
 * PerMeter go through R20, so the table-match flag and the PE-defaults-to-phase rule are the same
 * in both paths.
 */
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calc.ShortCircuit;

/// <summary>
/// Active and reactive impedance of cable lines, per unit length, from the resistance table of standard
/// sections. Sections outside the table are computed from the material resistivity and flagged as not matched.
/// </summary>
public static class CableImpedance
{
    /// <summary>Typical per-length reactance of a cable line, Ω/km.</summary>
    public const double DefaultX1 = 0.08;
    /// <summary>The PE conductor closes the fault loop, so the loop reactance is twice the line reactance.</summary>
    public const double LoopXFactor = 2.0;

    /// <summary>Factor from the 20 °C conductor resistance to the heated conductor.</summary>
    public const double To65C = 1.18;

    /// <summary>
    /// Resistance at 20 °C, Ω/km, from the table; for a section not in the table it is computed as ρ/S
    /// and returned with <i>Match = false</i>.
    /// </summary>
    public static (double R, bool Match) R20(ConductorMaterial m, double sectionMm2)
    {
        // Sections are compared within 1e-6 mm², so 2.5 matches but 2.49 does not. The first
        // matching entry wins.
        foreach (var (s, r) in m == ConductorMaterial.Aluminium ? Al : Cu)
            if (Math.Abs(s - sectionMm2) < 1e-6)
                return (r, true);
        // Resistivity is in Ω·mm²/m, so ×1000 gives Ω/km; for example, copper 3 mm² gives 0.0179 /
        // 3 × 1000 ≈ 5.97 Ω/km with Match false. A zero section yields infinity.
        return ((m == ConductorMaterial.Aluminium ? 0.0294 : 0.0179) / sectionMm2 * 1000.0, false);
    }

    /// <summary>
    /// Phase–PE loop resistance, Ω/km: phase and PE conductor resistances at 20 °C brought to the heated state
    /// with <see cref="To65C"/>. Without a PE section the PE conductor is taken equal to the phase conductor.
    /// </summary>
    public static double LoopRecommendations1986(ConductorMaterial m, double sectionMm2, double? peMm2 = null) =>
        (R20(m, sectionMm2).R + R20(m, peMm2 ?? sectionMm2).R) * To65C;

    /// <summary>
    /// Per-length impedance of the line and of the phase–PE loop; <i>Match</i> is false when either section
    /// was not found in the table.
    /// </summary>
    public static (Zc Active, Zc Loop, bool Match) PerMeter(ConductorMaterial m, double sectionMm2, double? peMm2 = null)
    {
        var (r, matchL) = R20(m, sectionMm2);
        var (rpe, matchPe) = R20(m, peMm2 ?? sectionMm2);
        // The loop resistance is the plain sum at 20 °C, with no To65C factor. The loop reactance
        // 0.16 equals LoopXFactor × DefaultX1. Match is true only when both lookups hit the table.
        return (new Zc(r, DefaultX1), new Zc(r + rpe, 0.16), matchL && matchPe);
    }

    /// <summary>
    /// Copper resistances at 20 °C in Ω/km, in ascending section order from 1.5 to 300 mm².
    /// </summary>
    private static readonly (double Mm2, double R)[] Cu =
    [
        (1.5, 12.1), (2.5, 7.41), (4, 4.61), (6, 3.08), (10, 1.83), (16, 1.15), (25, 0.727), (35, 0.524),
        (50, 0.387), (70, 0.268), (95, 0.193), (120, 0.153), (150, 0.124), (185, 0.0991), (240, 0.0754), (300, 0.0601),
    ];

    /// <summary>
    /// The aluminium table starts at 2.5 mm², so a 1.5 mm² aluminium section always goes to the
    /// resistivity fallback.
    /// </summary>
    private static readonly (double Mm2, double R)[] Al =
    [
        (2.5, 12.1), (4, 7.41), (6, 5.11), (10, 3.08), (16, 1.91), (25, 1.2), (35, 0.868), (50, 0.641),
        (70, 0.443), (95, 0.32), (120, 0.253), (150, 0.206), (185, 0.164), (240, 0.125), (300, 0.1),
    ];
}
