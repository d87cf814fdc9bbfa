namespace Elrotia.Domain.Lighting;

/// <summary>Outline of a luminaire's plan symbol.</summary>
public enum SymbolShape { Rect, Circle }
