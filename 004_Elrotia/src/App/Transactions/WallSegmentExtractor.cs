/*
 * Builds and caches, per open drawing, lists of 2D line segments taken from ModelSpace entities,
 * both for a WallIndex and for room outlines. Each public getter reads floor layer names from
 * FloorStore and opens ModelSpace in an open/close transaction. It skips objects by DXF class name
 * before opening them, filters by layer, and hands each entity to a recursive collector that
 * flattens lines, polylines, arcs and exploded blocks into segments. Two static dictionaries keyed
 * by the native Database pointer hold results until Invalidate or ClearRoomSegments removes them.
 * GetWallIndexChecked falls back to an uncached scan of all of ModelSpace when no floor has a
 * layer.
 */
using AcadPropertyBridge;
using Elrotia.Domain.Plan;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;

namespace App.Transactions;

/// <summary>
/// Кеш WallIndex и сегментов границ комнат по drawing (per-Database).
/// Построение сканирует ModelSpace — долго на больших чертежах.
/// </summary>
internal static class WallSegmentExtractor
{
    // key — UnmanagedObject Database.
    private static readonly Dictionary<nint, WallIndex> Cache = new();
    /// <summary>
    /// Room segment lists, keyed the same way as Cache; the stored list instance itself is what
    /// callers receive.
    /// </summary>
    private static readonly Dictionary<nint, System.Collections.Generic.List<(P2 A, P2 B)>> RoomCache = new();

    /// <summary>Инвалидировать кеш при закрытии документа.</summary>
    public static void Invalidate(Database db)
    {
        // Both caches share the key, so closing a drawing clears both; the next getter call
        // rescans ModelSpace.
        Cache.Remove(db.UnmanagedObject);
        RoomCache.Remove(db.UnmanagedObject);
    }

    /// <summary>
    /// Построить WallIndex из слоёв этажей этого Database.
    /// Кешируется: первый вызов сканирует ModelSpace (дорого), последующие
    /// возвращают cached.
    /// </summary>
    public static WallIndex? GetWallIndex(Database db, double gridStep)
    {
        if (Cache.TryGetValue(db.UnmanagedObject, out var cached))
            return cached;

        // Layer names compare case-insensitively and floors with an empty layer name are dropped,
        // so floors on layers A and a count as one entry.
        var wallLayers = new HashSet<string>(
            FloorStore.LoadFloors(db).Select(f => f.LayerName!).Where(x => x.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        // Null is not stored in Cache, so each call on a drawing without floor layers reloads the
        // floors.
        if (wallLayers.Count == 0)
            return null; // без слоёв этажей — не индексируем

        var segs = new List<(P2 A, P2 B)>();

        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        using var _p = TransactionScopes.CreateCommitScope(tr);
        var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in btr)
        {
            // Грубая class-проверка ДО GetObject — экономит open() для прочих объектов.
            var dxf = id.ObjectClass.DxfName;
            // Only four DXF class names supplied by StringTable pass; every other object is
            // skipped without being opened.
            if (dxf != StringTable.WallDxfNameA() && dxf != StringTable.GetString1042()
                && dxf != StringTable.WallDxfNameC() && dxf != StringTable.CachedString592())
                continue;

            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
            if (!wallLayers.Contains(e.Layer)) continue; // walls indexed by their floor's layer
            CollectWallSegments(e, segs, depth: 0);
        }
        tr.Commit();

        // The key ignores gridStep, so later calls return this index even when they pass a
        // different grid step.
        var index = new WallIndex(segs, gridStep);
        Cache[db.UnmanagedObject] = index;
        return index;
    }

    /// <summary>
    /// Если есть этаж со слоем — обычный GetWallIndex. Иначе сканирует весь
    /// ModelSpace (кроме исключённых слоёв и собственных блоков);
    /// hasLayers = true, если найдены сегменты.
    /// </summary>
    public static WallIndex? GetWallIndexChecked(Database db, double gridStep, out bool hasLayers)
    {
        hasLayers = false;
        var floors = FloorStore.LoadFloors(db);
        // If any floor has a layer name, the layer-filtered cached path is used, and hasLayers
        // reports whether it produced an index.
        if (floors.Any(f => f.LayerName.Length > 0))
        {
            var layerIndex = GetWallIndex(db, gridStep);
            hasLayers = layerIndex != null;
            return layerIndex;
        }

        // Fallback path: every accepted entity in ModelSpace is scanned, and the result is not
        // cached, so each call rescans.
        var segs = new List<(P2 A, P2 B)>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        using var _p = TransactionScopes.CreateCommitScope(tr);
        var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in btr)
        {
            var dxf = id.ObjectClass.DxfName;
            if (dxf != StringTable.WallDxfNameA() && dxf != StringTable.GetString1042()
                && dxf != StringTable.WallDxfNameC() && dxf != StringTable.CachedString592())
                continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
            // Entities on layers whose name begins with a StringTable prefix are left out,
            // compared case-insensitively.
            if (e.Layer.StartsWith(StringTable.ExcludedLayerPrefix(), StringComparison.OrdinalIgnoreCase))
                continue;
            // Guard: skip block references that belong to the plugin's own block library
            if (e is BlockReference br)
            {
                // The referenced block definition is opened only to test its name against a
                // prefix.
                var btrChild = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                if (btrChild != null && btrChild.Name.StartsWith(StringTable.StringAt43(), StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            CollectWallSegments(e, segs, depth: 0);
            // The cap is checked after each top-level entity, so the list can exceed 200,000 by
            // whatever that last entity added.
            if (segs.Count > 200_000) break;
        }
        tr.Commit();
        // Here hasLayers means segments were found, not that floor layers exist.
        hasLayers = segs.Count > 0;
        return segs.Count > 0 ? new WallIndex(segs, gridStep) : null;
    }

    /// <summary>
    /// Кеш room-границ per-drawing. Аналогично WallIndex, но возвращает
    /// геометрию слоёв этажей как список сегментов.
    /// Инвалидация — Invalidate(Database) или ClearRoomSegments(Database).
    /// </summary>
    public static System.Collections.Generic.List<(P2 A, P2 B)>? GetRoomSegments(Database db)
    {
        // An empty segment list is cached too, unlike the null returned when no floor has a layer.
        if (RoomCache.TryGetValue(db.UnmanagedObject, out var cached))
            return cached;

        var roomLayers = new HashSet<string>(
            FloorStore.LoadFloors(db).Select(f => f.LayerName!).Where(x => x.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        if (roomLayers.Count == 0)
            return null; // без слоёв этажей — очертаний нет

        // The grid step is the reciprocal of the drawing unit scale. A scale of 1 gives 1.0, so
        // arcs under radius 1.5 and blocks under 4 units in both width and height are dropped. A
        // scale of 1000 gives 0.001.
        double gridStep = 1.0 / PlanRouteBuilder.GetDrawingUnitScale(db);
        var segs = new System.Collections.Generic.List<(P2 A, P2 B)>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        using var _p = TransactionScopes.CreateCommitScope(tr);
        var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in btr)
        {
            var dxf = id.ObjectClass.DxfName;
            // Accepts the four wall class names plus one more class name from StringTable.
            if (dxf != StringTable.WallDxfNameA() && dxf != StringTable.GetString1042()
                && dxf != StringTable.WallDxfNameC() && dxf != StringTable.CachedString592()
                    && dxf != StringTable.RoomDxfNameExtra())
                continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
            if (!roomLayers.Contains(e.Layer)) continue;
            // Uses the arc-aware collector with a size cut-off, unlike the wall index.
            CollectSegments(e, segs, depth: 0, gridStep: gridStep);
        }
        tr.Commit();
        RoomCache[db.UnmanagedObject] = segs;
        return segs;
    }

    /// <summary>
    /// Инвалидировать только room-кеш.
    /// </summary>
    public static void ClearRoomSegments(Database db) => RoomCache.Remove(db.UnmanagedObject);

    /// <summary>
    /// Рекурсивно собирает сегменты из entity. Для Line/Arc/Polyline — непосредственно;
    /// для Polyline2d/Polyline3d и BlockRef — Explode → recurse в child entities
    /// (BlockRef — с depth limit 3 и без мелких блоков).
    /// </summary>
    private static void CollectSegments(Entity e, System.Collections.Generic.List<(P2 A, P2 B)> segs, int depth, double gridStep)
    {
        switch (e)
        {
            case Line l:
                segs.Add((new P2(l.StartPoint.X, l.StartPoint.Y), new P2(l.EndPoint.X, l.EndPoint.Y)));
                break;

            case Arc ar:
                // Дуги с R < 1.5×gridStep пропускаются.
                if (ar.Radius >= 1.5 * gridStep) ApproxArc2Poly(segs, ar.Center.X, ar.Center.Y, ar.Radius, ar.StartAngle, ar.EndAngle);
                break;

            case Polyline pl:
                // Дуговые сегменты с R < 1.5×gridStep пропускаются.
                for (int i = 0; i < pl.NumberOfVertices - (pl.Closed ? 0 : 1); i++)
                {
                    if (pl.GetSegmentType(i) == SegmentType.Line)
                    {
                        var ls = pl.GetLineSegment2dAt(i);
                        segs.Add((new P2(ls.StartPoint.X, ls.StartPoint.Y), new P2(ls.EndPoint.X, ls.EndPoint.Y)));
                    }
                    else if (pl.GetSegmentType(i) == SegmentType.Arc)
                    {
                        var arc = pl.GetArcSegment2dAt(i);
                        if (arc.Radius < 1.5 * gridStep) continue;
                        var sp = arc.StartPoint;
                        var ep = arc.EndPoint;
                        // Angles are measured from the arc centre to each endpoint. Swapping them
                        // for a clockwise arc keeps the sweep counterclockwise from sa to ea,
                        // which ApproxArc2Poly assumes.
                        double sa = Math.Atan2(sp.Y - arc.Center.Y, sp.X - arc.Center.X);
                        double ea = Math.Atan2(ep.Y - arc.Center.Y, ep.X - arc.Center.X);
                        if (arc.IsClockWise) (sa, ea) = (ea, sa);
                        ApproxArc2Poly(segs, arc.Center.X, arc.Center.Y, arc.Radius, sa, ea);
                    }
                }
                break;

            case Polyline2d:
            case Polyline3d:
                // Explode до примитивов (Line/Arc).
                try
                {
                    var pl2d = new DBObjectCollection();
                    e.Explode(pl2d);
                    foreach (DBObject child in pl2d)
                    {
                        // Each child is recursed into with depth + 1 and then disposed, since
                        // objects produced by Explode are not in the database.
                        if (child is Entity ce) CollectSegments(ce, segs, depth + 1, gridStep);
                        child.Dispose();
                    }
                }
                catch { /* не-поддерживаются Explode objects */ }
                break;

            // Block references are exploded only at depths 0, 1 and 2; a block reached at depth 3
            // matches no case and adds nothing.
            case BlockReference br when depth < 3:
                try
                {
                    // Мелкие блоки (меньше 4×gridStep) в границы не входят.
                    var ext = br.GeometricExtents;
                    // The larger of the extent width and height is compared: with gridStep 1, a 3
                    // by 10 block passes and a 3 by 3 block is skipped.
                    if (Math.Max(ext.MaxPoint.X - ext.MinPoint.X, ext.MaxPoint.Y - ext.MinPoint.Y) < 4 * gridStep)
                        return;
                    var sub = new DBObjectCollection();
                    br.Explode(sub);
                    foreach (DBObject child in sub)
                    {
                        // Only these child types are recursed into; a Polyline3d child of a block
                        // is disposed without collecting its segments.
                        bool isWall = child is Line || child is Polyline || child is BlockReference || child is Polyline2d || child is Arc;
                        if (isWall && child is Entity childEnt) // other types just Dispose
                        {
                        CollectSegments(childEnt, segs, depth + 1, gridStep);
                        }
                        child.Dispose();
                    }
                }
                catch { /* XRefs/non-explodable blocks simply out of index */ }
                break;
        }
    }

    /// <summary>
    /// Сбор сегментов стен: Line и прямые сегменты Polyline; Polyline2d/Polyline3d
    /// и BlockRef (depth limit 3) — через Explode.
    /// </summary>
    private static void CollectWallSegments(Entity e, System.Collections.Generic.List<(P2 A, P2 B)> segs, int depth)
    {
        // Same traversal as CollectSegments but without Arc entities, polyline arc segments or the
        // small-block size check.
        switch (e)
        {
            case Line l:
                segs.Add((new P2(l.StartPoint.X, l.StartPoint.Y), new P2(l.EndPoint.X, l.EndPoint.Y)));
                break;

            case Polyline pl:
                for (int i = 0; i < pl.NumberOfVertices - (pl.Closed ? 0 : 1); i++)
                {
                    // Arc segments of a polyline contribute nothing to the wall index.
                    if (pl.GetSegmentType(i) == SegmentType.Line)
                    {
                        var ls = pl.GetLineSegment2dAt(i);
                        segs.Add((new P2(ls.StartPoint.X, ls.StartPoint.Y), new P2(ls.EndPoint.X, ls.EndPoint.Y)));
                    }
                }
                break;

            case Polyline2d:
            case Polyline3d:
                try
                {
                    var pl2d = new DBObjectCollection();
                    e.Explode(pl2d);
                    foreach (DBObject child in pl2d)
                    {
                        if (child is Entity ce) CollectWallSegments(ce, segs, depth + 1);
                        child.Dispose();
                    }
                }
                catch { /* не-поддерживаются Explode objects */ }
                break;

            case BlockReference br when depth < 3:
                try
                {
                    var sub = new DBObjectCollection();
                    br.Explode(sub);
                    foreach (DBObject child in sub)
                    {
                        // Unlike the room collector, Arc children are not accepted here.
                        bool isWall = child is Line || child is Polyline || child is BlockReference || child is Polyline2d;
                        if (isWall && child is Entity childEnt)
                        {
                            CollectWallSegments(childEnt, segs, depth + 1);
                        }
                        child.Dispose();
                    }
                }
                catch { /* XRefs/non-explodable blocks simply out of index */ }
                break;
        }
    }

    /// <summary>Аппроксимация дуги полилинией через фиксированный angular-step (5°).</summary>
    private static void ApproxArc2Poly(
        System.Collections.Generic.List<(P2 A, P2 B)> segs, double cx, double cy,
        double r, double startAngle, double endAngle)
    {
        // Raises the end angle until it exceeds the start, so equal angles give a full circle and
        // a sweep from 350° to 10° becomes 20°.
        while (endAngle <= startAngle)
            endAngle += Math.PI * 2;
        const double stepRad = Math.PI / 36.0; // 5°
        // The sweep is split into equal chords of at most 5° and at least two: 90° gives 18 chords
        // and 7° gives 2 chords of 3.5°.
        int steps = Math.Max(2, (int)Math.Ceiling((endAngle - startAngle) / stepRad));
        var prev = new P2(cx + r * Math.Cos(startAngle), cy + r * Math.Sin(startAngle));
        for (int i = 1; i <= steps; i++)
        {
            // Each point sits at the fraction i/steps of the sweep, so the last point lands
            // exactly on endAngle.
            double a = startAngle + (endAngle - startAngle) * i / steps;
            var next = new P2(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
            segs.Add((prev, next));
            prev = next;
        }
    }
}
