using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using AcadPropertyBridge;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Models;
using Elrotia.WPF.Views;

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

    /// <summary>Erases the old frames and draws one per floor; a drawing without floors and frame layer is left untouched.</summary>
    internal static void RefreshFrames(Document doc)
    {
        var db = doc.Database;
        var floors = FloorStore.LoadFloors(db);
        using var _ = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (!layers.Has(FrameLayer))
        {
            if (floors.Count == 0) return;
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

    /// <summary>Edits the floor at a picked point: FloorDialog in edit mode (a copy names its master), or in the
    /// core console the same answers from the script; the floor's new name, level, height and rooms are stored,
    /// or the floor is forgotten.</summary>
    [CommandMethod("EL_FLOOR_EDIT")]
    public void EditFloor()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        var floors = FloorStore.LoadFloors(doc.Database);
        PromptPointResult pick;
        using (PaletteCommands.SuppressPalettes())
            pick = ed.GetPoint(new PromptPointOptions("\nТочка на этаже: "));
        if (pick.Status != PromptStatus.OK) return;
        if (Floor.At(floors, pick.Value.X, pick.Value.Y) is not { } floor) { ed.WriteMessage("\nВ этой точке нет этажа."); return; }
        string? master = floors.FirstOrDefault(m => m.Id == floor.MasterId)?.Name;
        bool? forget = ElrotiaPlugin.CoreConsole ? AskFloor(ed, floor, master) : ShowFloorDialog(floor, master);
        if (forget is null) return;
        if (forget.Value) floors.Remove(floor);
        FloorStore.SaveFloors(doc.Database, floors);
        RefreshFrames(doc);
        ed.WriteMessage(forget.Value ? "\nЭтаж забыт: " + floor.Name : "\nЭтаж: " + floor.Title);
    }

    /// <summary>FloorDialog in edit mode; what it returns goes into the floor. Null when cancelled, true to forget the floor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool? ShowFloorDialog(Floor floor, string? master)
    {
        var dialog = new FloorDialog(floor, master is null ? "" : floor.CopyHint(master), true, master);
        if (ElrotiaPlugin.ShowAskDialog(dialog) != true) return null;
        if (dialog.DeleteRequested) return true;
        (floor.Name, floor.LevelM, floor.CeilingHeightM) = (dialog.FloorName, dialog.LevelM, dialog.HeightM);
        if (master is not null) floor.Rooms = dialog.ShowRooms;
        return false;
    }

    /// <summary>The dialog's fields asked in the command line (Enter keeps a value): forget, then the name and, as the
    /// dialog lets, level and height, or rooms for a copy. Null when cancelled or a value is refused.</summary>
    private static bool? AskFloor(Editor ed, Floor floor, string? master)
    {
        string? Answer(string what, string now) => ed.GetString(new PromptStringOptions($"\n{what} <{now}>: ") { AllowSpaces = true }) is { Status: PromptStatus.OK } r
            ? (r.StringResult.Trim() is { Length: > 0 } s ? s : now) : null;
        bool Yes(string s) => s.StartsWith("Д", StringComparison.OrdinalIgnoreCase);
        double? Num(string s) => double.TryParse(s.Replace('−', '-').Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        if (Answer($"{(master is null ? "Этаж" : $"Копия плана «{master}»:")} «{floor.Name}» — забыть? Да/Нет", "Нет") is not { } forget) return null;
        if (Yes(forget)) return true;
        if (Answer("Название", floor.Name) is not { } name) return null;
        if (master is not null)
        {
            if (Answer("Помещения? Да/Нет", floor.Rooms ? "Да" : "Нет") is not { } rooms) return null;
            (floor.Name, floor.Rooms) = (name, Yes(rooms));
            return false;
        }
        if (Answer("Отметка уровня, м", Floor.Level(floor.LevelM)) is not { } level) return null;
        if (Num(level) is not { } levelM) { ed.WriteMessage("\nОтметка — число, например 0.000 или +3.300."); return null; }
        if (Answer("Высота помещений, м", floor.CeilingHeightM.ToString(CultureInfo.InvariantCulture)) is not { } height) return null;
        if (Num(height) is not { } heightM || heightM < 1 || heightM > 30) { ed.WriteMessage("\nВысота помещений — от 1 до 30 м, например 3,0."); return null; }
        (floor.Name, floor.LevelM, floor.CeilingHeightM) = (name, levelM, heightM);
        return false;
    }
}
