namespace Elrotia.AcadPlugin;

/// <summary>A row of the conduit table: a conduit size's total row (Total) or one run with its cables and fill.</summary>
public sealed class ConduitRow
{
    public string Size { get; set; } = "";
    public string Method { get; set; } = "";
    public string Length { get; set; } = "";
    public string Cables { get; set; } = "";
    public string Fill { get; set; } = "";
    public string Note { get; set; } = "";
    public bool Total { get; set; }
}
