/*
 * Holds the computed busbar quantities and derives pass or fail flags from them, each with a 1e-9
 * tolerance.
 */
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calc.ShortCircuit;

/// <summary>Busbar check under fault current: electrodynamic force and stress, insulator load and thermal minimum section.</summary>
public sealed record BusbarResult(double ForceN, double SigmaMPa, double SigmaAllowMPa, double? InsulatorForceN, double? InsulatorAllowN, double ThermalMinMm2, double SectionMm2)
{
    public bool DynamicOk => SigmaMPa <= SigmaAllowMPa + 1e-9;
    /// <summary>
    /// The result is null unless both the insulator force and its allowed load are known.
    /// </summary>
    public bool? InsulatorOk => InsulatorForceN is { } f && InsulatorAllowN is { } a ? f <= a + 1e-9 : null;
    public bool ThermalOk => SectionMm2 + 1e-9 >= ThermalMinMm2;
}
