namespace Elrotia.Domain.Lighting;

/// <summary>Room surface with its own reflectance.</summary>
public enum Surface { Ceiling, Walls, Floor }
