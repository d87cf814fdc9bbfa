using System;
using System.Linq;
using AcadPropertyBridge;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Elrotia.AcadPlugin;

/// <summary>The floor frames of the plan underlay: a rectangle and a caption per stored floor, on their own layer.</summary>
public class PlanUnderlayCommands
{
    internal const string FrameLayer = "OBVOVIO_ЭТАЖИ";

    /// <summary>Whether the floor frame layer is on; null when the drawing has no such layer.</summary>
    internal static bool? IsFrameLayerOn(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        bool? on = layers.Has(FrameLayer) ? !((LayerTableRecord)tr.GetObject(layers[FrameLayer], OpenMode.ForRead)).IsOff : null;
        tr.Commit();
        return on;
    }

    /// <summary>Redraws the floor frames of the drawing once AutoCAD is idle.</summary>
    internal static void ScheduleFrameRefresh(Document doc)
    {
        void OnIdle(object? sender, EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            try { if (!doc.IsDisposed) RefreshFrames(doc); }
            catch (System.Exception ex) { Elrotia.WPF.Dbg.Error("рамки этажей", ex); }
        }
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
    }

    /// <summary>Erases the old frames and draws one per floor; a drawing without floors is left untouched.</summary>
    internal static void RefreshFrames(Document doc)
    {
        var db = doc.Database;
        var floors = FloorStore.LoadFloors(db);
        if (floors.Count == 0) return;
        using var _ = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (!layers.Has(FrameLayer))
        {
            layers.UpgradeOpen();
            var layer = new LayerTableRecord { Name = FrameLayer, IsPlottable = false };
            layers.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
        }
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, OpenMode.ForRead) is Entity e && e.Layer == FrameLayer) { e.UpgradeOpen(); e.Erase(); }
        double text = 5.0 * DrawingScale.ModelUnitsPerPaperMm(db);
        foreach (var f in floors)
        {
            var frame = new Polyline { Layer = FrameLayer, Closed = true };
            foreach (var (x, y) in new[] { (f.MinX, f.MinY), (f.MaxX, f.MinY), (f.MaxX, f.MaxY), (f.MinX, f.MaxY) })
                frame.AddVertexAt(frame.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
            string? master = floors.FirstOrDefault(m => m.Id == f.MasterId)?.Name;
            var caption = new MText { Layer = FrameLayer, Contents = f.FrameCaption(master), TextHeight = text, Location = new Point3d(f.MinX, f.MaxY + 1.5 * text, 0) };
            foreach (Entity e in new Entity[] { frame, caption }) { ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
        }
        tr.Commit();
    }
}
