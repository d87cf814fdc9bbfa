using System;
using System.Collections.Generic;
using System.Linq;
using AcadPropertyBridge;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Marks the conductors of a room's freshly routed control lines: slanted ticks at the middle of
/// each segment, three (phase, neutral, earth) or four where the line still has to feed a built-in
/// emergency fixture of its group further on. The ticks carry the room's route XData, so the next
/// routing of the room erases them with the lines.
/// </summary>
internal static class BlockPlacer
{
    /// <summary>Returns the number of segments marked. Segments too short for the ticks, or whose
    /// middle lies next to a luminaire or a start point, are left unmarked.</summary>
    internal static int Place(Database db, string room, IReadOnlyList<(int Line, List<Point2d> Pts, short Aci)> lines,
        IReadOnlyList<Point2d> lamps, IReadOnlyList<Point2d> starts, IReadOnlyList<(int Group, Point2d Pos)> builtIn)
    {
        double t = 1.5 * DrawingScale.ModelUnitsPerPaperMm(db);
        int placed = 0;
        using Transaction tr = db.TransactionManager.StartTransaction();
        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        foreach ((int group, List<Point2d> pts, short aci) in lines)
        {
            // The segments before the last vertex at a built-in emergency fixture of the group carry its unswitched feed too.
            int last = -1;
            for (int i = 0; i < pts.Count; i++)
                if (builtIn.Any(b => b.Group == group && b.Pos.GetDistanceTo(pts[i]) < t)) last = i;
            for (int i = 1; i < pts.Count; i++)
            {
                Vector2d seg = pts[i] - pts[i - 1];
                double len = seg.Length;
                Point2d mid = pts[i - 1] + seg * 0.5;
                if (len < 6 * t || lamps.Concat(starts).Any(p => p.GetDistanceTo(mid) < 3 * t)) continue;
                Vector2d d = seg / len, s = (d + new Vector2d(-d.Y, d.X)) * (t / Math.Sqrt(2));
                int n = i <= last ? 4 : 3;
                for (int k = 0; k < n; k++)
                {
                    Point2d c = mid + d * ((k - (n - 1) / 2.0) * 0.8 * t);
                    Polyline tick = new Polyline();
                    tick.SetDatabaseDefaults(db);
                    tick.AddVertexAt(0, c - s, 0, 0, 0);
                    tick.AddVertexAt(1, c + s, 0, 0, 0);
                    tick.Layer = StringTable.GetString839();
                    tick.ColorIndex = aci;
                    ms.AppendEntity(tick);
                    tr.AddNewlyCreatedDBObject(tick, true);
                    tick.XData = new ResultBuffer(new TypedValue(1001, StringTable.GetString837()), new TypedValue(1000, room), new TypedValue(1070, (short)group));
                }
                placed++;
            }
        }
        tr.Commit();
        return placed;
    }
}
