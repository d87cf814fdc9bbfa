/*
 * Input records for a lighting calculation: room geometry, reflectances, optional outline,
 * luminaire positions.
 */
namespace Elrotia.Domain.Lighting;

public sealed record LightRoom(
    double A, double B, double H, double WorkPlaneH,
    double RhoCeiling, double RhoWalls, double RhoFloor,
    System.Collections.Generic.IReadOnlyList<(double X, double Y)>? Outline = null);

public sealed record LuminairePlace(double X, double Y, double Z, double RotationDeg = 0);
