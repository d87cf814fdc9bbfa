namespace Elrotia.Domain.Lighting;

/// <summary>How a room's luminaires are split into switched groups.</summary>
public enum ControlLayout { All, ByRows, RowsAlternate, Across, Quarters, Checker, Independent, Manual }

/// <summary>Switching chosen for a room: the layout, the number of groups and the direction of the rows.</summary>
public sealed class LightingControl
{
    public ControlLayout Layout { get; set; }
    public int Groups { get; set; } = 1;
    public bool RowsAlongX { get; set; } = true;
}
