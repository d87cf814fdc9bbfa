using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Models;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace AcadPropertyBridge;

/// <summary>
/// Temporary marks over the drawing (route lines of a group, receivers a route does not reach,
/// boxes to add or remove, luminaire groups); nothing is written to the database. One overlay is
/// shown at a time; the core console shows none.
/// </summary>
internal static class TransientOverlay
{
    private static readonly List<Drawable> Shown = new();

    public static bool IsShown => Shown.Count > 0;

    public static void ClearOverlay()
    {
        foreach (var d in Shown)
            try { TransientManager.CurrentTransientManager.EraseTransient(d, new IntegerCollection()); d.Dispose(); } catch { }
        Shown.Clear();
    }

    private static void Add(Entity e)
    {
        TransientManager.CurrentTransientManager.AddTransient(e, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
        Shown.Add(e);
    }

    private static void Circle(Point3d at, double r, short aci) => Add(new Circle(at, Vector3d.ZAxis, r) { ColorIndex = aci });

    /// <summary>Rings of radius <paramref name="r"/> in colour <paramref name="aci"/> at the points.</summary>
    public static void ShowPoints(Document doc, IEnumerable<Point3d> points, int aci, double r)
    {
        ClearOverlay();
        if (ElrotiaPlugin.CoreConsole) return;
        foreach (var p in points) Circle(p, r, (short)aci);
        doc.Editor.UpdateScreen();
    }

    /// <summary>Rings of the given diameters and colours.</summary>
    public static void ShowSymbols(Document doc, IEnumerable<(Point3d At, double D, short Aci)> marks)
    {
        ClearOverlay();
        if (ElrotiaPlugin.CoreConsole) return;
        foreach (var (at, d, aci) in marks) Circle(at, d / 2, aci);
        doc.Editor.UpdateScreen();
    }

    /// <summary>The receiver symbols of the plan: receiver id, instance and position.</summary>
    public static List<(int ReceiverId, int Instance, Point3d At)> CollectSymbols(Database db)
    {
        var list = new List<(int, int, Point3d)>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, OpenMode.ForRead) is BlockReference br && PlanReader.ReadPairXData(br) is { } p)
                list.Add((p.Floor, p.ElPnum, br.Position));
        tr.Commit();
        return list;
    }

    private static double Ring(Database db) => 3.0 * DrawingScale.ModelUnitsPerPaperMm(db);

    /// <summary>Highlights the route lines of a group and rings the receivers its route does not reach (and the bends given).</summary>
    public static void ShowPanelRoutes(Document doc, PanelGroup group, Panel? panel, IReadOnlyList<(int, int)> unreached, IReadOnlyList<int>? bends)
    {
        ClearOverlay();
        if (ElrotiaPlugin.CoreConsole) return;
        var db = doc.Database;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
                if (tr.GetObject(id, OpenMode.ForRead) is Curve c && RouteCommands.ReadBoxIds(c).Contains(group.Id))
                {
                    var pl = new Polyline { ColorIndex = 4, ConstantWidth = 0.5 * DrawingScale.ModelUnitsPerPaperMm(db) };
                    foreach (var p in PlanRouteBuilder.EnumerateCurvePoints(c)) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(p.X, p.Y), 0, 0, 0);
                    Add(pl);
                }
            tr.Commit();
        }
        Mark(db, unreached, bends ?? Array.Empty<int>());
        doc.Editor.UpdateScreen();
    }

    private static int Mark(Database db, IReadOnlyList<(int, int)> unreached, IReadOnlyList<int> bends)
    {
        int n = 0;
        foreach (var (rid, inst, at) in CollectSymbols(db))
        {
            bool far = unreached.Contains((rid, inst)), bend = bends.Contains(rid);
            if (!far && !bend) continue;
            Circle(at, Ring(db), far ? (short)1 : (short)2);
            n++;
        }
        return n;
    }

    /// <summary>Rings the receivers a route does not reach (red) and the bends that are not adjacent (yellow); returns how many.</summary>
    public static int ShowUnreachedReceivers(Document doc, IReadOnlyList<(int, int)> unreached, IReadOnlyList<int> bends)
    {
        ClearOverlay();
        if (ElrotiaPlugin.CoreConsole) return 0;
        int n = Mark(doc.Database, unreached, bends);
        doc.Editor.UpdateScreen();
        return n;
    }

    /// <summary>Rings the receivers of the panel that its routes leave unreached, plus the given unassigned receivers; returns a status line.</summary>
    public static string DescribePanelRoutes(Document doc, Panel panel, IEnumerable<ElectricalReceiver> unassigned)
    {
        var db = doc.Database;
        var settings = PlanSnapshot.ActiveVmFor(db)?.RouteSettings ?? new RouteSettingsDefaults().Value;
        var results = PlanRouteBuilder.BuildPanelRoutes(db, panel, settings);
        var unreached = results.SelectMany(r => r.Item2.Unreached).ToList();
        var loose = unassigned.Select(r => r.Id).ToList();
        ClearOverlay();
        int shown = ElrotiaPlugin.CoreConsole ? 0 : Mark(db, unreached, loose);
        if (shown > 0) doc.Editor.UpdateScreen();
        int routed = results.Count(r => r.Item2.HasLength);
        return $"{panel.Name}: маршрутов {routed} из {results.Count}" + (unreached.Count > 0 ? $", не дошли {unreached.Count}" : "") + (loose.Count > 0 ? $", без щита {loose.Count}" : "");
    }

    /// <summary>The route rules a fresh project starts with (as PlanSnapshot uses).</summary>
    private readonly struct RouteSettingsDefaults
    {
        public Elrotia.Domain.Plan.RouteSettings Value => new(2d, 1.5, 0.5, 3d, 1.5, 0d, 0.2, 0.4, 0.6, 0.15, 0.3, 0.3, 1d, 1.5, 2d, 10d, true);
    }
}
