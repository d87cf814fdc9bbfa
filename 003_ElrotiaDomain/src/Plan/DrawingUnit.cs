namespace Elrotia.Domain.Plan;

/// <summary>Drawing unit of a plan ($INSUNITS 4, 5, 6).</summary>
public enum DrawingUnit { Mm, Cm, M }
