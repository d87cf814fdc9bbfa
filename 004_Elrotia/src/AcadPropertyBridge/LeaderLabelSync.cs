using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AcadPropertyBridge;

/// <summary>
/// Follows edits of the plan symbols: a modified symbol marks its drawing dirty, and the queued
/// EL_OBVOVIO_AFTER pass brings the leader labels in step (<see cref="TryProcess"/>).
/// </summary>
internal static class LeaderLabelSync
{
    private static readonly HashSet<Database> Attached = new();
    private static readonly HashSet<Database> Dirty = new();

    public static void AttachDocument(Document doc)
    {
        var db = doc.Database;
        if (!Attached.Add(db)) return;
        db.ObjectModified += (_, e) =>
        {
            if (!LeaderLayout.IsApplying && e.DBObject is BlockReference br && (PlanReader.ReadPairXData(br) != null || PlanReader.ReadIntXData(br) != null))
                Dirty.Add(db);
        };
        DatabaseRegistry.Destroyed += gone => { Attached.Remove(gone); Dirty.Remove(gone); };
    }

    public static void MarkDirty(Database db) => Dirty.Add(db);

    public static bool HasPendingWork(Database db) => Dirty.Contains(db);

    /// <summary>Refreshes the leader labels of a dirty drawing; true when something was done.</summary>
    public static bool TryProcess(Document doc)
    {
        var db = doc.Database;
        if (!Dirty.Remove(db)) return false;
        using (doc.LockDocument())
        using (LeaderLayout.BeginApplying())
            LeaderLayout.RefreshLeaderLabels(db);
        return true;
    }

    /// <summary>Moves the labels of moved symbols by the same shift (symbol id, its position before the move); returns how many moved.</summary>
    public static int MoveLabelsWithSymbols(Document doc, IReadOnlyList<KeyValuePair<ObjectId, Point3d>> moved)
    {
        var db = doc.Database;
        int n = 0;
        using (doc.LockDocument())
        using (LeaderLayout.BeginApplying())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var labels = LeaderLayout.IndexLeadersByHandle(tr, db);
            foreach (var (id, before) in moved)
            {
                if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not BlockReference sym) continue;
                var shift = sym.Position - before;
                if (shift.Length < 1e-9 || !labels.TryGetValue(sym.Handle.Value, out var lid) || lid.IsErased) continue;
                ((Entity)tr.GetObject(lid, OpenMode.ForWrite)).TransformBy(Matrix3d.Displacement(shift));
                n++;
            }
            tr.Commit();
        }
        return n;
    }
}
