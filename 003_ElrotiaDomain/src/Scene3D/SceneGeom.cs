/*
 * Declares immutable records that carry scene input: trays as polylines with elevation, size,
 * cover flag, text and optional cables; pads and posts with floor, position, size and rotation;
 * and tray geometry with end extensions. They hold no logic and compare by value.
 */
namespace Elrotia.Domain.Scene3D;

using System;
using System.Collections.Generic;
using Elrotia.Domain.Plan;

/// <summary>One tray.</summary>
public sealed record SceneTrayIn(
    long Handle,
    IReadOnlyList<P2> Points,
    double ElevationM,
    double WidthM,
    double HeightM,
    bool Cover,
    string Label,
    string Info,
    IReadOnlyList<SceneTrayCable>? Cables = null)
{
    /// <summary>
    /// Defaults to an empty array rather than null. It is not a constructor parameter, so it is set
    /// only through an object initializer or a with expression.
    /// </summary>
    public IReadOnlyList<(P2, double)> Drops { get; init; } = Array.Empty<(P2, double)>();
}

/// <summary>One pad foundation.</summary>
public sealed record ScenePad(
    long Handle,
    int Floor,
    double X,
    double Y,
    double Z,
    double A,
    double B,
    double H,
    double Rot,
    int Side);

/// <summary>One support post.</summary>
public sealed record ScenePost(
    long Handle,
    int Floor,
    double X,
    double Y,
    double Z0,
    double Z1,
    double W,
    double H,
    double Rot);

/// <summary>Tray geometry.</summary>
public sealed record SceneTrayInfo(
    double W,
    double H,
    bool Cover,
    string Label,
    string Info,
    double ExtStart = 0.0,
    double ExtEnd = 0.0);
