namespace Elrotia.Drawing;

/// <summary>Texts of the sheet's title block (основная надпись) that PanelSchemeBuilder fills in.</summary>
public sealed record SchemeTitleInfo
{
    public string ProjectCode { get; init; } = "";
    public string ProjectName { get; init; } = "";
    public string SheetTitle { get; init; } = "";
    public string PanelName { get; init; } = "";
    public string Designer { get; init; } = "";
    public string Checker { get; init; } = "";
    public string ChiefEngineer { get; init; } = "";
    public string NormController { get; init; } = "";
    public string Approver { get; init; } = "";
    public string Stage { get; init; } = "";
    public string Date { get; init; } = "";
}
