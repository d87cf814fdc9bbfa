/*
 * Holds a design project's metadata, settings, receivers, panels and aggregate nodes, and converts
 * the linked drawing path between its stored form and a full path. StoredDrawingFile keeps just
 * the file name when the drawing sits in the project's folder and a full path otherwise;
 * ResolveDrawingPath reverses this against the project file's folder.
 */
using Elrotia.Domain.Plan;
using Elrotia.Domain.Sheets;
using Elrotia.Domain.Calc.ShortCircuit;

namespace Elrotia.Domain.Models;

public class Project
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public BuildingType BuildingType { get; set; }
    public string? Code { get; set; }
    public string? Stage { get; set; }
    public string? Customer { get; set; }
    public string? ChiefEngineer { get; set; }
    public string? Industry { get; set; }
    public string? Designer { get; set; }
    public string? Checker { get; set; }
    public string? NormController { get; set; }
    public string? Approver { get; set; }
    public string? Organization { get; set; }
    public string? Building { get; set; }
    public string? StampDate { get; set; }
    public string Address { get; set; } = string.Empty;
    /// <summary>
    /// Set to the UTC time at construction unless overwritten.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public CalculationMethod CalculationMethod { get; set; }
    public MainsVoltage MainsVoltage { get; set; }
    public string? DrawingFile { get; set; }
    public Sheets.GeneralNotes.NoteSelection? Notes { get; set; }

    public RouteSettings Routes { get; set; } = new();
    public DesignSettings Design { get; set; } = new();
    public SupplyData Supply { get; set; } = new();
    public bool SchemeDetailed { get; set; }
    public List<SheetNoteSet> SheetNotes { get; set; } = [];

    public List<ElectricalReceiver> Receivers { get; set; } = new();
    public List<Panel> Panels { get; set; } = new();
    public List<AggregateLoadNode> AggregateNodes { get; set; } = new();

    public string? DrawingPathFor(string projectFilePath) => ResolveDrawingPath(projectFilePath, DrawingFile);

    public static string? ResolveDrawingPath(string? projectFilePath, string? drawingFile)
    {
        if (string.IsNullOrWhiteSpace(projectFilePath))
            return null;
        // With no stored drawing, the drawing is assumed to share the project's name: C:\P\a.elr
        // gives C:\P\a.dwg.
        if (string.IsNullOrWhiteSpace(drawingFile))
            return Path.ChangeExtension(projectFilePath, ".dwg");
        if (Path.IsPathRooted(drawingFile))
            return drawingFile;
        // A bare name is taken relative to the project's folder: b.dwg with C:\P\a.elr gives
        // C:\P\b.dwg.
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(projectFilePath) ?? ".", drawingFile));
    }

    public static string StoredDrawingFile(string projectFilePath, string drawingPath)
    {
        string projectDir = Path.GetFullPath(Path.GetDirectoryName(projectFilePath) ?? ".");
        string drawingDir = Path.GetFullPath(Path.GetDirectoryName(drawingPath) ?? ".");
        // Trailing separators are trimmed and case is ignored, so C:\P\ and c:\p match; a drawing
        // in D:\x is stored as its full path.
        return string.Equals(projectDir.TrimEnd('\\', '/'),
            drawingDir.TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileName(drawingPath)
            : Path.GetFullPath(drawingPath);
    }
}
