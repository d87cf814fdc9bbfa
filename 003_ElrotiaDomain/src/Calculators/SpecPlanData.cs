/*
 * Record bundling luminaire and switch counts and a box total, with optional tray and name data
 * set through init properties.
 */
namespace Elrotia.Domain.Calculators;

using Elrotia.Domain.Trays;

public sealed record SpecPlanData(
    IReadOnlyList<(string Name, int Count)> Luminaires,
    IReadOnlyList<(string Name, int Count)> Switches,
    int Boxes)
{
    /// <summary>
    /// Shared blank instance with empty lists, zero boxes and empty tray and lookup defaults.
    /// </summary>
    public static readonly SpecPlanData Empty = new([], [], 0);

    public IReadOnlyList<TrayPart> Trays { get; init; } = [];
    public IReadOnlyList<string> TrayNotes { get; init; } = [];
    public IReadOnlyDictionary<string, string> LuminaireNames { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> LuminaireSuppliers { get; init; } = new Dictionary<string, string>();
}
