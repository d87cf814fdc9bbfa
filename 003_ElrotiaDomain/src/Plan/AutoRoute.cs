/*
 * Immutable records for automatic route planning: rooms with outlines and openings go in, options
 * tune distances, and the result holds polylines plus index lists.
 */
using System.Collections.Generic;
using System.Linq;

namespace Elrotia.Domain.Plan;

public sealed record AutoRoom(
    long Id,
    string Number,
    IReadOnlyList<P2> Outline,
    IReadOnlyList<RoomOpening> Openings,
    bool Passage,
    bool Forbidden);

/// <summary>
/// Only Mode must be given; the four distances take these defaults when omitted.
/// </summary>
public sealed record AutoRouteOptions(
    AutoRouteMode Mode,
    double WallOffsetM = 0.2,
    double DoorClearM = 0.2,
    double WallMinM = 0.05,
    double WallMaxM = 0.6);

public sealed record AutoRouteResult(
    List<List<P2>> Lines,
    int CheckLine,
    List<int> Unreached,
    List<int> Outside,
    List<string> UnknownOpenings)
{
    /// <summary>
    /// Recomputed on each read by summing GroupAutoRoute.Length over every polyline; an empty Lines
    /// yields 0.
    /// </summary>
    public double LengthM => Lines.Sum(GroupAutoRoute.Length);
}
