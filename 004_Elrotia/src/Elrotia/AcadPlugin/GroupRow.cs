namespace Elrotia.AcadPlugin;

/// <summary>A row of the list of all groups of the laying table: number, cable mark and length.</summary>
public sealed class GroupRow
{
    public int Number { get; set; }
    public string CableMark { get; set; } = "";
    public string Length { get; set; } = "";
}
