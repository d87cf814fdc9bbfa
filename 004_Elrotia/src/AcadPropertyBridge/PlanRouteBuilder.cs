using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Plan;

namespace AcadPropertyBridge;

/// <summary>
/// Reads the plan for the route calculation (route lines with their group ids, receiver and panel
/// symbols, junction boxes) in metres and builds the group routes of a panel with
/// <see cref="RouteGraph"/>.
/// </summary>
internal static class PlanRouteBuilder
{
    /// <summary>Metres per drawing unit, from the drawing's insertion units (millimetres when unset).</summary>
    public static double GetDrawingUnitScale(Database db) => PlanUnits.MmPer(PlanUnits.FromInsunits((int)db.Insunits)) / 1000.0;

    /// <summary>The vertices of a curve: polyline vertices, or the start and end of any other curve.</summary>
    public static IEnumerable<Point3d> EnumerateCurvePoints(Curve curve)
    {
        if (curve is Polyline pl)
        {
            for (int i = 0; i < pl.NumberOfVertices; i++) yield return pl.GetPoint3dAt(i);
            if (pl.Closed && pl.NumberOfVertices > 1) yield return pl.GetPoint3dAt(0);
            yield break;
        }
        yield return curve.StartPoint;
        if (curve.EndPoint.DistanceTo(curve.StartPoint) > 1e-9) yield return curve.EndPoint;
    }

    /// <summary>A plan point (metres) in drawing units.</summary>
    public static Point3d ToDrawingPoint(Database db, P2 p)
    {
        double k = GetDrawingUnitScale(db);
        return new Point3d(p.X / k, p.Y / k, 0);
    }

    private sealed class Plan
    {
        public readonly List<RoutePolyline> Routes = new();
        public readonly List<(ObjectId Id, RouteEp Ep)> Eps = new();
        public readonly List<(int PanelId, RoutePanel Panel)> Panels = new();
        public readonly List<(ObjectId Id, Point3d At)> Boxes = new();
    }

    private static Plan Read(Database db)
    {
        var plan = new Plan();
        double k = GetDrawingUnitScale(db);
        P2 P(Point3d p) => new(p.X * k, p.Y * k);
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            var obj = tr.GetObject(id, OpenMode.ForRead);
            if (obj is Curve c)
            {
                var groups = RouteCommands.ReadBoxIds(c).ToList();
                if (groups.Count > 0) plan.Routes.Add(new RoutePolyline(c.Handle.Value, EnumerateCurvePoints(c).Select(P).ToList(), groups));
                continue;
            }
            if (obj is not BlockReference br) continue;
            (P2, P2)? box = null;
            try { var e = br.GeometricExtents; box = (P(e.MinPoint), P(e.MaxPoint)); } catch { }
            if (PlanReader.ReadPairXData(br) is { } pair)
                plan.Eps.Add((id, new RouteEp(br.Handle.Value, pair.Floor, pair.ElPnum, P(br.Position), 0) { Box = box }));
            else if (PlanReader.ReadIntXData(br) is int panelId)
                plan.Panels.Add((panelId, new RoutePanel(br.Handle.Value, panelId, P(br.Position)) { Box = box }));
            else
            {
                using var rb = br.GetXDataForApplication(global::Resources.StringTable.MarkerApp()) ?? br.GetXDataForApplication(RouteCommands.RegAppBox);   // as DrawingScale.InsertBox marks them
                if (rb != null) plan.Boxes.Add((id, br.Position));
            }
        }
        tr.Commit();
        plan.Boxes.Sort((a, b) => a.Id.Handle.Value.CompareTo(b.Id.Handle.Value));
        return plan;
    }

    /// <summary>Every junction box of the plan, in the order the route results number them.</summary>
    public static List<(ObjectId Id, Point3d At)> FindUnroutedBoxes(Database db) => Read(db).Boxes;

    public static List<(PanelGroup, GroupRouteResult)> BuildPanelRoutes(Database db, Panel panel, RouteSettings settings, IEnumerable<ElectricalReceiver>? receivers = null, PanelTree? tree = null)
        => BuildPanelRoutes(db, panel, settings, out _, receivers, tree);

    /// <summary>
    /// Routes of every group of the panel over the route lines tagged with its id, from the panel
    /// symbol to the symbols of its receivers (and of the panels it feeds). Empty when the panel
    /// has no symbol on the plan. <paramref name="branchFor"/> maps each junction box handle to
    /// the name the routes give it.
    /// </summary>
    public static List<(PanelGroup, GroupRouteResult)> BuildPanelRoutes(Database db, Panel panel, RouteSettings settings, out Dictionary<long, string> branchFor, IEnumerable<ElectricalReceiver>? receivers = null, PanelTree? tree = null)
    {
        branchFor = new Dictionary<long, string>();
        var plan = Read(db);
        var at = plan.Panels.FirstOrDefault(p => p.PanelId == panel.Id).Panel;
        if (at == null) return new List<(PanelGroup, GroupRouteResult)>();
        var all = (receivers ?? panel.Groups.SelectMany(g => g.Receivers)).ToList();
        int? GroupOf(int receiverId) => all.FirstOrDefault(r => r.Id == receiverId) is { } r ? r.PanelGroupId ?? r.PanelGroup?.Id : null;
        var groups = panel.Groups.OrderBy(g => g.GroupNumber).ToList();
        var inputs = groups.Select(g =>
        {
            var eps = plan.Eps.Where(e => GroupOf(e.Ep.ReceiverId) == g.Id)
                .Select(e => e.Ep with { DropM = settings.EpDropM(PlanLinker.SymbolFor(all.First(r => r.Id == e.Ep.ReceiverId))) }).ToList();
            if (tree != null)
                foreach (var fed in tree.FedBy(g))
                    if (plan.Panels.FirstOrDefault(p => p.PanelId == fed.Id).Panel is { } sub)
                        eps.Add(new RouteEp(sub.Handle, -fed.Id, 1, sub.At, settings.PanelDropM) { Box = sub.Box });
            var others = plan.Eps.Where(e => GroupOf(e.Ep.ReceiverId) != g.Id).Select(e => (e.Ep, GroupOf(e.Ep.ReceiverId))).ToList();
            return new RouteGraph.GroupInput(g.Id, eps, others);
        }).ToList();
        double k = GetDrawingUnitScale(db);
        var boxes = plan.Boxes.Select(b => new P2(b.At.X * k, b.At.Y * k)).ToList();
        var results = RouteGraph.BuildPanel(inputs, at, plan.Routes, settings, boxes);
        var items = groups.Zip(results, (g, r) => (g, r)).ToList();
        var (names, renamed) = BoxNaming.Assign(items);
        foreach (var (index, name) in names)
            if (index >= 0 && index < plan.Boxes.Count) branchFor[plan.Boxes[index].Id.Handle.Value] = name;
        return renamed.Select(x => (x.Group, x.Result)).ToList();
    }

    /// <summary>Writes the box names into the box blocks (their first attribute); returns how many changed.</summary>
    public static int ApplyBoxNameChanges(Database db, IReadOnlyDictionary<long, string> names)
    {
        int changed = 0;
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var (handle, name) in names)
        {
            if (!db.TryGetObjectId(new Handle(handle), out var id) || id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
            foreach (ObjectId aid in br.AttributeCollection)
            {
                var ar = (AttributeReference)tr.GetObject(aid, OpenMode.ForRead);
                if (ar.TextString == name) break;
                ar.UpgradeOpen();
                ar.TextString = name;
                changed++;
                break;
            }
        }
        tr.Commit();
        return changed;
    }

    /// <summary>The point of a route line closest to <paramref name="at"/>, if one lies within 3 paper mm.</summary>
    public static Point3d? FindClosestRoutedPoint(Database db, Point3d at, double toPaper)
    {
        double tol = 3.0 * DrawingScale.ModelUnitsPerPaperMm(db);
        Point3d? best = null;
        double bestD = double.MaxValue;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Curve c || !RouteCommands.ReadBoxIds(c).Any()) continue;
            var p = c.GetClosestPointTo(at, false);
            double d = p.DistanceTo(at);
            if (d < bestD) { bestD = d; best = p; }
        }
        tr.Commit();
        return bestD <= tol ? best : null;
    }

    /// <summary>
    /// The panel whose symbol is nearest to the given lines and the receiver symbols (receiver id,
    /// instance) that lie on them within the receiver snap distance.
    /// </summary>
    public static (int? PanelId, List<(int, int)> Eps) FindNearestPanelAndEps(Database db, IReadOnlyList<ObjectId> lines, RouteSettings settings)
    {
        var plan = Read(db);
        double k = GetDrawingUnitScale(db);
        var polys = new List<List<P2>>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var id in lines)
                if (tr.GetObject(id, OpenMode.ForRead) is Curve c) polys.Add(EnumerateCurvePoints(c).Select(p => new P2(p.X * k, p.Y * k)).ToList());
            tr.Commit();
        }
        double Dist(P2 p, (P2, P2)? box) => polys.Count == 0 ? double.MaxValue : polys.Min(l => RouteGraph.DistanceToSymbol(l, p, box));
        var eps = plan.Eps.Where(e => Dist(e.Ep.At, e.Ep.Box) <= settings.EpSnapM).Select(e => (e.Ep.ReceiverId, e.Ep.Instance)).ToList();
        var panel = plan.Panels.Select(p => (p.PanelId, D: Dist(p.Panel.At, p.Panel.Box))).OrderBy(p => p.D).FirstOrDefault();
        return (plan.Panels.Count == 0 || panel.D > settings.EpSnapM ? null : panel.PanelId, eps);
    }

    /// <summary>Turns the layer of the route lines on or off; returns whether it is now on.</summary>
    public static bool ToggleRoutingLayer(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var layers = new HashSet<ObjectId>();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, OpenMode.ForRead) is Curve c && RouteCommands.ReadBoxIds(c).Any()) layers.Add(c.LayerId);
        bool on = true;
        foreach (var lid in layers)
        {
            var layer = (LayerTableRecord)tr.GetObject(lid, OpenMode.ForWrite);
            layer.IsOff = !layer.IsOff;
            on = !layer.IsOff;
        }
        tr.Commit();
        return on;
    }
}
