namespace Elrotia.Domain.Plan;

/// <summary>Straight lines or along the walls.</summary>
public enum AutoRouteMode { Direct, Walls, AlongWalls = Walls }
