namespace Elrotia.Domain.Calculators;

/// <summary>One assumption the model made instead of reading it from the drawing.</summary>
public sealed record Assumption(ValueOrigin Origin, string Where, string Parameter, string Value, string Reason);
