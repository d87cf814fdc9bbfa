using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elrotia.Domain.Models;

namespace AcadPropertyBridge;

/// <summary>Plan-side checks of the drawing against itself: panel symbols per floor, stacked symbols, erased symbols still on the plan.</summary>
internal static class DocumentSync
{
    /// <summary>Hooks the drawing's save and close to the palette project (see <see cref="DrawingProjectSync"/>).</summary>
    public static void HookDocument(Document doc) => DrawingProjectSync.HookSaveEvents(doc);

    /// <summary>
    /// Whether an erased receiver symbol is still on the plan under another object (it was
    /// replaced, not removed), so its label must stay.
    /// </summary>
    public static bool HasErasedHandle(Database db, long handle)
    {
        if (!db.TryGetObjectId(new Handle(handle), out var id)) return false;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        bool kept = tr.GetObject(id, OpenMode.ForRead, true) is BlockReference old && PlanReader.ReadPairXData(old) is { } pair
            && Symbols(tr, db).Any(s => s.Handle.Value != handle && PlanReader.ReadPairXData(s) == pair);
        tr.Commit();
        return kept;
    }

    private static IEnumerable<BlockReference> Symbols(Transaction tr, Database db)
    {
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
            if (!id.IsErased && tr.GetObject(id, OpenMode.ForRead) is BlockReference br) yield return br;
    }

    /// <summary>The panel symbols on the plan: handle, panel id and position.</summary>
    public static List<(long Handle, int PanelId, Point3d At)> CollectReceiverInstances(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var list = Symbols(tr, db).Where(b => PlanReader.ReadIntXData(b) != null).Select(b => (b.Handle.Value, PlanReader.ReadIntXData(b)!.Value, b.Position)).ToList();
        tr.Commit();
        return list;
    }

    /// <summary>Whether two points lie on the same floor (always, when the plan has no floors).</summary>
    public static bool AreOnSameFloor(IReadOnlyList<Floor> floors, Point3d a, Point3d b)
        => floors.Count == 0 || Floor.At(floors, a.X, a.Y)?.Id == Floor.At(floors, b.X, b.Y)?.Id;

    /// <summary>Panel symbols that repeat a panel already placed on the same floor (every one after the first).</summary>
    public static List<(long Handle, int PanelId)> FindStackedReceivers(Database db)
    {
        var floors = FloorStore.LoadFloors(db);
        return CollectReceiverInstances(db).GroupBy(s => (s.PanelId, Floor.At(floors, s.At.X, s.At.Y)?.Id))
            .SelectMany(g => g.OrderBy(s => s.Handle).Skip(1)).Select(s => (s.Handle, s.PanelId)).ToList();
    }
}
