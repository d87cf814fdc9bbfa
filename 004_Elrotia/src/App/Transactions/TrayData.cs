/*
 * Stores cable tray route data as extended data on AutoCAD curves and keeps the drawing's trays,
 * their labels and related markers consistent. ReadTrayData and Xdata read and write the same
 * ordered XData layout. The split, join, swap and normalize operations rewrite that data so that
 * start and end drops stay with the matching physical curve ends. Query helpers scan model space
 * for curves that carry the application data, and CollectTrays and LoadTrayLines turn them into
 * plan-coordinate tray lines for calculations. RebuildTrayLabels works in one transaction: it
 * orients and restyles trays, groups abutting trays that have equal data, keeps or creates one
 * label per group, then hands the tray list to the marker and symbol sync.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadPropertyBridge;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.Domain.Trays;
using Elrotia.WPF;
using Resources;
using System.Globalization;

namespace App.Transactions;

/// <summary>Данные трассы кабеленесущей в XData кривой: код типоразмера, отметка дна лотка, признак крышки, процент заполнения, шаг опор, способ
/// монтажа и переразмерения концов.</summary>
internal static class TrayData
{
    public const string RegApp = "OBVOVIO_TRAY";

    /// <summary>Прикладные данные пояснительной надписи трассы – в них хранится ключ родительской полилинии трассы.</summary>
    public const string RegAppLabel = "OBVOVIO_TRAYLBL";

    /// <summary>
    /// In Place the base label offset is MarkHeightMm * h / LabelHeightMm. With both constants at
    /// 2.5, that offset equals h.
    /// </summary>
    private const double MarkHeightMm = 2.5;

    private const double LabelHeightMm = 2.5;

    /// <summary>Прикладные данные трассы; нет данных или кода типоразмера – <c>null</c>.</summary>
    public static TrayPlacement ReadTrayData(DBObject db)
    {
        using ResultBuffer rb = db.GetXDataForApplication(StringTable.aqK());

        // A curve without XData for this application is not a tray, so callers get null.
        if (rb is null)
            return null;

        // Missing items keep these defaults: no code means the result is null, and zero limit and
        // zero step are replaced when the placement is built.
        string code = null, mount = null;
        double elevation = 0, limit = 0, step = 0;
        bool cover = false;

        // The meaning of each 1040 value depends only on its position. Xdata writes elevation,
        // limit and step in that order, so field counts the reals read so far, and any real past
        // the third is ignored.
        int field = 0;
        TrayEndDrop dropStart = null, dropEnd = null;

        foreach (TypedValue tv in rb.AsArray())
        {
            switch (tv.TypeCode)
            {
                // The first string is always the size code. Each later string is first tried as a
                // drop label, and the first one that does not parse as a drop becomes the mount
                // key.
                case 1000:                        // код типоразмера, переразмерения концов, монтаж
                    if (code is null)
                        code = tv.Value as string;
                    else if (TrayEndDrop.TryParseDrop(tv.Value as string) is { } drop)
                    {
                        // Item1 true marks a start drop, matching BuildLabel(true) in Xdata.
                        if (drop.Item1)
                            dropStart = drop.Item2;
                        else
                            dropEnd = drop.Item2;
                    }
                    else if (mount is null)
                        mount = tv.Value as string;
                    break;

                case 1040:                        // отметка, процент заполнения, шаг опор
                    double value = Convert.ToDouble(tv.Value);

                    if (field == 0)
                        elevation = value;
                    else if (field == 1)
                        limit = value;
                    else if (field == 2)
                        step = value;
                    field++;
                    break;

                case 1070:                        // крышка
                    // Any nonzero short means the tray has a cover.
                    cover = Convert.ToInt32(tv.Value) != 0;
                    break;
            }
        }

        // Xdata stores a missing limit as 0, and this reads it back as null. A missing or zero
        // step becomes 1.5. For example, reals 3.2, 0, 0 give elevation 3.2, no limit and step
        // 1.5.
        return code is null ? null : new TrayPlacement(
            code, elevation, cover, limit > 0 ? limit : null, step > 0 ? step : 1.5, TrayMount.Parse(mount), dropStart, dropEnd);
    }

    /// <summary>Объект чертежа является трассой.</summary>
    public static bool IsTrayEntity(Database db, ObjectId id)
    {
        // Null or erased ids are rejected before GetObject, which would otherwise fail on an
        // erased object.
        if (id.IsNull || id.IsErased)
            return false;

        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        using IDisposable scope = TransactionScopes.CreateCommitScope(tr);

        bool found = IsTrayCurve(tr.GetObject(id, OpenMode.ForRead));

        tr.Commit();

        return found;
    }

    /// <summary>Рядом с точкой проходит другая трасса пространства модели.</summary>
    public static bool HasCurveNear(Database db, ObjectId id, Point3d pt, double tol)
    {
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        using IDisposable scope = TransactionScopes.CreateCommitScope(tr);

        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        RXClass rxCurve = RXObject.GetClass(typeof(Curve));
        bool found = false;

        foreach (ObjectId oid in ms)
        {
            // Checking the class on the ObjectId first avoids opening non-curves. The curve being
            // tested is skipped so it cannot match itself.
            if (oid != id && oid.ObjectClass.IsDerivedFrom(rxCurve)
                && tr.GetObject(oid, OpenMode.ForRead) is Curve c && IsTrayCurve(c) && ShortestDistance(c, pt) <= tol)
            {
                found = true;
                // The scan stops at the first tray within tol of the point.
                break;
            }
        }

        tr.Commit();

        return found;
    }

    /// <summary>Кривая с прикладными данными трассы.</summary>
    public static bool IsTrayCurve(DBObject dbObj)
    {
        // Only curves can be trays, even if another entity carries the same application data.
        if (dbObj is not Curve)
            return false;

        using ResultBuffer rb = dbObj.GetXDataForApplication(StringTable.aqK());

        return rb is not null;
    }

    /// <summary>Записывает прикладные данные трассы и приводит её к стилю трасс.</summary>
    public static void WriteTrayData(Transaction tr, Database db, Entity e, TrayPlacement line)
    {
        // The application name must be registered in the database before XData using it can be
        // assigned, so registration comes first.
        DrawingScale.RegisterApp(tr, db, StringTable.aqK());
        e.XData = Xdata(line);
        ApplyTrayStyle(tr, db, e);
    }

    private static ResultBuffer Xdata(TrayPlacement line)
    {
        // This order is the contract ReadTrayData relies on: code, elevation, cover, limit, step,
        // mount key, then optional drops. A null limit is written as 0.
        ResultBuffer rb = new ResultBuffer(
            new TypedValue(1001, StringTable.aqK()),
            new TypedValue(1000, line.Code),
            new TypedValue(1040, line.ElevationM),
            new TypedValue(1070, (short)(line.Cover ? 1 : 0)),
            new TypedValue(1040, line.LimitPercent.GetValueOrDefault()),
            new TypedValue(1040, line.SupportStepM),
            new TypedValue(1000, TrayMount.Get(line.Mounting).Key));

        // Drops are appended after the mount key, start before end, each with its own label form
        // so the reader can tell which end it belongs to.
        TrayEndDrop dropStart = line.DropStart, dropEnd = line.DropEnd;
        if (dropStart != null)
            rb.Add(new TypedValue(1000, dropStart.BuildLabel(true)));
        if (dropEnd != null)
            rb.Add(new TypedValue(1000, dropEnd.BuildLabel(false)));

        return rb;
    }

    /// <summary>Переразмерения концов трассы в точках её ребра подсчёта.</summary>
    public static IReadOnlyList<TrayDrop> CreateTrayDrops(TrayPlacement line, IReadOnlyList<P2> pts)
    {
        // With fewer than two points there are no distinct ends, so no drops are produced.
        if (pts.Count < 2 || (line.DropStart is null && line.DropEnd is null))
            return [];

        List<TrayDrop> drops = new List<TrayDrop>();

        // The start drop sits at the first point and the end drop at the last point, both in the
        // plan units of pts.
        if (line.DropStart is { } start)
            drops.Add(new TrayDrop(pts[0], start.ToM, start.Mounting));

        if (line.DropEnd is { } end)
            drops.Add(new TrayDrop(pts[pts.Count - 1], end.ToM, end.Mounting));

        return drops;
    }

    /// <summary>Делит трассу в точке; переразмерение начала остаётся у первой части, переразмерение конца – у второй.</summary>
    public static Curve SplitTrayCurve(Transaction tr, Database db, Curve trunk, double at, double tol)
    {
        // The data is read from trunk before the split so both resulting parts can be rewritten
        // from the same placement.
        TrayPlacement line = ReadTrayData(trunk);
        Curve rest = TrayRouting.SplitCurveAt(tr, db, trunk, at, tol);

        // A null rest means no split took place. An untagged trunk is split without any XData
        // rewrite.
        if (rest is null || line is null)
            return rest;

        if (!trunk.IsWriteEnabled)
            trunk.UpgradeOpen();

        // Trunk keeps the starting part, so it keeps the start drop and loses the end drop.
        Curve keep = trunk;
        TrayPlacement a = line.Clone();
        a.DropEnd = null;
        keep.XData = Xdata(a);

        Curve cut = rest;
        // The new curve holds the far part: it inherits the end drop and loses the start drop.
        TrayPlacement b = line.Clone();
        b.DropStart = null;
        cut.XData = Xdata(b);

        return rest;
    }

    /// <summary>Делит трассу в двух точках – сначала в дальней, затем в ближней.</summary>
    public static Curve SplitTrayRange(Transaction tr, Database db, Curve trunk, double joinXMm, double joinYMm, double tolMm)
    {
        // Swapping ensures that joinXMm is the nearer point and joinYMm the farther one.
        if (joinXMm > joinYMm)
        {
            double swap = joinXMm;
            joinXMm = joinYMm;
            joinYMm = swap;
        }

        // Splitting at the far point first leaves trunk still covering the near point, so the
        // second split on trunk produces the piece between the two points. If that second split
        // fails, trunk itself is returned.
        SplitTrayCurve(tr, db, trunk, joinYMm, tolMm);
        return SplitTrayCurve(tr, db, trunk, joinXMm, tolMm) ?? trunk;
    }

    /// <summary>Сливает открытые полилинии трасс, продолжающие друг друга по прямой с одинаковыми данными и без переразмерений на стыке.</summary>
    public static int JoinTrayCurves(Transaction tr, Database db, IEnumerable<ObjectId> ids)
    {
        // The tolerance is 0.002 plan units converted to drawing units by dividing by the same
        // scale that CollectTrays multiplies by. For example, a scale of 0.001 gives a tolerance
        // of 2 drawing units.
        double tol = 0.002 / PlanRouteBuilder.GetDrawingUnitScale(db);
        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        // The candidate list is built once. Merged-away polylines are removed from it as the loop
        // runs.
        List<Polyline> open = new List<Polyline>();

        foreach (ObjectId oid in ms)
        {
            if (!oid.IsErased && tr.GetObject(oid, OpenMode.ForRead) is Polyline pl && !pl.Closed && IsTrayCurve(pl))
                open.Add(pl);
        }

        int joined = 0;
        // The guard caps the loop at 500 dequeues, because each merge re-enqueues the surviving
        // polyline.
        int guard = 0;
        Queue<ObjectId> queue = new Queue<ObjectId>(ids);

        while (queue.Count > 0 && guard++ < 500)
        {
            ObjectId id = queue.Dequeue();
            if (id.IsErased)
                continue;

            // Ids that are no longer polylines or carry no tray data are skipped.
            if (tr.GetObject(id, OpenMode.ForRead) is not Polyline path || ReadTrayData(path) is not { } data)
                continue;

            // The end of the path is tried first, then its start.
            foreach (bool atEnd in new[] { true, false })
            {
                Point3d joint = atEnd ? path.EndPoint : path.StartPoint;
                // A neighbour counts as touching if either of its ends, or any point along it,
                // lies within tol of the joint. This makes T-junctions visible as well.
                List<Polyline> touching = open.Where(o => !o.IsErased && o.ObjectId != path.ObjectId
                    && (Gap(o.StartPoint, joint) <= tol || Gap(o.EndPoint, joint) <= tol || ShortestDistance(o, joint) <= tol)).ToList();

                // Only a joint with exactly one neighbour, where both polylines are straight, can
                // merge. Branches with two or more neighbours are left alone.
                if (touching.Count != 1 || !TrayRouting.IsStraightTray(path) || !TrayRouting.IsStraightTray(touching[0]))
                    continue;

                Polyline other = touching[0];
                TrayPlacement otherData = ReadTrayData(other);
                // The data must be equal apart from the drops. Drops are checked separately at the
                // seam.
                if (otherData is null || CloneWithoutDrops(data) != CloneWithoutDrops(otherData))
                    continue;

                // Roles are arranged so that first ends at the joint and second starts there.
                Polyline first = atEnd ? path : other;
                Polyline second = atEnd ? other : path;
                TrayPlacement firstData = atEnd ? data : otherData;
                TrayPlacement secondData = atEnd ? otherData : data;

                // No merge happens when the neighbour only touches mid-span, runs the opposite
                // way, or when a drop sits on the seam.
                if (Gap(first.EndPoint, joint) > tol || Gap(second.StartPoint, joint) > tol || firstData.DropEnd != null || secondData.DropStart != null)
                    continue;

                // Second's first vertex is skipped because it duplicates the joint. Vertices taken
                // from second get zero bulge and width when they are added below.
                List<Point2d> pts = Enumerable.Range(0, first.NumberOfVertices).Select(first.GetPoint2dAt)
                    .Concat(Enumerable.Range(1, second.NumberOfVertices - 1).Select(second.GetPoint2dAt)).ToList();

                // Вершина на стыке, лежащая на одной прямой с соседними, не нужна
                int seam = first.NumberOfVertices - 1;
                if (seam > 0 && seam < pts.Count - 1)
                {
                    Vector2d before = pts[seam] - pts[seam - 1];
                    Vector2d after = pts[seam + 1] - pts[seam];
                    // The seam vertex is dropped only when both sides are longer than tol, their
                    // cross product is within 1e-6 of the product of their lengths, and their dot
                    // product is positive. For example, segments (10,0) then (5,0) give cross 0
                    // and dot 50, so the vertex is removed.
                    if (before.Length > tol && after.Length > tol && Math.Abs(before.X * after.Y - before.Y * after.X) <= 1e-6 * before.Length * after.Length
                        && before.DotProduct(after) > 0)
                    {
                        pts.RemoveAt(seam);
                    }
                }

                if (!first.IsWriteEnabled)
                    first.UpgradeOpen();

                // First is reused in place. Surplus vertices are removed, existing ones are
                // overwritten, and any extra ones are appended.
                while (first.NumberOfVertices > pts.Count)
                    first.RemoveVertexAt(first.NumberOfVertices - 1);

                for (int i = 0; i < pts.Count; i++)
                {
                    if (i < first.NumberOfVertices)
                        first.SetPointAt(i, pts[i]);
                    else
                        first.AddVertexAt(i, pts[i], 0, 0, 0);
                }

                // The merged polyline keeps first's start drop and takes second's end drop.
                TrayPlacement merged = firstData.Clone();
                merged.DropEnd = secondData.DropEnd;
                first.XData = Xdata(merged);

                if (!second.IsWriteEnabled)
                    second.UpgradeOpen();
                second.Erase();
                // Second is removed from the candidates so later scans never match an erased
                // polyline.
                open.Remove(second);
                joined++;
                queue.Enqueue(first.ObjectId);
                // Path has changed, so its other end is not examined here. The re-enqueued first
                // handles that end on a later pass.
                break;
            }
        }

        return joined;
    }

    /// <summary>Переносит концы трасс, примыкавших к прежним концам перемещённых трасс, в их новые концы.</summary>
    public static int SnapTrayEndpoints(Database db, IReadOnlyDictionary<ObjectId, List<Point3d>> moved, ISet<ObjectId> skip)
    {
        // An empty map returns before any transaction is started.
        if (moved.Count == 0)
            return 0;

        // The tolerance is 0.005 plan units expressed in drawing units.
        double tol = 0.005 / PlanRouteBuilder.GetDrawingUnitScale(db);
        int snapped = 0;

        using Transaction tr = db.TransactionManager.StartTransaction();

        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        List<Curve> trays = new List<Curve>();
        RXClass rxCurve = RXObject.GetClass(typeof(Curve));

        foreach (ObjectId oid in ms)
        {
            // Curves in skip are never moved by this method.
            if (oid.ObjectClass.IsDerivedFrom(rxCurve) && !skip.Contains(oid)
                && tr.GetObject(oid, OpenMode.ForRead) is Curve c && IsTrayCurve(c))
            {
                trays.Add(c);
            }
        }

        foreach (KeyValuePair<ObjectId, List<Point3d>> pair in moved)
        {
            // At least an old start and an old end are needed.
            if (pair.Key.IsErased || pair.Value.Count < 2)
                continue;

            if (tr.GetObject(pair.Key, OpenMode.ForRead) is not Curve curve)
                continue;

            Point3d oldStart = pair.Value[0];
            Point3d oldEnd = pair.Value[pair.Value.Count - 1];
            Point3d newStart, newEnd;
            // Reading the endpoints can throw on a degenerate curve. Such curves are skipped.
            try
            {
                newStart = curve.StartPoint;
                newEnd = curve.EndPoint;
            }
            catch
            {
                continue;
            }

            // When the crossed pairing of old and new ends is shorter in total, the curve was
            // reversed, and the new ends are swapped to match. Example: old (0,0)-(10,0) and new
            // (10,1)-(0,1) give a crossed sum of 2 against about 20.1, so the ends are swapped.
            if (Gap(oldStart, newEnd) + Gap(oldEnd, newStart) < Gap(oldStart, newStart) + Gap(oldEnd, newEnd))
                (newStart, newEnd) = (newEnd, newStart);

            foreach ((Point3d from, Point3d to) in new[] { (oldStart, newStart), (oldEnd, newEnd) })
            {
                // Ends that moved no more than the tolerance need no snapping.
                if (Gap(from, to) <= tol)
                    continue;

                foreach (Curve other in trays)
                {
                    try
                    {
                        // Trays on locked layers are not edited.
                        if (((LayerTableRecord)tr.GetObject(other.LayerId, OpenMode.ForRead)).IsLocked)
                            continue;

                        // For a Line, only one endpoint per old point is moved, with the start
                        // checked first. The existing Z value is kept.
                        if (other is Line line)
                        {
                            if (Gap(line.StartPoint, from) <= tol)
                            {
                                if (!line.IsWriteEnabled)
                                    line.UpgradeOpen();
                                line.StartPoint = new Point3d(to.X, to.Y, line.StartPoint.Z);
                                snapped++;
                            }
                            else if (Gap(line.EndPoint, from) <= tol)
                            {
                                if (!line.IsWriteEnabled)
                                    line.UpgradeOpen();
                                line.EndPoint = new Point3d(to.X, to.Y, line.EndPoint.Z);
                                snapped++;
                            }
                        }
                        else if (other is Polyline pl && !pl.Closed)
                        {
                            // For an open polyline, the first vertex and then the last vertex are
                            // checked. Break limits the change to one vertex per polyline and per
                            // old point. SetPointAt takes only X and Y.
                            foreach (int v in new[] { 0, pl.NumberOfVertices - 1 })
                            {
                                if (Gap(pl.GetPoint3dAt(v), from) <= tol)
                                {
                                    if (!pl.IsWriteEnabled)
                                        pl.UpgradeOpen();
                                    pl.SetPointAt(v, new Point2d(to.X, to.Y));
                                    snapped++;
                                    break;
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A failure on one curve is logged and the loop continues with the next
                        // curve.
                        Dbg.Error(StringTable.aqk(), ex);
                    }
                }
            }
        }

        tr.Commit();
        return snapped;
    }

    /// <summary>Меняет местами переразмерения начала и конца – после разворота трассы.</summary>
    private static void SwapDrops(Curve curve)
    {
        TrayPlacement line = ReadTrayData(curve);
        // Nothing is rewritten when there are no drops to exchange.
        if (line is null || (line.DropStart is null && line.DropEnd is null))
            return;

        TrayPlacement swapped = line.Clone();
        swapped.DropStart = line.DropEnd;
        swapped.DropEnd = line.DropStart;
        // The drops are exchanged so that each one stays at the same physical end after the
        // curve's direction was flipped.
        curve.XData = Xdata(swapped);
    }

    /// <summary>Отрезок идёт слева направо, а вертикальный – снизу вверх.</summary>
    public static bool IsOrderedAscending(Point3d a, Point3d b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        // The epsilon scales with segment length and never falls below 1e-6. For example, for
        // (0,0) to (-1e-7, 5) the epsilon is 5e-6, dx falls within it, and dy ≥ 0 makes the
        // segment ascending. A zero-length step also counts as ascending.
        double eps = 1e-6 * Math.Max(1, Math.Sqrt(dx * dx + dy * dy));

        return dx > eps || (Math.Abs(dx) <= eps && dy >= 0);
    }

    /// <summary>Делит ломаную на участки одного направления, каждый развёрнут слева направо (снизу вверх).</summary>
    public static List<List<Point3d>> SplitByDirection(IReadOnlyList<Point3d> points)
    {
        List<List<Point3d>> runs = new List<List<Point3d>>();
        // Fewer than two points give no runs.
        if (points.Count < 2)
            return runs;

        List<Point3d> run = new List<Point3d> { points[0] };
        // The direction stays unknown until the first segment is read.
        bool? ascending = null;

        for (int i = 1; i < points.Count; i++)
        {
            bool step = IsOrderedAscending(points[i - 1], points[i]);

            // When the direction flips, the current run is closed. A descending run is reversed,
            // and the next run starts at the shared turning vertex. For example, (0,0),(5,0),(3,0)
            // gives [(0,0),(5,0)] and [(3,0),(5,0)].
            if (ascending is { } current && current != step)
            {
                if (!current)
                    run.Reverse();
                runs.Add(run);
                run = new List<Point3d> { points[i - 1] };
            }

            ascending = step;
            run.Add(points[i]);
        }

        // The last run still needs its own reversal when it is descending.
        if (ascending == false)
            run.Reverse();
        runs.Add(run);

        return runs;
    }

    /// <summary>Разворачивает трассу, идущую преимущественно справа налево (сверху вниз); <c>true</c> – трасса развёрнута.</summary>
    private static bool NormalizeDirection(Curve curve)
    {
        if (curve is Line line)
        {
            if (IsOrderedAscending(line.StartPoint, line.EndPoint))
                return false;

            // The endpoints are swapped, and then SwapDrops keeps each drop at its physical end.
            line.UpgradeOpen();
            Point3d end = line.EndPoint;
            Point3d start = line.StartPoint;
            line.StartPoint = end;
            line.EndPoint = start;
            SwapDrops(line);
            return true;
        }

        if (curve is not Polyline pl || pl.Closed || pl.NumberOfVertices < 2)
            return false;

        // The lengths of ascending and descending segments are summed. The polyline is reversed
        // only when the descending total is strictly greater, so ties keep their direction. For
        // example, 3 units ascending against 5 descending triggers the reversal.
        double forward = 0, backward = 0;
        for (int i = 1; i < pl.NumberOfVertices; i++)
        {
            Point3d p0 = pl.GetPoint3dAt(i - 1);
            Point3d p1 = pl.GetPoint3dAt(i);

            if (IsOrderedAscending(p0, p1))
                forward += p0.DistanceTo(p1);
            else
                backward += p0.DistanceTo(p1);
        }

        if (backward <= forward)
            return false;

        pl.UpgradeOpen();
        // ReverseCurve reverses the vertex order. SwapDrops then moves the drops to match the new
        // ends.
        pl.ReverseCurve();
        SwapDrops(pl);
        return true;
    }

    /// <summary>Слой, тип и вес линии трассы.</summary>
    public static void ApplyTrayStyle(Transaction tr, Database db, Entity e)
    {
        // The layer is created if needed before the entity is assigned to it. The entity must
        // already be open for write.
        DrawingStandard.EnsureLayer(tr, db, StringTable.NM());

        // Each property is written only when it differs. ColorIndex 256 means ByLayer.
        if (e.Layer != StringTable.NM())
            e.Layer = StringTable.NM();
        if (e.LinetypeId != db.ContinuousLinetype)
            e.LinetypeId = db.ContinuousLinetype;
        if (e.ColorIndex != 256)
            e.ColorIndex = 256;
        if (e.LineWeight != LineWeight.ByLayer)
            e.LineWeight = LineWeight.ByLayer;
    }

    /// <summary>Все трассы пространства модели с точками в плановых координатах.</summary>
    public static List<(ObjectId, TrayPlacement, List<P2>)> CollectTrays(Database db)
    {
        List<(ObjectId, TrayPlacement, List<P2>)> trays = new List<(ObjectId, TrayPlacement, List<P2>)>();
        // Drawing coordinates multiplied by this scale give the plan coordinates returned here.
        double scale = PlanRouteBuilder.GetDrawingUnitScale(db);

        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        using IDisposable scope = TransactionScopes.CreateCommitScope(tr);

        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        RXClass rxCurve = RXObject.GetClass(typeof(Curve));

        foreach (ObjectId oid in ms)
        {
            if (oid.ObjectClass.IsDerivedFrom(rxCurve) && tr.GetObject(oid, OpenMode.ForRead) is Curve c && ReadTrayData(c) is { } line)
            {
                // Curve points are converted to plan units. LoadTrayLines divides by the same
                // scale to look up floors in drawing units.
                trays.Add((oid, line, PlanRouteBuilder.EnumerateCurvePoints(c).Select(p => new P2(p.X * scale, p.Y * scale)).ToList()));
            }
        }

        tr.Commit();
        return trays;
    }

    /// <summary>Трассы с известным типоразмером для расчётов; высота потолка – по этажу начала трассы, вне этажей – из настроек.</summary>
    public static List<TrayLine> LoadTrayLines(Database db, RouteSettings routes = null)
    {
        // Failing to load floors leaves the list empty, so every tray then falls back to the
        // settings height.
        IReadOnlyList<Floor> floors = Array.Empty<Floor>();
        try
        {
            floors = FloorStore.LoadFloors(db);
        }
        catch
        {
        }

        // An explicit settings height wins. Otherwise the active plan's settings are read, unless
        // ElrotiaPlugin.CoreConsole is set. Failures leave the height null.
        double? floorHeight = routes?.FloorHeightM;
        if (!floorHeight.HasValue && !ElrotiaPlugin.CoreConsole)
        {
            try
            {
                floorHeight = PlanSnapshot.ActiveVmFor(db)?.RouteSettings.FloorHeightM;
            }
            catch
            {
            }
        }

        double scale = PlanRouteBuilder.GetDrawingUnitScale(db);

        // Trays with an unknown size, or with fewer than two points, are dropped from the
        // calculation lines.
        return CollectTrays(db)
            .Where(t => t.Item2.Size != null && t.Item3.Count > 1)
            .Select(t =>
            {
                TrayPlacement data = t.Item2;
                List<P2> pts = t.Item3;
                // The floor is looked up at the tray's first point, converted back to drawing
                // units.
                Floor floor = Floor.At(floors, pts[0].X / scale, pts[0].Y / scale);
                double? ceiling = floor is null ? floorHeight : floor.CeilingHeightM;

                // The database handle value serves as the line id. Drops are placed at the first
                // and last plan points.
                return new TrayLine(t.Item1.Handle.Value, pts, data.Size, data.ElevationM, data.Cover, data.LimitPercent, data.SupportStepM, data.Mounting, ceiling)
                {
                    Drops = CreateTrayDrops(data, pts)
                };
            })
            .ToList();
    }

    /// <summary>Ближайшая к точке точка трассы в пределах расстояния (в плане, Z = 0); нет – <c>null</c>.</summary>
    public static Point3d? FindNearestCurvePoint(Database db, Point3d pt, double maxDistance)
    {
        // Without the route layer the model space scan is skipped and the result is null.
        if (!HasRouteLayer(db))
            return null;

        Point3d? nearest = null;
        // Starting at maxDistance makes only points within range count. With ≤, a later curve at
        // an equal distance replaces an earlier one.
        double best = maxDistance;

        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        using IDisposable scope = TransactionScopes.CreateCommitScope(tr);

        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        RXClass rxCurve = RXObject.GetClass(typeof(Curve));

        foreach (ObjectId oid in ms)
        {
            if (!oid.ObjectClass.IsDerivedFrom(rxCurve) || tr.GetObject(oid, OpenMode.ForRead) is not Curve c || !IsTrayCurve(c))
                continue;

            Point3d close;
            try
            {
                // The query point is moved to the curve's Z so the nearest point is found in plan.
                // Curves that throw are skipped.
                close = c.GetClosestPointTo(new Point3d(pt.X, pt.Y, c.StartPoint.Z), false);
            }
            catch
            {
                continue;
            }

            double distance = Math.Sqrt((close.X - pt.X) * (close.X - pt.X) + (close.Y - pt.Y) * (close.Y - pt.Y));
            if (distance <= best)
            {
                best = distance;
                nearest = new Point3d(close.X, close.Y, 0);
            }
        }

        tr.Commit();
        return nearest;
    }

    /// <summary>В чертеже есть слой трасс; при ошибке чтения считается, что есть.</summary>
    private static bool HasRouteLayer(Database db)
    {
        try
        {
            using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
            using IDisposable scope = TransactionScopes.CreateCommitScope(tr);

            bool has = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Has(StringTable.NM());
            tr.Commit();
            return has;
        }
        catch
        {
            // A read error counts as the layer being present, so callers go ahead with their scan
            // instead of skipping it.
            return true;
        }
    }

    /// <summary>Ключ трассы, к которой относится пояснительная надпись; нет данных надписи – <c>null</c>, нет ключа – 0.</summary>
    private static long? MarkHandle(DBObject obj)
    {
        using ResultBuffer rb = obj.GetXDataForApplication(StringTable.Tf());

        if (rb is null)
            return null;

        foreach (TypedValue tv in rb.AsArray())
        {
            // The owning tray's handle is stored as a hex string under group code 1005. The first
            // value that parses is used.
            if (tv.TypeCode == 1005 && tv.Value is string text
                && long.TryParse(text, NumberStyles.HexNumber, null, out long handle))
            {
                return handle;
            }
        }

        // Label data with no parsable key yields 0. RebuildTrayLabels then looks 0 up like any
        // other key, and the label is erased unless a tray has that handle.
        return 0;
    }

    /// <summary>Ориентирует трассы, приводит их к стилю и пересоздаёт пояснительные надписи: одна надпись на группу стыкующихся трасс с одинаковыми
    /// данными. Возвращает число изменений.</summary>
    public static int RebuildTrayLabels(Database db)
    {
        if (!HasRouteLayer(db))
            return 0;

        int count = 0;
        // The label height is 2.5 paper millimetres in model units.
        double unit = DrawingScale.ModelUnitsPerPaperMm(db);
        double h = 2.5 * unit;
        // The join tolerance is the larger of 0.2 plan units and one paper millimetre, both in
        // drawing units.
        double join = Math.Max(0.2 / PlanRouteBuilder.GetDrawingUnitScale(db), unit);
        List<Floor> floors = FloorStore.LoadFloors(db);

        using Transaction tr = db.TransactionManager.StartTransaction();

        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        List<(Curve curve, TrayPlacement line)> trays = new List<(Curve, TrayPlacement)>();
        // Maps a tray's handle value to its index in trays, so label keys can be resolved.
        Dictionary<long, int> byHandle = new Dictionary<long, int>();
        List<(MText mtext, long handle)> marks = new List<(MText, long)>();
        List<Entity> extents = new List<Entity>();
        List<BlockReference> shafts = new List<BlockReference>();
        RXClass rxCurve = RXObject.GetClass(typeof(Curve));

        // Erasing a label is best effort. Every successful erase counts as a change.
        void EraseLabel(MText label)
        {
            try
            {
                label.UpgradeOpen();
                label.Erase();
                count++;
            }
            catch
            {
            }
        }

        foreach (ObjectId oid in ms)
        {
            // Model space entities are sorted into four lists: labels with a tray key, marker
            // texts, marker blocks or shaft blocks, and tagged curves.
            if (oid.ObjectClass.DxfName == StringTable.wg())
            {
                if (tr.GetObject(oid, OpenMode.ForRead) is MText mt)
                {
                    if (MarkHandle(mt) is { } markHandle)
                        marks.Add((mt, markHandle));
                    else if (TrayMarkers.HasTrayMarker(mt))
                        extents.Add(mt);
                }
            }
            else if (oid.ObjectClass.DxfName == StringTable.CachedString592())
            {
                if (tr.GetObject(oid, OpenMode.ForRead) is BlockReference br)
                {
                    if (TrayMarkers.HasTrayMarker(br))
                        extents.Add(br);
                    else if (TraySymbols.HasTrayXData(br))
                        shafts.Add(br);
                }
            }
            else if (oid.ObjectClass.IsDerivedFrom(rxCurve))
            {
                if (tr.GetObject(oid, OpenMode.ForRead) is Curve c && ReadTrayData(c) is { } line)
                {
                    byHandle[c.Handle.Value] = trays.Count;
                    trays.Add((c, line));
                }
            }
        }

        // With nothing relevant in the drawing, the read-only transaction is committed and no
        // changes are reported.
        if (trays.Count == 0 && marks.Count == 0 && extents.Count == 0 && shafts.Count == 0)
        {
            tr.Commit();
            return 0;
        }

        if (trays.Count > 0)
            DrawingStandard.EnsureLayer(tr, db, StringTable.NN());

        foreach ((Curve curve, TrayPlacement line) in trays)
        {
            try
            {
                // Orientation comes before labelling, because labels are placed from the curve's
                // segments.
                if (NormalizeDirection(curve))
                    count++;
            }
            catch
            {
            }

            try
            {
                // Trays that already have the tray style are not opened for write.
                if (curve.Layer == StringTable.NM() && curve.LinetypeId == db.ContinuousLinetype
                    && curve.ColorIndex == 256 && curve.LineWeight == LineWeight.ByLayer)
                    continue;

                if (!curve.IsWriteEnabled)
                    curve.UpgradeOpen();
                ApplyTrayStyle(tr, db, curve);
                count++;
            }
            catch
            {
            }
        }

        // Надписи с действующей ссылкой на трассу – по одной на трассу, остальные удаляются
        Dictionary<int, MText> remark = new Dictionary<int, MText>();
        foreach ((MText mt, long markHandle) in marks)
        {
            // The first label found for a tray is kept. Later duplicates, and labels whose tray no
            // longer exists, are erased.
            if (byHandle.TryGetValue(markHandle, out int i) && !remark.ContainsKey(i))
                remark[i] = mt;
            else
                EraseLabel(mt);
        }

        // Ends and longest-segment lengths are cached per tray index for the grouping and ordering
        // below.
        List<(Point3d, Point3d)?> ends = trays.Select(x => Ends(x.curve)).ToList();
        List<double> longest = trays.Select(x => Longest(x.curve)).ToList();

        // Трассы с одинаковыми данными (без учёта переразмерений), стыкующиеся концами, получают одну общую надпись
        int[] parent = Enumerable.Range(0, trays.Count).ToArray();
        // Root uses path compression, so each lookup flattens the chain toward the group's root.
        int Root(int i) => parent[i] == i ? i : parent[i] = Root(parent[i]);

        for (int i = 0; i < trays.Count; i++)
        {
            for (int j = i + 1; j < trays.Count; j++)
            {
                TrayPlacement a = CloneWithoutDrops(trays[i].line), b = CloneWithoutDrops(trays[j].line);

                if (a != b || ends[i] is not { } ei || ends[j] is not { } ej)
                    continue;

                // Two trays are joined when either end of one lies within join of the other curve.
                // This covers end-to-end joints as well as T-joints.
                if (ShortestDistance(trays[j].curve, ei.Item1) <= join || ShortestDistance(trays[j].curve, ei.Item2) <= join
                    || ShortestDistance(trays[i].curve, ej.Item1) <= join || ShortestDistance(trays[i].curve, ej.Item2) <= join)
                {
                    parent[Root(i)] = Root(j);
                }
            }
        }

        // Returns the full label, or just the level when the tray is too short and lies next to a
        // tray of the same size code.
        string ResolveLabel(Curve tray, TrayPlacement data)
        {
            string text = Label(tray, data, floors);

            // The full text is kept when the longest segment can hold about 0.6h per character.
            // For example, 20 characters with h = 2.5 need 30 drawing units.
            if (Longest(tray) >= text.Length * 0.6 * h || Ends(tray) is not { } trayEnds)
                return text;

            // Короткая трасса рядом с трассой того же типоразмера подписывается только отметкой
            if (!trays.Any(t => t.curve != tray && t.line.Code == data.Code
                && (ShortestDistance(t.curve, trayEnds.Item1) <= join || ShortestDistance(t.curve, trayEnds.Item2) <= join)))
                return text;

            // The level is the floor level at the tray's start plus the tray elevation. Outside
            // any floor the floor level counts as 0.
            return TrayLine.LevelText((Floor.At(floors, trayEnds.Item1.X, trayEnds.Item1.Y)?.LevelM ?? 0) + data.ElevationM);
        }

        // Counts lower trays passing near the midpoint of the longest segment. Each one pushes the
        // label one more line away in Place.
        int Crossings(Curve tray, TrayPlacement data)
        {
            List<Point3d> pts = PlanRouteBuilder.EnumerateCurvePoints(tray).ToList();
            if (pts.Count < 2)
                return 0;

            int k = 1;
            for (int l = 2; l < pts.Count; l++)
            {
                if (pts[l - 1].DistanceTo(pts[l]) > pts[k - 1].DistanceTo(pts[k]))
                    k = l;
            }

            Point3d mid = new Point3d((pts[k - 1].X + pts[k].X) / 2, (pts[k - 1].Y + pts[k].Y) / 2, 0);

            // A tray counts only if its elevation is lower by more than 1e-9.
            return trays.Count(t => t.curve != tray && t.line.ElevationM < data.ElevationM - 1e-9 && ShortestDistance(t.curve, mid) <= join);
        }

        // Model space is opened for write, and the text style resolved, only when the first new
        // label is needed.
        BlockTableRecord mark = null;
        ObjectId markStyle = ObjectId.Null;
        foreach (IGrouping<int, int> group in Enumerable.Range(0, trays.Count).GroupBy(Root))
        {
            // Group members are ordered longest first. The host is the longest member that already
            // has a label.
            List<int> members = group.OrderByDescending(i => longest[i]).ToList();
            // Casting to int? makes FirstOrDefault return null, rather than index 0, when no
            // member has a label.
            int? host = members.Cast<int?>().FirstOrDefault(i => remark.ContainsKey(i!.Value));

            foreach (int i in members)
            {
                // All other labels in the group are erased, so each group keeps at most one label.
                if (i != host && remark.TryGetValue(i, out MText mt))
                    EraseLabel(mt);
            }

            if (host is { } h0)
            {
                (Curve curve, TrayPlacement line) = trays[h0];
                MText mt = remark[h0];
                string text = ResolveLabel(curve, line);
                int depth = Crossings(curve, line);
                // The label is repositioned when it has drifted more than (12 + 4·depth) paper mm
                // from the tray, or when another kept label lies within half a text height. For
                // example, depth 1 allows 16 paper mm.
                bool upgrade = ShortestDistance(curve, mt.Location) > (12 + 4 * depth) * unit
                    || remark.Values.Any(o => o != mt && Gap(o.Location, mt.Location) < 0.5 * h);
                bool layer = mt.Layer == StringTable.NN();

                // The label is opened for write only when its text, position or layer needs to
                // change.
                if (mt.Contents != text || upgrade || !layer)
                {
                    try
                    {
                        mt.UpgradeOpen();
                        if (!layer)
                            mt.Layer = StringTable.NN();
                        if (mt.Contents != text)
                            mt.Contents = text;
                        if (upgrade)
                            Place(mt, curve, h, depth);
                        count++;
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                (Curve curve, TrayPlacement line) = trays[members[0]];

                if (mark is null)
                {
                    mark = (BlockTableRecord)tr.GetObject(ms.ObjectId, OpenMode.ForWrite);
                    DrawingScale.RegisterApp(tr, db, StringTable.Tf());
                    markStyle = DrawingStandard.EnsureTextStyle(tr, db);
                }

                // A missing group label is created for the longest member.
                MText mt0 = new MText { Contents = ResolveLabel(curve, line), TextHeight = h, TextStyleId = markStyle, Attachment = AttachmentPoint.BottomCenter };
                mt0.Layer = StringTable.NN();
                MText placed = mt0;
                Place(placed, curve, h, Crossings(curve, line));
                mark.AppendEntity(placed);
                // The label is made database-resident before its XData is attached. The key is the
                // tray handle in hex, which MarkHandle parses back.
                tr.AddNewlyCreatedDBObject(placed, true);
                placed.XData = new ResultBuffer(new TypedValue(1001, StringTable.Tf()), new TypedValue(1005, curve.Handle.ToString()));
                count++;
            }
        }

        try
        {
            // Errors in marker sync are logged so that the label changes are still committed.
            count += TrayMarkers.ReplaceTrayMarkers(tr, db, trays, extents, floors);
        }
        catch (System.Exception ex)
        {
            Dbg.Error(StringTable.aqL(), ex);
        }

        try
        {
            // Symbol block sync gets the same tray list. Its errors are logged in the same way.
            count += TraySymbols.SyncTrayBlocks(tr, db, trays, shafts);
        }
        catch (System.Exception ex)
        {
            Dbg.Error(StringTable.aql(), ex);
        }

        tr.Commit();
        return count;
    }

    /// <summary>
    /// Distance in plan only: Z is ignored.
    /// </summary>
    private static double Gap(Point3d a, Point3d b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Начало и конец кривой; не читаются – <c>null</c>.</summary>
    private static (Point3d, Point3d)? Ends(Curve c)
    {
        try
        {
            return (c.StartPoint, c.EndPoint);
        }
        catch
        {
            // A null result keeps the tray out of the grouping and out of the short-label check.
            return null;
        }
    }

    private static double Longest(Curve curve)
    {
        // Returns the longest single segment, not the total length. Fewer than two points give 0.
        List<Point3d> pts = PlanRouteBuilder.EnumerateCurvePoints(curve).ToList();
        double length = 0;

        for (int i = 1; i < pts.Count; i++)
            length = Math.Max(length, pts[i - 1].DistanceTo(pts[i]));

        return length;
    }

    private static string Label(Curve curve, TrayPlacement line, IReadOnlyList<Floor> floors)
    {
        Point3d a;
        try
        {
            // An unreadable start point falls back to the origin for the floor lookup.
            a = curve.StartPoint;
        }
        catch
        {
            a = Point3d.Origin;
        }

        double level = Floor.At(floors, a.X, a.Y)?.LevelM ?? 0;

        // With a known size, the label comes from a temporary TrayLine. Otherwise it is the code
        // between StringTable fragments, followed by the level text.
        return line.Size is { } size
            ? new TrayLine(0, [], size, line.ElevationM, line.Cover, null, 1.5, default(TrayMounting), null).Label(level)
            : StringTable.aqM() + line.Code + StringTable.aqm() + TrayLine.LevelText(level + line.ElevationM);
    }

    private static double ShortestDistance(Curve curve, Point3d pt)
    {
        try
        {
            // The query point is moved to the curve's Z. A failed lookup returns infinity, so that
            // curve never passes any tolerance.
            Point3d close = curve.GetClosestPointTo(new Point3d(pt.X, pt.Y, curve.StartPoint.Z), false);

            return Math.Sqrt((close.X - pt.X) * (close.X - pt.X) + (close.Y - pt.Y) * (close.Y - pt.Y));
        }
        catch
        {
            return double.PositiveInfinity;
        }
    }

    /// <summary>Пояснительная надпись ставится над серединой самого длинного сегмента трассы, вдоль него; каждая нижележащая трасса рядом отодвигает
    /// надпись ещё на строку.</summary>
    private static void Place(MText mt, Curve curve, double h, int depth = 0)
    {
        List<Point3d> pts = PlanRouteBuilder.EnumerateCurvePoints(curve).ToList();

        Point3d p0 = Point3d.Origin;
        Point3d p1 = new Point3d(1, 0, 0);
        // Starting at -1 makes the first segment win. With fewer than two points the default
        // segment along X is used.
        double longest = -1;
        for (int i = 1; i < pts.Count; i++)
        {
            double length = pts[i - 1].DistanceTo(pts[i]);
            if (length > longest)
            {
                longest = length;
                p0 = pts[i - 1];
                p1 = pts[i];
            }
        }

        Vector3d d = longest > 1e-9 ? (p1 - p0).GetNormal() : Vector3d.XAxis;
        // The direction is flipped to point rightward, or upward when vertical, so the text never
        // reads upside down.
        if (d.X < -1e-9 || (Math.Abs(d.X) < 1e-9 && d.Y < 0))
            d = -d;

        // This normal lies to the left of the direction, which puts the label above a
        // left-to-right segment.
        Vector3d n = new Vector3d(-d.Y, d.X, 0);
        Point3d mid = p0 + (p1 - p0) * 0.5;

        // The offset is h + 0.6h + 1.6h per lower tray. For example, h = 250 with depth 1 gives
        // 800 units above the midpoint.
        mt.Location = new Point3d(mid.X, mid.Y, 0) + n * (MarkHeightMm * h / LabelHeightMm + 0.6 * h + depth * 1.6 * h);
        mt.Rotation = Math.Atan2(d.Y, d.X);
    }

    internal static TrayPlacement CloneWithoutDrops(TrayPlacement line)
    {
        // Working on a clone leaves the caller's placement unchanged. The copy is used for
        // comparing trays while ignoring drops.
        TrayPlacement copy = line.Clone();
        copy.DropStart = null;
        copy.DropEnd = null;
        return copy;
    }
}
