using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Elrotia.Domain.Models;

namespace AcadPropertyBridge;

/// <summary>The floors of the plan (frames, levels, copies), kept as JSON in the drawing's named object dictionary.</summary>
internal static class FloorStore
{
    private const string Key = "OBVOVIO_FLOORS";

    /// <summary>The floors stored in the drawing; empty when none are.</summary>
    public static List<Floor> LoadFloors(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        string json = nod.Contains(Key) && tr.GetObject(nod.GetAt(Key), OpenMode.ForRead) is Xrecord { Data: { } data }
            ? string.Concat(data.AsArray().Select(v => v.Value as string)) : "";
        tr.Commit();
        if (json.Length == 0) return new List<Floor>();
        try { return JsonSerializer.Deserialize<List<Floor>>(json) ?? new List<Floor>(); }
        catch (JsonException) { return new List<Floor>(); }
    }

    /// <summary>Stores the floors in the drawing (the JSON in chunks of 1000 characters, as Xrecord strings allow).</summary>
    public static void SaveFloors(Database db, IEnumerable<Floor> floors)
    {
        string json = JsonSerializer.Serialize(floors.ToList());
        var values = Enumerable.Range(0, (json.Length + 999) / 1000).Select(i => new TypedValue(1, json.Substring(i * 1000, System.Math.Min(1000, json.Length - i * 1000)))).ToArray();
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        if (nod.Contains(Key)) ((Xrecord)tr.GetObject(nod.GetAt(Key), OpenMode.ForWrite)).Data = new ResultBuffer(values);
        else { var x = new Xrecord { Data = new ResultBuffer(values) }; nod.SetAt(Key, x); tr.AddNewlyCreatedDBObject(x, true); }
        tr.Commit();
    }
}
