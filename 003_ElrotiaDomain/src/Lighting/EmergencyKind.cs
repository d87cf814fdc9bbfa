namespace Elrotia.Domain.Lighting;

/// <summary>Emergency role of a luminaire (stored as a short in the block's XData): built-in or separate unit,
/// safety (standby) or evacuation (exit) lighting.</summary>
public enum EmergencyKind : short
{
    None, Built, Separate, Safety, Evacuation,
    BuiltIn = Built, Emergency = Safety, Exit = Evacuation
}
