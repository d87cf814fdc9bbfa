using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Plan;

namespace AcadPropertyBridge;

/// <summary>Takes a group's cable off the branches that end at given symbols (receivers that left the group), back to
/// the nearest node of the route (<see cref="RouteTrim"/>).</summary>
internal static class RouteTrimmer
{
    /// <summary>In its own transaction; the number of lines cut.</summary>
    public static int TrimRoutes(Database db, int groupId, IReadOnlyList<Point3d> at, double snap, IReadOnlyDictionary<int, int> numberOf)
    {
        using var tr = db.TransactionManager.StartTransaction();
        int n = Trim(tr, db, groupId, at, snap, numberOf);
        tr.Commit();
        return n;
    }

    /// <summary>Each open line of the group with an end within <paramref name="snap"/> of a point loses the group from
    /// that end back to the first node: a vertex met by another line of the group or by a symbol that stays.
    /// A line left without groups is erased; the cut-off part of a shared line keeps the other groups.</summary>
    public static int Trim(Transaction tr, Database db, int groupId, IReadOnlyList<Point3d> at, double snap, IReadOnlyDictionary<int, int> numberOf)
    {
        bool Near(Point3d a, Point3d b) => new Point2d(a.X, a.Y).GetDistanceTo(new Point2d(b.X, b.Y)) <= snap;
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var symbols = new List<Point3d>();
        var lines = new List<(Curve C, List<Point3d> Pts, List<int> Groups)>();
        foreach (ObjectId id in space.Cast<ObjectId>().ToList())
        {
            var o = tr.GetObject(id, OpenMode.ForRead);
            if (o is BlockReference br && PlanReader.ReadPairXData(br) != null && !at.Any(a => Near(a, br.Position))) symbols.Add(br.Position);
            else if (o is Line or Polyline { Closed: false } && RouteCommands.ReadBoxIds(o).ToList() is { } g && g.Contains(groupId))
                lines.Add(((Curve)o, PlanRouteBuilder.EnumerateCurvePoints((Curve)o).ToList(), g));
        }
        int n = 0;
        foreach (var (line, pts, groups) in lines)
        {
            Curve c = line;
            if (pts.Count < 2) continue;
            int ep = at.Any(a => Near(a, pts[^1])) ? pts.Count - 1 : at.Any(a => Near(a, pts[0])) ? 0 : -1;
            if (ep < 0) continue;
            bool IsNode(int j) => symbols.Any(s => Near(s, pts[j])) || lines.Any(o => o.C != line && o.Pts.Any(p => Near(p, pts[j])));
            var (kind, kept) = RouteTrim.Cut(pts.Select(p => new P2(p.X, p.Y)).ToList(), ep, IsNode);
            if (kind is not (RouteTrim.Kind.Erase or RouteTrim.Kind.Trim)) continue;
            var rest = groups.Where(g => g != groupId).ToList();
            c.UpgradeOpen();
            if (kind == RouteTrim.Kind.Trim)
            {
                var cut = ep == 0 ? pts.Take(pts.Count - kept.Count + 1).ToList() : pts.Skip(kept.Count - 1).ToList();
                var pl = (Polyline)c;
                for (int i = pts.Count - kept.Count; i > 0; i--) pl.RemoveVertexAt(ep == 0 ? 0 : pl.NumberOfVertices - 1);
                if (rest.Count == 0) { n++; continue; }
                var piece = new Polyline { Layer = c.Layer, Elevation = pl.Elevation };
                for (int i = 0; i < cut.Count; i++) piece.AddVertexAt(i, new Point2d(cut[i].X, cut[i].Y), 0, 0, 0);
                space.AppendEntity(piece);
                tr.AddNewlyCreatedDBObject(piece, true);
                c = piece;
            }
            if (rest.Count == 0) c.Erase();
            else
            {
                RouteCommands.WriteBoxIds(c, rest);
                EntityStyler.ApplyEntityStyle(tr, db, c, rest, numberOf);
            }
            n++;
        }
        return n;
    }
}
