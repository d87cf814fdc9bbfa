using System;
using System.Collections.Generic;

namespace Elrotia.Domain.Plan;

/// <summary>Knobs for <see cref="RoomFinder"/>. All lengths are in internal plan units; use
/// <see cref="Meters"/> to derive a sensible set for a plan where one unit is <c>mpu</c> metres.</summary>
public sealed record RoomFindOptions(
    double DoorMin, double DoorMax,    // accepted door span (shorter gaps aren't doors)
    double WallMin, double WallMax,    // accepted wall thickness
    double HealGap, double HealMinLen, // collinear dead-end corners within this gap are healed
    double Tol,                        // snapping/collinearity tolerance
    double Radius,                     // outward search radius from the click
    double MaxArea)                    // reject fills larger than this (a flood escaped)
{
    /// <summary>Typical residential scale: door gaps ≈0.5–2.5m, walls ≈5cm–1m, heal ≤25cm.</summary>
    public static RoomFindOptions Meters(double mpu) => new(
        DoorMin: 0.5 / mpu, DoorMax: 2.5 / mpu,
        WallMin: 0.05 / mpu, WallMax: 1.0 / mpu,
        HealGap: 0.25 / mpu, HealMinLen: 0.30 / mpu,
        Tol: 0.005 / mpu,
        Radius: 25.0 / mpu,
        MaxArea: 2000.0 / (mpu * mpu));  // 2000 m²
}

/// <summary>What <see cref="RoomFinder"/> produced. <c>Contour</c> is null when no room could
/// be resolved.</summary>
public sealed record RoomFindResult(
    IReadOnlyList<P2>? Contour,
    IReadOnlyList<(P2 A, P2 B)> Closers,  // segments drawn to close the gaps we found
    IReadOnlyList<(P2 A, P2 B)> Heals,    // polyline bridges to seal collinear dead-end corners
    bool Leaked,                          // the flood reached the search radius (didn't close)
    string? Problem)                      // null on success, else why it failed
{
    public double Area => Contour is { Count: > 2 } c ? Math.Abs(RoomFinder.SignedArea(c)) : 0.0;
}
