/*
 * The user's own cable marks, a preference of this workstation kept beside the other module data
 * (cable_marks.json, a JSON array of CableMark). Creating the shared store hands them to the cable
 * catalogue, so calculations find them next to the system marks.
 */
using System.Text.Json;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;
using Obvovio.Core.Support;

namespace Elrotia.Data;

public sealed class CableMarkStore
{
    public static CableMarkStore Shared { get; } = new();

    public CableMarkStore(string? dataDir = null)
    {
        string path = Path.Combine(dataDir ?? ModuleData.Folder, "cable_marks.json");
        List<CableMark> marks = [];
        try
        {
            if (File.Exists(path)) marks = JsonSerializer.Deserialize<List<CableMark>>(File.ReadAllText(path)) ?? [];
        }
        catch { /* unreadable file: no user marks */ }
        CableCatalog.SetUserMarks(marks);
    }
}
