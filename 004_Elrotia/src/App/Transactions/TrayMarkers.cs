/*
 * Builds level-change markers for trays on the plan: an arrow block plus a level caption wherever
 * a tray drops at its end or meets a tray at a different elevation. ReplaceTrayMarkers first
 * gathers marks from per-tray drops and from touching endpoints of tray pairs. It then compares
 * them with the existing marker entities and leaves the drawing untouched when they already match.
 * Otherwise it erases the old entities and inserts a scaled block reference and an MText for each
 * mark, creating the arrow block definitions on first use and tagging both entities with xdata
 * that holds the tray's handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcadPropertyBridge;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Models;
using Elrotia.Domain.Trays;
using Resources;

namespace App.Transactions;

/// <summary>
/// Знаки перепадов высот коробов (стрелка вверх/вниз) и подписи уровней возле них.
/// </summary>
internal static class TrayMarkers
{
    public const string RegApp = "OBVOVIO_TRAYDROP";
    private const string BlockDown = "OBVOVIO_ЛОТОК_ВНИЗ";
    private const string BlockUp = "OBVOVIO_ЛОТОК_ВВЕРХ";
    /// <summary>
    /// Text height and caption offset from the arrow's insertion point, in paper millimetres; each
    /// is multiplied by model units per paper mm, so with 100 units per mm the caption sits 150
    /// right of and 320 below the arrow.
    /// </summary>
    private const double TextHeightMm = 2.5;
    private const double TextRightMm = 1.5;
    private const double TextDownMm = 3.2;

    public static bool HasTrayMarker(DBObject e)
    {
        // The ResultBuffer is disposed on return; only its presence matters, so any xdata under
        // that application name counts as a marker.
        using var xd = e.GetXDataForApplication(StringTable.Te());
        return xd is not null;
    }

    /// <summary>Блок-знак: плоская стрелка + в плоскости XY; «вверх» — зеркало.</summary>
    private static ObjectId EnsureDirBlock(Transaction tr, Database db, bool up)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var name = up ? BlockUp : BlockDown;
        // The definition is built once per drawing and is found by name on later calls.
        if (bt.Has(name)) return bt[name];
        var btr = new BlockTableRecord { Name = name };
        ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite)).Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);
        var poly = new Polyline();
        // Two vertices with bulge 1 make two semicircles, a circle of radius 0.375; the constant
        // width 0.75 fills it from the centre out to radius 0.75, giving a solid dot at the
        // insertion point.
        poly.AddVertexAt(0, new Point2d(-0.375, 0), 1.0, 0.75, 0.75);
        poly.AddVertexAt(1, new Point2d(0.375, 0), 1.0, 0.75, 0.75);
        poly.Closed = true;
        Add(poly);
        // d mirrors the arrow through the origin: for the down block the tip is at (4.24, 4.24)
        // and the shaft end at (2.97, 2.97), and for the up block both are negated; s = √0.5 keeps
        // the points on the 45° diagonal.
        double d = up ? -1 : 1;
        double s = System.Math.Sqrt(0.5);
        var tip = new Point3d(d * 6.0 * s, d * 6.0 * s, 0);
        var bb = new Point3d(d * 4.2 * s, d * 4.2 * s, 0);
        Add(new Line(Point3d.Origin, bb));
        // The arrowhead's base corners sit 0.45 either side of the shaft end, perpendicular to the
        // diagonal, so the head is 0.9 wide and 1.8 long.
        Add(new Solid(tip,
            new Point3d(bb.X - 0.45 * s, bb.Y + 0.45 * s, 0),
            new Point3d(bb.X + 0.45 * s, bb.Y - 0.45 * s, 0)));
        return btr.Id;

        // Layer 0, colour ByBlock and lineweight ByBlock let each reference's own layer and
        // properties control how the arrow draws.
        void Add(Entity e) { e.SetDatabaseDefaults(db); e.Layer = "0"; e.ColorIndex = 0; e.LineWeight = LineWeight.ByBlock; btr.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
    }

    /// <summary>
    /// Plan distance only: Z is ignored, so trays at different elevations can still meet.
    /// </summary>
    private static double Dist(Point3d p, Point3d q)
        => System.Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y));

    /// <summary>Начало и конец кривой; null, если их не удалось получить.</summary>
    internal static (Point3d a, Point3d b)? TryGetEndpoints(Curve c)
    {
        // Curves that throw from StartPoint or EndPoint yield null, and callers skip them.
        try
        {
            return (c.StartPoint, c.EndPoint);
        }
        catch { return null; }
    }

    internal static double DistanceToCurveXY(Curve e, Point3d p)
    {
        try
        {
            // p is moved to the curve's start Z before the search, and extend=false keeps the
            // closest point on the curve itself; a failure gives double.MaxValue, so any distance
            // test against it fails.
            var c = e.GetClosestPointTo(new Point3d(p.X, p.Y, e.StartPoint.Z), false);
            return System.Math.Sqrt((c.X - p.X) * (c.X - p.X) + (c.Y - p.Y) * (c.Y - p.Y));
        }
        catch { return double.MaxValue; }
    }

    /// <summary>Заменяет старые знаки и подписи новыми: спуски на концах коробов и стыки
    /// коробов разной высоты. Возвращает число удалённых и созданных объектов.</summary>
    public static int ReplaceTrayMarkers(Transaction tr, Database db, IReadOnlyList<(Curve c, TrayPlacement v)> trays,
        IReadOnlyList<Entity> old, IReadOnlyList<Floor> floors)
    {
        double paper = DrawingScale.ModelUnitsPerPaperMm(db);
        var marksAll = new List<(long hc, bool isUp, Point3d loc, string text)>();
        foreach (var (c, v) in trays)
        {
            if (v.DropStart is null && v.DropEnd is null) continue;
            Point3d s, p;
            try { s = c.StartPoint; p = c.EndPoint; } catch { continue; }
            foreach (var (drop, end) in new[] { (v.DropStart, s), (v.DropEnd, p) })
            {
                // Drops within 0.05 m of the tray's elevation are ignored; a tray at 2.40 with a
                // drop to 2.43 gets no mark, while one with a drop to 0.50 gets a mark whose flag
                // is true because the target is lower.
                if (drop is null || System.Math.Abs(drop.ToM - v.ElevationM) < 0.05) continue;
                // The caption is the floor level at that point plus the drop target; where no
                // floor is found, the level counts as 0.
                double fl = Floor.At(floors, end.X, end.Y)?.LevelM ?? 0.0;
                marksAll.Add((c.Handle.Value, drop.ToM < v.ElevationM,
                    new Point3d(end.X, end.Y, 0), StringTable.aqB() + TrayLine.LevelText(fl + drop.ToM)));
            }
        }
        // Tolerances of 0.02 and 0.1 are divided by the drawing unit scale; with a scale of 0.001
        // they become 20 and 100 drawing units.
        double eps = 0.02 / PlanRouteBuilder.GetDrawingUnitScale(db);
        double merge = 0.1 / PlanRouteBuilder.GetDrawingUnitScale(db);
        for (int i = 0; i < trays.Count; i++)
            for (int j = i + 1; j < trays.Count; j++)
            {
                var (a, va) = trays[i]; var (b, vb) = trays[j];
                if (System.Math.Abs(va.ElevationM - vb.ElevationM) < 0.05) continue;
                if (TryGetEndpoints(a) is not { } ea || TryGetEndpoints(b) is not { } eb) continue;
                // Только сомкнутые концы; стык не отмечается, если b уходит вдоль a.
                foreach (var (from, up) in new[] { (ea.a, false), (ea.b, true) })
                    foreach (var to in new[] { eb.a, eb.b })
                    {
                        if (Dist(from, to) > eps) continue;
                        // next is the vertex of b beside the touching end: the second vertex when
                        // b starts there, otherwise the one before last; Min and Max keep
                        // one-point lists in range.
                        var bPts = PlanRouteBuilder.EnumerateCurvePoints(b).ToList();
                        var next = Dist(bPts[0], to) <= eps
                            ? bPts[System.Math.Min(1, bPts.Count - 1)]
                            : bPts[System.Math.Max(0, bPts.Count - 2)];
                        // If the midpoint of b's first segment from the junction lies within merge
                        // of a, then b continues along a and no junction mark is made.
                        if (DistanceToCurveXY(a, new Point3d((to.X + next.X) / 2, (to.Y + next.Y) / 2, 0)) <= merge) continue;
                        // At a's end the higher level comes from a, and at a's start it comes from
                        // b; a at 3.0 ending on b at 2.0 gives hi 3.0, lo 2.0, a true flag and the
                        // caption LevelText(3.0) > LevelText(2.0).
                        double hi = up ? va.ElevationM : vb.ElevationM;
                        double lo = up ? vb.ElevationM : va.ElevationM;
                        double fl = Floor.At(floors, from.X, from.Y)?.LevelM ?? 0.0;
                        marksAll.Add((a.Handle.Value, lo < hi, new Point3d(from.X, from.Y, 0),
                            TrayLine.LevelText(fl + hi) + " > " + TrayLine.LevelText(fl + lo)));
                    }
            }

        var refs = old.OfType<BlockReference>().ToList();
        var texts = old.OfType<MText>().ToList();
        // Noop повторного запуска: состав меток/надписей уже совпал с текущим (tol = 1e-6 * paper)
        // — не перерисовываем, undo не пополняется.
        if (refs.Count == marksAll.Count && texts.Count == marksAll.Count
            && old.All(e => e.Layer == StringTable.NN())
            && marksAll.All(w => refs.Any(e =>
            Dist(e.Position, w.loc) <= 1E-06 * System.Math.Max(1.0, paper)
            && e.Name == (w.isUp ? BlockUp : BlockDown)
            && System.Math.Abs(e.ScaleFactors.X - paper) <= 1E-09 * paper)
            && texts.Any(e => e.Contents == w.text
            && Dist(e.Location, new Point3d(w.loc.X + TextRightMm * paper,
                w.loc.Y - TextDownMm * paper, 0)) <= 1E-06 * System.Math.Max(1.0, paper))))
            return 0;
        // Every old entity is erased whether or not it matches a new mark, so the set is rebuilt
        // entirely.
        int erased = 0;
        foreach (var old1 in old)
        {
            // Erase needs the object open for write, so entities passed in read-only are upgraded
            // first.
            if (!old1.IsWriteEnabled) old1.UpgradeOpen();
            old1.Erase(); erased++;
        }
        // With no marks, the layer, text style and application registration are not created.
        if (marksAll.Count == 0) return erased;
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        // Registration comes before any XData is attached below, because xdata needs its
        // application name registered in the drawing.
        DrawingScale.RegisterApp(tr, db, StringTable.Te());
        DrawingStandard.EnsureLayer(tr, db, StringTable.NN());
        var tid = DrawingStandard.EnsureTextStyle(tr, db);
        foreach (var w in marksAll)
        {
            // Scaling by paper makes one block unit equal one paper millimetre at any drawing
            // scale.
            var br = new BlockReference(w.loc, EnsureDirBlock(tr, db, w.isUp))
            { ScaleFactors = new Scale3d(paper) };
            br.Layer = StringTable.NN();
            ms.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
            br.XData = MarkXData(w);
            var mt = new MText { Contents = w.text, TextHeight = TextHeightMm * paper, TextStyleId = tid,
                Attachment = AttachmentPoint.TopLeft,
                Location = new Point3d(w.loc.X + TextRightMm * paper, w.loc.Y - TextDownMm * paper, 0) };
            mt.Layer = StringTable.NN();
            ms.AppendEntity(mt); tr.AddNewlyCreatedDBObject(mt, true);
            mt.XData = MarkXData(w);
            // Each mark adds one reference and one MText to the returned count.
            erased += 2;
        }
        return erased;
    }

    /// <summary>
    /// Group 1001 names the application and group 1005 stores a handle, here the handle of the tray
    /// that produced the mark.
    /// </summary>
    static ResultBuffer MarkXData((long hc, bool isUp, Point3d loc, string text) w)
        => new ResultBuffer(new TypedValue(1001, StringTable.Te()),
            new TypedValue(1005, w.hc.ToString(StringTable.CachedString523())));
}
