namespace Elrotia.Domain.Plan;

/// <summary>Weight of a check message.</summary>
public enum CheckLevel { Information, Warning, Error }
