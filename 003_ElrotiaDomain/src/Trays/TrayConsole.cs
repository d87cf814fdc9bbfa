namespace Elrotia.Domain.Trays;

/// <summary>Wall console for a tray: type, shelf width, allowed load, mass and note; the code is type and shelf width.</summary>
public sealed record TrayConsole(string Name, int TrayWidthMm, double LoadKg, double MassKg, string Note)
{
    public string Code => $"{Name}-{TrayWidthMm}";
}
