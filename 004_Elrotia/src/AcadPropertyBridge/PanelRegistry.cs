using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Models;

namespace AcadPropertyBridge;

/// <summary>
/// The symbols of panels and receivers on the plan ("tags") and what became of them: which were
/// lost with an erase, which room outlines belong to floor copies, labels after height changes.
/// </summary>
internal static class PanelRegistry
{
    /// <summary>Where a panel of an id comes from (default: the palette project).</summary>
    public static Func<int, Panel?> PanelSource = id => PaletteCommands.CurrentVm?.Panels.Select(p => p.Model).FirstOrDefault(p => p.Id == id);
    /// <summary>Where a receiver of an id comes from (default: the palette project).</summary>
    public static Func<int, ElectricalReceiver?> EpSource = id => PaletteCommands.CurrentVm?.Receivers.Select(r => r.Model).FirstOrDefault(r => r.Id == id);

    /// <summary>The outcome of an update: a summary and one line per lost tag.</summary>
    public sealed record Status(string Text, List<string> Lines);

    private static IEnumerable<BlockReference> Blocks(Transaction tr, Database db)
    {
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
            if (!id.IsErased && tr.GetObject(id, OpenMode.ForRead) is BlockReference br) yield return br;
    }

    /// <summary>Panel symbols: id, panel id, position and rotation.</summary>
    public static List<(ObjectId Id, int PanelId, Point3d At, double Rot)> Tags(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var list = Blocks(tr, db).Where(b => PlanReader.ReadIntXData(b) != null).Select(b => (b.ObjectId, PlanReader.ReadIntXData(b)!.Value, b.Position, b.Rotation)).ToList();
        tr.Commit();
        return list;
    }

    /// <summary>Receiver symbols: id, receiver id, instance and position.</summary>
    public static List<(ObjectId Id, int Rid, int Inst, Point3d At)> ReceiverTags(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var list = Blocks(tr, db).Select(b => (b, p: PlanReader.ReadPairXData(b))).Where(x => x.p != null).Select(x => (x.b.ObjectId, x.p!.Value.Floor, x.p.Value.ElPnum, x.b.Position)).ToList();
        tr.Commit();
        return list;
    }

    public static Status Update(Document doc, IEnumerable<ObjectId> erased)
        => Update(doc.Database, erased, id => PanelSource(id)?.Name ?? id.ToString(),
            (id, inst) => EpSource(id) is { } r ? $"{r.Position} {r.Name}" + (inst > 1 ? $" ({inst})" : "") : $"{id}.{inst}");

    /// <summary>Counts the tags on the plan and names each erased tag (panels by name, receivers by id and instance).</summary>
    public static Status Update(Database db, IEnumerable<ObjectId> erased, Func<int, string> panelName, Func<int, int, string> receiverName)
    {
        var lines = new List<string>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var id in erased)
            {
                if (tr.GetObject(id, OpenMode.ForRead, true) is not BlockReference br || !br.IsErased) continue;
                if (PlanReader.ReadIntXData(br) is int panel) lines.Add(panelName(panel));
                else if (PlanReader.ReadPairXData(br) is { } p) lines.Add(receiverName(p.Floor, p.ElPnum));
            }
            tr.Commit();
        }
        string text = $"щитов на плане {Tags(db).Count}, приёмников {ReceiverTags(db).Count}" + (lines.Count > 0 ? $", потеряно меток {lines.Count}" : "");
        return new Status(text, lines);
    }

    /// <summary>Reports the lost tags on the command line.</summary>
    public static void Write(Document doc, Status status)
    {
        foreach (var line in status.Lines) doc.Editor.WriteMessage("\nМетка удалена: " + line);
        doc.Editor.WriteMessage("\n" + status.Text + "\n");
    }

    /// <summary>Handles of the room outlines that lie on floor copies (their master floor is designed instead).</summary>
    public static HashSet<long> FloorCopyRoomHandles(Transaction tr, Database db)
    {
        var copies = FloorStore.LoadFloors(db).Where(f => f.IsCopy).ToList();
        var set = new HashSet<long>();
        if (copies.Count == 0) return set;
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, OpenMode.ForRead) is Polyline pl && pl.Closed && pl.NumberOfVertices > 2)
            {
                var c = pl.GeometricExtents;
                if (Floor.At(copies, (c.MinPoint.X + c.MaxPoint.X) / 2, (c.MinPoint.Y + c.MaxPoint.Y) / 2) != null) set.Add(pl.Handle.Value);
            }
        return set;
    }

    /// <summary>Relabels the plan after the mounting heights of symbols changed.</summary>
    public static void RefreshSymbolHeights(Database db, IEnumerable<ObjectId> symbols)
    {
        if (!symbols.Any()) return;
        using (LeaderLayout.BeginApplying()) LeaderLayout.RefreshLeaderLabels(db);
    }
}
