namespace Elrotia.AcadPlugin;

/// <summary>A row of the laying table: a group's total row (Total) or one of its cables by laying method.</summary>
public sealed class Row
{
    public string Method { get; set; } = "";
    public string Key { get; set; } = "";
    public string Cable { get; set; } = "";
    public string Length { get; set; } = "";
    public string Share { get; set; } = "";
    public bool Total { get; set; }
}
