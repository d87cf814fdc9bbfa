/*
 * Describes conduit pipes and cable ducts and maps them to the codes and names of their fittings.
 * The pipe and duct records carry the dimensions and derive display names and areas. The static
 * catalog picks a holder, coupling or bend from a pipe's outer diameter. It finds duct turns,
 * drops, corners and joints by looking up the duct's Code in a private parts table. The Type
 * prefix "type-a" separates distribution ducts from trunk ducts in both the names and the fitting
 * lookups.
 */
using System.Globalization;

namespace Elrotia.Domain.Trays;

/// <summary>
/// Pipe size whose length defaults to 3 m; OuterMm selects fittings and InnerMm gives the usable
/// cross-section.
/// </summary>
public sealed record PipeSize(string Code, int OuterMm, double InnerMm, double LengthM = 3)
{
    private const string NamePrefix = "";
    private const string NameMiddle = "";
    private const string NameSuffix = "";

    /// <summary>
    /// LengthM is formatted with ru-RU and "0.#", so 3 prints as "3" and 2.5 as "2,5".
    /// </summary>
    public string Name => $"{NamePrefix}{OuterMm}{NameMiddle}{LengthM.ToString("0.#", CultureInfo.GetCultureInfo("ru-RU"))}{NameSuffix}";
    /// <summary>
    /// Circle area from the inner diameter; for pipe-16, π·13.7²/4 ≈ 147.4 mm².
    /// </summary>
    public double InnerAreaMm2 => Math.PI * InnerMm * InnerMm / 4;
}

/// <summary>
/// Duct size with a default length of 2 m; UsefulMm2 is a stored value, not derived from WidthMm
/// and HeightMm.
/// </summary>
public sealed record DuctSize(string Code, string Type, int WidthMm, int HeightMm, double UsefulMm2, double LengthM = 2)
{
    private const string MarkSeparator = "";
    private const string NameSeparator = "";

    public string Mark => $"{WidthMm}{MarkSeparator}{HeightMm}";
    /// <summary>
    /// An ordinal prefix test on Type picks the distribution wording for "type-a" and the trunk
    /// wording for every other type.
    /// </summary>
    public string Name => (Type.StartsWith("type-a", StringComparison.Ordinal) ? "Короб распределительный " : "Короб магистральный ") + Type + NameSeparator + Mark;
}

/// <summary>Catalog of conduit pipes and cable ducts with their fittings.</summary>
public static class ConduitCatalog
{
    public const string PipeSeries = "Express";
    public const string DuctSeries = "In-liner Classic";

    private const string NameSuffix = "";
    private const string NameSeparator = "";
    private const string CouplingCodePrefix = "coupling-";
    private const string CouplingNamePrefix = "";
    private const string BendCodePrefix = "bend-";
    private const string BendNamePrefix = "";
    private const string DistributionFamily = "";
    private const string TrunkFamily = "";
    private const string DistributionTurnName = "";
    private const string TrunkTurnName = "";
    private const string DistributionDropName = "";
    private const string TrunkDropName = "";
    private const string DistributionCornerName = "";
    private const string TrunkCornerName = "";
    private const string DistributionJointName = "";
    private const string TrunkJointName = "";

    /// <summary>
    /// Only the exact diameters 16, 20, 25, 32, 40 and 50 get their own holder code; any other
    /// value, such as 63, maps to "holder-other".
    /// </summary>
    public static (string Code, string Name) Holder(int pipeOuterMm) => pipeOuterMm switch
    {
        16 => ("holder-16", ""),
        20 => ("holder-20", ""),
        25 => ("holder-25", ""),
        32 => ("holder-32", ""),
        40 => ("holder-40", ""),
        50 => ("holder-50", ""),
        _ => ("holder-other", ""),
    };

    /// <summary>Holder spacing along the pipe, in metres.</summary>
    public static double HolderStepM(int pipeOuterMm) => pipeOuterMm switch
    {
        <= 20 => 1.0,
        25 => 1.1,
        32 => 1.4,
        40 => 1.6,
        50 => 1.7,
        _ => 2.0,
    };

    /// <summary>
    /// The code always uses invariant digits, so it matches the catalog keys whatever the current
    /// culture is.
    /// </summary>
    public static (string Code, string Name) Coupling(int pipeOuterMm) =>
        (CouplingCodePrefix + pipeOuterMm.ToString(CultureInfo.InvariantCulture), CouplingNamePrefix + pipeOuterMm + NameSuffix);

    /// <summary>
    /// Returns null above 50 mm, so pipe-63 has no bend and callers must handle the missing value.
    /// </summary>
    public static (string Code, string Name)? Bend(int pipeOuterMm) =>
        pipeOuterMm <= 50 ? (BendCodePrefix + pipeOuterMm.ToString(CultureInfo.InvariantCulture), BendNamePrefix + pipeOuterMm + NameSuffix) : null;

    /// <summary>
    /// Returns null when the duct's Code has no entry in DuctParts. Turn maps to the turn part and
    /// DropCorner to the drop connector. Every other kind falls through to the corner connector.
    /// </summary>
    public static (string Code, string Name)? DuctFitting(DuctSize d, ConduitFittingKind kind)
    {
        if (!DuctParts.TryGetValue(d.Code, out var p)) return null;
        bool distribution = d.Type.StartsWith("type-a", StringComparison.Ordinal);
        string dims = (distribution ? DistributionFamily : TrunkFamily) + d.Type + NameSeparator + d.Mark;
        return kind switch
        {
            ConduitFittingKind.Turn => (p.Turn, (distribution ? DistributionTurnName : TrunkTurnName) + dims),
            ConduitFittingKind.DropCorner => (p.DropConnector, (distribution ? DistributionDropName : TrunkDropName) + dims),
            _ => (p.TurnConnector, (distribution ? DistributionCornerName : TrunkCornerName) + dims),
        };
    }

    /// <summary>
    /// Unlike the other parts, the joint codes for the 60, 80 and 100 mm wide ducts depend only on
    /// width, so 60x40 and 60x60 share "joint-60".
    /// </summary>
    public static (string Code, string Name)? DuctJoint(DuctSize d)
    {
        if (!DuctParts.TryGetValue(d.Code, out var p)) return null;
        bool distribution = d.Type.StartsWith("type-a", StringComparison.Ordinal);
        return (p.DuctConnector, (distribution ? DistributionJointName : TrunkJointName) + d.Type + NameSeparator + d.Mark);
    }

    /// <summary>
    /// Listed by ascending outer diameter, and every pipe is 3 m long.
    /// </summary>
    public static readonly IReadOnlyList<PipeSize> Pipes =
    [
        new("pipe-16", 16, 13.7, 3), new("pipe-20", 20, 17.6, 3), new("pipe-25", 25, 22.7, 3),
        new("pipe-32", 32, 29.2, 3), new("pipe-40", 40, 36.7, 3), new("pipe-50", 50, 46.6, 3),
        new("pipe-63", 63, 58.6, 3),
    ];

    /// <summary>
    /// Listed by ascending UsefulMm2, from 151 to 5063 mm². Each of the 14 codes has a DuctParts
    /// entry, so the fitting lookups succeed for every catalog duct.
    /// </summary>
    public static readonly IReadOnlyList<DuctSize> Ducts =
    [
        new("duct-22x10", "type-a", 22, 10, 151, 2), new("duct-15x17", "type-a", 15, 17, 177, 2), new("duct-30x10", "type-a", 30, 10, 217, 2),
        new("duct-25x17", "type-a", 25, 17, 301, 2), new("duct-40x17", "type-a", 40, 17, 512, 2), new("duct-25x30", "type-b", 25, 30, 568, 2),
        new("duct-50x20", "type-a", 50, 20, 798, 2), new("duct-40x40", "type-b", 40, 40, 1279, 2), new("duct-60x40", "type-c", 60, 40, 1767, 2),
        new("duct-80x40", "type-c", 80, 40, 2645, 2), new("duct-60x60", "type-c", 60, 60, 2866, 2),
        new("duct-100x40", "type-c", 100, 40, 3164, 2), new("duct-80x60", "type-c", 80, 60, 3957, 2), new("duct-100x60", "type-c", 100, 60, 5063, 2),
    ];

    /// <summary>
    /// Keyed by duct Code with ordinal string matching; a code missing here makes DuctFitting and
    /// DuctJoint return null.
    /// </summary>
    private static readonly Dictionary<string, (string Turn, string DropConnector, string TurnConnector, string DuctConnector)> DuctParts = new()
    {
        ["duct-22x10"] = ("turn-22x10", "drop-22x10", "corner-22x10", "joint-22x10"),
        ["duct-30x10"] = ("turn-30x10", "drop-30x10", "corner-30x10", "joint-30x10"),
        ["duct-15x17"] = ("turn-15x17", "drop-15x17", "corner-15x17", "joint-15x17"),
        ["duct-25x17"] = ("turn-25x17", "drop-25x17", "corner-25x17", "joint-25x17"),
        ["duct-40x17"] = ("turn-40x17", "drop-40x17", "corner-40x17", "joint-40x17"),
        ["duct-50x20"] = ("turn-50x20", "drop-50x20", "corner-50x20", "joint-50x20"),
        ["duct-25x30"] = ("turn-25x30", "drop-25x30", "corner-25x30", "joint-25x30"),
        ["duct-40x40"] = ("turn-40x40", "drop-40x40", "corner-40x40", "joint-40x40"),
        ["duct-60x40"] = ("turn-60x40", "drop-60x40", "corner-60x40", "joint-60"),
        ["duct-80x40"] = ("turn-80x40", "drop-80x40", "corner-80x40", "joint-80"),
        ["duct-100x40"] = ("turn-100x40", "drop-100x40", "corner-100x40", "joint-100"),
        ["duct-60x60"] = ("turn-60x60", "drop-60x60", "corner-60x60", "joint-60"),
        ["duct-80x60"] = ("turn-80x60", "drop-80x60", "corner-80x60", "joint-80"),
        ["duct-100x60"] = ("turn-100x60", "drop-100x60", "corner-100x60", "joint-100"),
    };
}
