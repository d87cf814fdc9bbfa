/*
 * Holds one bill-of-materials row and the overall result. Count sums the quantities of every row
 * with a given code and returns 0 when none match.
 */
namespace Elrotia.Domain.Trays;

public sealed record TrayPart(
    int Group,
    string Name,
    string Code,
    string Unit,
    double Quantity,
    string Series = "S5 Combitech");

public sealed record TrayPartsResult(
    IReadOnlyList<TrayPart> Parts,
    IReadOnlyList<string> Notes)
{
    /// Информационные строки BOM.
    public IReadOnlyList<string> Info { get; init; } = Array.Empty<string>();

    public double Count(string code) =>
        Parts.Where(p => p.Code == code).Sum(p => p.Quantity);
}
