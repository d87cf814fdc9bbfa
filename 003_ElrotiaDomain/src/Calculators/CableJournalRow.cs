namespace Elrotia.Domain.Calculators;

/// <summary>
/// One cable run in the cable journal. It holds the run itself, its laying method
/// and the calculated current and voltage drop.
/// </summary>
public sealed record CableJournalRow(
    string Designation,
    string From,
    string To,
    string Mark,
    string CoresText,
    double? LengthM,
    string Installation,
    double CurrentA,
    double? DuPercent);
