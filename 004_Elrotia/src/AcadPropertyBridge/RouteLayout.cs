/*
 * Keeps one laying-method symbol per route in model space in step with the routes passed to
 * PlaceRouteLabels, and adds junction symbols where route ends meet. PlaceRouteLabels first walks
 * each route, collecting both its end points and placing a symbol at an anchor on it. It then
 * buckets the ends into a grid to find close pairs of differently kinded routes that share boxes.
 * Finally it erases every passed reference that neither step reused. All placement goes through
 * the local PlaceLabelBlock, which shares the used set, the change counter and a lazily opened
 * model space with the rest of the method; BlockDef builds each symbol's definition when it is
 * first needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Transactions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Plan;

namespace AcadPropertyBridge;

/// <summary>
/// Laying-method symbols along routes. Every traversed route receives a
/// symbol block reference in model space; the owner's handle and the symbol
/// kind are remembered in its XData. Existing symbols are reused and moved,
/// unused ones are erased. Nearby ends of routes with different laying
/// methods that share boxes receive a separate junction symbol.
/// </summary>
internal static class RouteLayout
{
    public const string RegApp = "OBVOVIO_RLMARK";
    public const string Pipe = "pipe";
    public const string Duct = "duct";
    public const string Wire = "wire";
    public const string Tick = "tick";

    private static string BlockName(string kind)
    {
        // Three kinds map to their own block names; any other kind, including the junction kind,
        // falls through to the last name.
        return kind == Resources.StringTable.StringAt2088() ? Resources.StringTable.StringAt2221() : kind == Resources.StringTable.StringAt2087() ? Resources.StringTable.StringAt2222() : kind == Resources.StringTable.StringAt2089() ? Resources.StringTable.StringAt2223() : Resources.StringTable.StringAt2224();
    }

    public static string? NormalizeMethodKey(string kindKey)
    {
        string key = LayingMethods.Get(kindKey).Key;
        // Two laying-method keys collapse onto the same symbol kind, and every unmatched key
        // yields null, which makes PlaceRouteLabels place no route symbol for that route.
        return key == Resources.StringTable.StringAt2088() || key == Resources.StringTable.StringAt1746() ? Resources.StringTable.StringAt2088() : key == Resources.StringTable.StringAt2087() ? Resources.StringTable.StringAt2087() : key == Resources.StringTable.StringAt2089() ? Resources.StringTable.StringAt2089() : null;
    }

    public static (string name, long owner)? ReadRouteXData(DBObject obj)
    {
        // Returns null only when the object has no XData for this application; otherwise a missing
        // kind string leaves the junction kind as the default, and a missing or unparsable handle
        // leaves owner 0.
        using var rb = obj.GetXDataForApplication(Resources.StringTable.StringAt1981());
        if (rb is null) return null;
        string name = Resources.StringTable.StringAt2225();
        long owner = 0;
        foreach (var tv in rb.AsArray())
        {
            if (tv.TypeCode == 1000 && tv.Value is string s) name = s;
            // The owner handle is read back as hexadecimal, matching how handles are shown in the
            // drawing.
            if (tv.TypeCode == 1005 && tv.Value is string h && long.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out long id)) owner = id;
        }
        return (name, owner);
    }

    static ObjectId BlockDef(Transaction tr, Database db, string kind)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        string name = BlockName(kind);
        // An existing definition is returned as is and is not redrawn, so its geometry stays
        // whatever it was when first created.
        if (bt.Has(name)) return bt[name];

        var def = new BlockTableRecord { Name = name };
        bt.UpgradeOpen();
        var id = bt.Add(def);
        tr.AddNewlyCreatedDBObject(def, true);
        var ctx = new DrawContext { Database = db, Transaction = tr, BlockRecord = def };

        if (kind == Resources.StringTable.StringAt2088())
        {
            Ln(new Circle(new Point3d(0, 1.75, 0), Vector3d.ZAxis, 0.75), ref ctx);
        }
        else if (kind == Resources.StringTable.StringAt2087())
        {
            Ln(-2, -1.5, -2, 1.5, ref ctx); Ln(2, -1.5, 2, 1.5, ref ctx); Ln(-2, -1.5, 2, -1.5, ref ctx); Ln(-2.5, 1.5, 2.5, 1.5, ref ctx);
        }
        else if (kind == Resources.StringTable.StringAt2089())
        {
            Ln(-3.25, 1.2, -1.75, 1.2, ref ctx); Ln(-0.75, 1.2, 0.75, 1.2, ref ctx); Ln(1.75, 1.2, 3.25, 1.2, ref ctx);
        }
        else
        {
            Ln(0, -2, 0, 2, ref ctx);
        }

        return id;
    }

    static void Ln(Entity e, ref DrawContext ctx)
    {
        // Colour index 0 and ByBlock lineweight let each inserted reference decide how the symbol
        // looks.
        e.SetDatabaseDefaults(ctx.Database);
        e.Layer = Resources.StringTable.StringAt335();
        e.ColorIndex = 0;
        e.LineWeight = LineWeight.ByBlock;
        ctx.BlockRecord.AppendEntity(e);
        ctx.Transaction.AddNewlyCreatedDBObject(e, true);
    }

    static void Ln(double x1, double y1, double x2, double y2, ref DrawContext ctx)
        => Ln(new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)), ref ctx);

    public static int PlaceRouteLabels(Transaction tr, Database db, IReadOnlyList<Curve> routes, Func<Curve, string> kindOf, IReadOnlyList<BlockReference> referencesList)
    {
        // paper scales the symbol size and the reuse tolerance; joint is the distance under which
        // two route ends count as meeting.
        double paper = DrawingScale.ModelUnitsPerPaperMm(db);
        double inv = PlanRouteBuilder.GetDrawingUnitScale(db);
        double joint = 0.005 / inv;
        // A reused symbol keeps its place only if it lies within half a paper millimetre of its
        // route.
        double text = 0.5 * paper;

        int n = 0;
        BlockTableRecord? ms = null;
        var used = new HashSet<ObjectId>();
        // Every passed reference must carry this application's XData, since a null result makes
        // .Value throw.
        var references = referencesList
            .Select(x => (bref: x, link: ReadRouteXData(x)!.Value))
            .ToList();
        var pts = new List<(Point3d p, double a, int i)>();
        for (int i = 0; i < routes.Count; i++)
        {
            var d = routes[i];
            var g = PlanRouteBuilder.EnumerateCurvePoints(d).Select(x => new Point3d(x.X, x.Y, 0)).ToList();
            if (g.Count < 2) continue;
            // Ends are collected before the kind checks below, so routes that get no symbol still
            // take part in junction detection.
            pts.Add((g[0], Heading(g[0], g[1]), i));
            pts.Add((g[^1], Heading(g[^2], g[^1]), i));

            string kind = kindOf(d);
            if (kind == Resources.StringTable.StringAt1742()) continue;
            string? lk = NormalizeMethodKey(kind!);
            if (lk is null) continue;
            long owner = d.Handle.Value;
            // The first reference not yet used that points at this route and is not a junction
            // symbol is taken over.
            var owned = references.FirstOrDefault(x => x.link.owner == owner && x.link.name != Resources.StringTable.StringAt2225() && !used.Contains(x.bref.ObjectId));
            int best = 0;
            Point3d anchor;
            if (owned.bref is not null)
            {
                var nearest = Nearest(g, owned.bref.Position);
                // Keeping the projected point stops an existing symbol from jumping when its route
                // changes only slightly.
                if (nearest.dist <= text) { anchor = nearest.p; best = nearest.i; }
                else
                {
                    // The longest segment wins, and the first one on ties because the test is
                    // strict; for points (0,0),(10,0),(10,2) the lengths are 10 and 2, so best is
                    // 0 and the anchor is (5,0).
                    double seg = -1;
                    for (int s = 1; s < g.Count; s++)
                    {
                        double Lm = Dist(g[s - 1], g[s]);
                        if (Lm > seg) { seg = Lm; best = s - 1; }
                    }
                    anchor = new Point3d((g[best].X + g[best + 1].X) * 0.5, (g[best].Y + g[best + 1].Y) * 0.5, 0);
                }
            }
            else
            {
                double seg = -1;
                for (int s = 1; s < g.Count; s++)
                {
                    double Lm = Dist(g[s - 1], g[s]);
                    if (Lm > seg) { seg = Lm; best = s - 1; }
                }
                anchor = new Point3d((g[best].X + g[best + 1].X) * 0.5, (g[best].Y + g[best + 1].Y) * 0.5, 0);
            }

            PlaceLabelBlock(owned.bref, lk, owner, anchor, Heading(g[best], g[best + 1]));
        }

        // Junctions: nearby ends of different routes with different laying kinds that share boxes.
        var cell = new Dictionary<(long, long), List<int>>();
        // With cells four times joint wide, two ends within joint always lie in the same or
        // neighbouring cells, so only the 3x3 block around each end is searched; the lower bound
        // keeps the division away from zero.
        double cellSize = System.Math.Max(joint * 4.0, 1e-9);
        for (int i = 0; i < pts.Count; i++)
        {
            var key = ((long)System.Math.Floor(pts[i].p.X / cellSize), (long)System.Math.Floor(pts[i].p.Y / cellSize));
            if (!cell.TryGetValue(key, out var bucket)) cell[key] = bucket = new List<int>();
            bucket.Add(i);
        }

        var groups = new Dictionary<int, HashSet<int>>();
        // Box ids are read lazily and cached per route index, since one route can be compared many
        // times.
        HashSet<int> GetGroupHandles(int i)
        {
            if (!groups.TryGetValue(i, out var set)) return groups[i] = new HashSet<int>(RouteCommands.ReadBoxIds(routes[i]));
            return set;
        }

        var clashes = new List<(Point3d p, double a, long owner)>();
        for (int i = 0; i < pts.Count; i++)
        {
            long cx = (long)System.Math.Floor(pts[i].p.X / cellSize), cy = (long)System.Math.Floor(pts[i].p.Y / cellSize);
            for (long dx = -1; dx <= 1; dx++)
            for (long dy = -1; dy <= 1; dy++)
            {
                if (!cell.TryGetValue((cx + dx, cy + dy), out var bucket)) continue;
                foreach (int j in bucket)
                {
                    // j <= i visits each pair once, and ends of the same route never form a
                    // junction.
                    if (j <= i || pts[j].i == pts[i].i || Dist(pts[j].p, pts[i].p) > joint) continue;
                    // The raw kinds are compared here, not the normalized keys.
                    if (kindOf(routes[pts[i].i]) == kindOf(routes[pts[j].i])) continue;
                    var oi = GetGroupHandles(pts[i].i);
                    var oj = GetGroupHandles(pts[j].i);
                    if (oi.Overlaps(oj))
                    {
                        // Nearby clashes are merged into the first one found, which takes the
                        // heading and handle of the first end in the pair.
                        if (!clashes.Any(t => Dist(t.p, pts[i].p) <= joint)) clashes.Add((pts[i].p, pts[i].a, routes[pts[i].i].Handle.Value));
                    }
                }
            }
        }
        foreach (var t in clashes)
        {
            // A junction symbol is reused only when an unused one already lies within joint of the
            // clash point.
            var existing = references.FirstOrDefault(x => x.link.name == Resources.StringTable.StringAt2225() && !used.Contains(x.bref.ObjectId) && Dist(x.bref.Position, t.p) <= joint);
            PlaceLabelBlock(existing.bref, Resources.StringTable.StringAt2225(), t.owner, t.p, t.a);
        }

        // References not claimed by either pass are erased; failures are skipped and not counted.
        foreach (var (bref, link) in references)
        {
            if (used.Contains(bref.ObjectId)) continue;
            try
            {
                bref.UpgradeOpen();
                bref.Erase();
                n++;
            }
            catch
            {
            }
        }

        // n counts created, updated and erased symbols; a reused symbol that needed no change adds
        // nothing.
        return n;

        void PlaceLabelBlock(BlockReference? was, string kind, long owner, Point3d at, double angle)
        {
            var scale = new Scale3d(paper);
            var def = BlockDef(tr, db, kind);
            if (was is not null)
            {
                // The reference is marked as used before any update, so a failed update still
                // keeps it from being erased.
                used.Add(was.ObjectId);
                // Rotation is checked against the normalized angle, and only the X scale is
                // checked, since the scale is always set uniformly.
                if (Dist(was.Position, at) <= 1e-6 * System.Math.Max(1, paper) && System.Math.Abs(was.Rotation - Normalize(angle)) < 1e-06 && was.BlockTableRecord == def && System.Math.Abs(was.ScaleFactors.X - paper) <= 1e-09 * paper && was.Layer == Resources.StringTable.StringAt1373()) return;
                try
                {
                    was.UpgradeOpen();
                    was.Position = at;
                    was.Rotation = Normalize(angle);
                    was.ScaleFactors = scale;
                    if (was.BlockTableRecord != def) was.BlockTableRecord = def;
                    if (was.Layer != Resources.StringTable.StringAt1373()) was.Layer = Resources.StringTable.StringAt1373();
                    n++;
                }
                catch { }
                return;
            }
            if (ms is null)
            {
                // Model space, the application registration and the layer are set up once, on the
                // first symbol that has to be created.
                ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                DrawingScale.EnsureRegApp(tr, db, Resources.StringTable.StringAt1981());
                DrawingStandard.EnsureLayer(tr, db, Resources.StringTable.StringAt1373());
            }

            var nb = new BlockReference(at, def) { Rotation = Normalize(angle), ScaleFactors = scale };
            nb.Layer = Resources.StringTable.StringAt1373();
            ms.AppendEntity(nb);
            tr.AddNewlyCreatedDBObject(nb, true);
            // The XData records the kind and owner handle that ReadRouteXData reads back on the
            // next run.
            nb.XData = new ResultBuffer(new TypedValue(1001, Resources.StringTable.StringAt1981()), new TypedValue(1000, kind), new TypedValue(1005, owner.ToString(Resources.StringTable.CachedString523())));
            used.Add(nb.ObjectId);
            n++;
        }
    }

    /// <summary>
    /// Atan2 runs from a to b when IsOrderedAscending(a, b) holds and from b to a otherwise, so the
    /// point order affects the result only through that test.
    /// </summary>
    static double Heading(Point3d a, Point3d b) => TrayData.IsOrderedAscending(a, b) ? System.Math.Atan2(b.Y - a.Y, b.X - a.X) : System.Math.Atan2(a.Y - b.Y, a.X - b.X);
    static double Normalize(double a)
    {
        // The remainder keeps the sign of the input, so negatives are lifted: -π/2 stays -π/2
        // after the remainder and becomes 3π/2.
        a %= 2 * System.Math.PI;
        return a < 0 ? a + 2 * System.Math.PI : a;
    }
    /// <summary>
    /// Only X and Y are used, so Z differences are ignored.
    /// </summary>
    static double Dist(Point3d a, Point3d b) => System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    static (Point3d p, int i, double dist) Nearest(IReadOnlyList<Point3d> pts, Point3d point)
    {
        // Callers pass at least two points, so the loop runs and the MaxValue start is always
        // replaced.
        var best = (p: pts[0], i: 0, dist: double.MaxValue);
        for (int i = 1; i < pts.Count; i++)
        {
            double dx = pts[i].X - pts[i - 1].X, dy = pts[i].Y - pts[i - 1].Y;
            double len2 = dx * dx + dy * dy;
            // The projection factor is clamped to [0,1] to stay on the segment; a segment of
            // near-zero length uses its start point.
            double t = len2 < 1e-12 ? 0 : System.Math.Max(0, System.Math.Min(1, ((point.X - pts[i - 1].X) * dx + (point.Y - pts[i - 1].Y) * dy) / len2));
            var p = new Point3d(pts[i - 1].X + t * dx, pts[i - 1].Y + t * dy, 0);
            double d = Dist(p, point);
            if (d < best.dist) best = (p, i - 1, d);
        }
        return best;
    }

    /// <summary>
    /// Bundles the objects that Ln needs to add an entity to the definition being built.
    /// </summary>
    private struct DrawContext
    {
        public Database Database;
        public BlockTableRecord BlockRecord;
        public Transaction Transaction;
    }
}
