/*
 * Immutable record with value-based equality that groups three numeric values and two text fields;
 * StartA alone may be null.
 */
namespace Elrotia.Domain.Calculators;

public sealed record BreakerRequirement(
    double MinRatingA,
    double ThermalA,
    double? StartA,
    string Basis,
    string CurveHint
);
