using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AcadPropertyBridge;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elrotia.Domain.Lighting;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Resources;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Rooms of the plan: closed outlines on the room layer carrying their data in XData (name,
/// note, height, extra, tag, passage flag), their link to a master outline and their openings,
/// their tags and lighting labels, and the lighting design each keeps.
/// </summary>
public class RoomCommands
{
    /// <summary>The layer the room outlines lie on.</summary>
    public static string Layer => StringTable.GetString898();

    private static string DataApp => StringTable.GetString1744();
    private const string LinkApp = "OBVOVIO_RLINK";
    private const string OpeningsApp = "OBVOVIO_ROPEN";
    private const string LightApp = "OBVOVIO_RLIGHT";
    private const string TagApp = "OBVOVIO_RTAGLINK";
    private const string LightTagApp = "OBVOVIO_LTAG";

    public static void EnsureLayer(Transaction tr, Database db, string name, short color, bool plot)
    {
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (layers.Has(name)) return;
        layers.UpgradeOpen();
        var layer = new LayerTableRecord { Name = name, IsPlottable = plot, Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, color) };
        layers.Add(layer);
        tr.AddNewlyCreatedDBObject(layer, true);
    }

    private static void EnsureApp(Database db, string app)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var apps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (!apps.Has(app)) { apps.UpgradeOpen(); var r = new RegAppTableRecord { Name = app }; apps.Add(r); tr.AddNewlyCreatedDBObject(r, true); }
        tr.Commit();
    }

    /// <summary>The passage flag of room data (entry 6: 1 yes, 0 no); null when not set.</summary>
    public static bool? ReadPassageFlag(TypedValue[] data) => data.Length > 6 && data[6].Value is short f ? f != 0 : null;

    /// <summary>Writes the room data of an outline (opened for write).</summary>
    public static void WriteRoomXData(Polyline outline, string name, string note, double? height, string? extra, string? tag, bool? passage)
    {
        EnsureApp(outline.Database, DataApp);
        var values = new List<TypedValue> { new(1001, DataApp), new(1000, name ?? ""), new(1000, note ?? ""), new(1040, height ?? 0), new(1000, extra ?? ""), new(1000, tag ?? "") };
        if (passage is bool p) values.Add(new TypedValue(1070, (short)(p ? 1 : 0)));
        if (!outline.IsWriteEnabled) outline.UpgradeOpen();
        outline.XData = new ResultBuffer(values.ToArray());
    }

    /// <summary>The master outline a room on a floor copy is linked to; null for an own room.</summary>
    public static long? ReadOpeningsXData(DBObject outline)
    {
        using var rb = outline.GetXDataForApplication(LinkApp);
        return rb?.AsArray().FirstOrDefault(v => v.TypeCode == 1005).Value is string h ? Convert.ToInt64(h, 16) : null;
    }

    /// <summary>The openings of a room to its neighbours (pairs of points in metres).</summary>
    public static List<RoomOpening> ReadOpenings(DBObject outline)
    {
        using var rb = outline.GetXDataForApplication(OpeningsApp);
        var v = rb?.AsArray().Skip(1).ToArray() ?? Array.Empty<TypedValue>();
        var list = new List<RoomOpening>();
        for (int i = 0; i + 2 < v.Length; i += 3)
            if (v[i].Value is Point3d a && v[i + 1].Value is Point3d b)
                list.Add(new RoomOpening(new P2(a.X, a.Y), new P2(b.X, b.Y), v[i + 2].Value is short m && m != 0));
        return list;
    }

    private static double Mpu(Database db) => PlanRouteBuilder.GetDrawingUnitScale(db);

    private static List<(double X, double Y)> Vertices(Polyline pl, double k)
        => Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint2dAt(i)).Select(p => (p.X * k, p.Y * k)).ToList();

    /// <summary>The room an outline holds; null when it carries no room data.</summary>
    public static Room? ReadRoom(Polyline outline, Database db)
    {
        using var rb = outline.GetXDataForApplication(DataApp);
        var d = rb?.AsArray();
        if (d == null || d.Length < 3) return null;
        string S(int i) => d.Length > i && d[i].Value is string s ? s : "";
        double k = Mpu(db);
        double area = Math.Abs(outline.Area) * k * k;
        var c = outline.GeometricExtents;
        string floor = Floor.At(FloorStore.LoadFloors(db), (c.MinPoint.X + c.MaxPoint.X) / 2, (c.MinPoint.Y + c.MaxPoint.Y) / 2)?.Name ?? "";
        double? height = d.Length > 3 && d[3].Value is double h && h > 0 ? h : null;
        return new Room(outline.Handle.Value, S(5), S(1), Math.Round(area, 2), height, floor, null, S(4).Length > 0 ? S(4) : null,
            ReadOpeningsXData(outline), ReadPassageFlag(d));
    }

    private static IEnumerable<Polyline> Outlines(Transaction tr, Database db)
    {
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
            if (!id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Polyline pl && pl.Layer == Layer && pl.Closed) yield return pl;
    }

    /// <summary>All rooms of the plan.</summary>
    public static List<Room> GetAllRooms(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var rooms = Outlines(tr, db).Select(pl => ReadRoom(pl, db)).Where(r => r != null).Cast<Room>().ToList();
        tr.Commit();
        return rooms;
    }

    private static bool Inside(Polyline pl, Point3d p)
    {
        bool inside = false;
        int n = pl.NumberOfVertices;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            Point2d a = pl.GetPoint2dAt(i), b = pl.GetPoint2dAt(j);
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    /// <summary>The smallest room outline holding the point; null when none does.</summary>
    public static ObjectId? FindRoomIdAt(Database db, Point3d p)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var hit = Outlines(tr, db).Where(pl => ReadRoom(pl, db) != null && Inside(pl, p)).OrderBy(pl => Math.Abs(pl.Area)).FirstOrDefault();
        tr.Commit();
        return hit?.ObjectId;
    }

    private static List<ObjectId> Linked(Transaction tr, Database db, string app, string handle)
    {
        var list = new List<ObjectId>();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            if (id.IsErased) continue;
            using var rb = tr.GetObject(id, OpenMode.ForRead).GetXDataForApplication(app);
            if (rb != null && rb.AsArray().Any(v => v.Value as string == handle)) list.Add(id);
        }
        return list;
    }

    /// <summary>The tags drawn for a room outline of the given handle.</summary>
    public static List<ObjectId> FindTagsByHandle(Transaction tr, Database db, string handle) => Linked(tr, db, TagApp, handle);

    private static Point3d Centre(Polyline pl)
    {
        var e = pl.GeometricExtents;
        return new Point3d((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2, 0);
    }

    /// <summary>Draws the room's tag again: its number, name and area at its centre, on the tag layer.</summary>
    public static void UpdateRoomTag(Transaction tr, Database db, BlockTableRecord space, Polyline outline, string name)
    {
        string handle = outline.Handle.ToString();
        foreach (var id in FindTagsByHandle(tr, db, handle)) tr.GetObject(id, OpenMode.ForWrite).Erase();
        var room = ReadRoom(outline, db);
        EnsureApp(db, TagApp);
        double h = 2.5 * DrawingScale.ModelUnitsPerPaperMm(db);
        var text = new MText
        {
            Contents = $"{(room?.Number is { Length: > 0 } n ? n + " " : "")}{name}\\P{room?.AreaM2 ?? 0:0.0} м²",
            Location = Centre(outline), TextHeight = h, Attachment = AttachmentPoint.MiddleCenter, Layer = StringTable.GetString2840(),
            XData = new ResultBuffer(new TypedValue(1001, TagApp), new TypedValue(1000, handle)),
        };
        if (!space.IsWriteEnabled) space.UpgradeOpen();
        space.AppendEntity(text);
        tr.AddNewlyCreatedDBObject(text, true);
    }

    /// <summary>The lighting kept on a room outline; null when it has none.</summary>
    public static RoomLighting? LoadRoomLighting(Transaction tr, Polyline outline)
    {
        using var rb = outline.GetXDataForApplication(LightApp);
        if (rb == null) return null;
        string json = string.Concat(rb.AsArray().Where(v => v.TypeCode == 1000).Select(v => (string)v.Value));
        try { return JsonSerializer.Deserialize<RoomLighting>(json); } catch (JsonException) { return null; }
    }

    /// <summary>Keeps the lighting on the room outline (opened for write), as JSON in pieces of 250 characters.</summary>
    public static void SaveRoomLighting(Transaction tr, Polyline outline, RoomLighting light)
    {
        EnsureApp(outline.Database, LightApp);
        string json = JsonSerializer.Serialize(light);
        var values = new List<TypedValue> { new(1001, LightApp) };
        for (int i = 0; i < json.Length; i += 250) values.Add(new TypedValue(1000, json.Substring(i, Math.Min(250, json.Length - i))));
        if (!outline.IsWriteEnabled) outline.UpgradeOpen();
        outline.XData = new ResultBuffer(values.ToArray());
    }

    /// <summary>The room an entity labels the lighting of; null when it is no lighting label.</summary>
    public static long? ReadLightTagHandle(DBObject obj)
    {
        using var rb = obj.GetXDataForApplication(LightTagApp);
        return rb?.AsArray().FirstOrDefault(v => v.TypeCode == 1000).Value is string h ? Convert.ToInt64(h, 16) : null;
    }

    private static string LightText(RoomLighting light, int count)
        => light.Design is { } d ? $"{count}×{d.LuminaireName}" + (d.EAvgLx > 0 ? $"\\PEср {d.EAvgLx:0} лк" : "") + (light.RequiredLx is { } n ? $" (норма {n:0})" : "") : light.NormText;

    /// <summary>Draws the lighting label of a room again, below its centre (<paramref name="line"/> counts lines down).</summary>
    public static void DrawLightingLabel(Transaction tr, Database db, Polyline outline, RoomLighting light, int count, int line)
    {
        string handle = outline.Handle.ToString();
        foreach (var id in Linked(tr, db, LightTagApp, handle)) tr.GetObject(id, OpenMode.ForWrite).Erase();
        EnsureApp(db, LightTagApp);
        double h = 2.5 * DrawingScale.ModelUnitsPerPaperMm(db);
        var text = new MText
        {
            Contents = LightText(light, count), Location = Centre(outline) - new Vector3d(0, (3 + 2 * line) * h, 0), TextHeight = h,
            Attachment = AttachmentPoint.MiddleCenter, Layer = StringTable.GetString2840(),
            XData = new ResultBuffer(new TypedValue(1001, LightTagApp), new TypedValue(1000, handle)),
        };
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        ms.AppendEntity(text);
        tr.AddNewlyCreatedDBObject(text, true);
    }

    /// <summary>Replaces an old lighting leader (MLeader) by the lighting label of its room; false when it is none.</summary>
    public static bool ConvertLightingLeader(Transaction tr, Database db, BlockTableRecord ms, MLeader leader)
    {
        if (ReadLightTagHandle(leader) is not long h || !db.TryGetObjectId(new Handle(h), out var id) || id.IsErased
            || tr.GetObject(id, OpenMode.ForRead) is not Polyline outline || LoadRoomLighting(tr, outline) is not { } light) return false;
        leader.UpgradeOpen();
        leader.Erase();
        DrawingLabel(tr, db, outline, light);
        return true;
    }

    private static void DrawingLabel(Transaction tr, Database db, Polyline outline, RoomLighting light)
        => DrawLightingLabel(tr, db, outline, light, light.Design?.Count ?? 0, 0);
}
