/*
 * Runs a stepped placement check driven by _p243Step, one step per command call. Step 0 inserts a
 * panel to the right of the paired targets and gives it a callout leader. It also rotates the
 * second pair's target a quarter turn and remembers its handle, then prints terminal points and
 * overall extents. Steps 1 to 8 alternate: odd steps move the labels of up to ten targets with
 * distinct names to one of four diagonal spots, and even steps report whether each leader end
 * landed on a terminal of its target. Steps 9 to 12 go to RunFollowUpStep, which tries two set
 * layouts on the first home block and then resets the sequence to step 0.
 */
using System.Linq;
using AcadPropertyBridge;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain;
using Resources;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elrotia.AcadPlugin;

public partial class DiagnosticsCommands
{
    [CommandMethod("EL_DIAG_P243")]
    public void DiagP243()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        var ed = doc.Editor;
        // The paper scale sets the board offset and the callout size.
        double ls = DrawingScale.PaperScale(db);

        if (_p243Step == 0)
        {
            // Tracks the largest extents max X among targets and the y position of that target;
            // both stay 0 when no target has extents.
            double maxX = 0; double maxY = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var pair in PairBlockReferences(tr, db))
                {
                    var clone = pair.Item2;
                    var ext = BlockGeometry.GetExtents(clone);
                    if (ext != null && ext.Value.MaxPoint.X > maxX)
                    { maxX = ext.Value.MaxPoint.X; maxY = clone.Position.Y; }
                }
                tr.Commit();
            }
            // The board goes 22 paper-scale units right of that edge, e.g. max X 1000 with scale
            // 50 puts it at x=2100.
            var boardPos = new Point3d(maxX + 22 * ls, maxY, 0);
            DrawingScale.EnsureToolingLayers(db);
            var boardId = DrawingScale.InsertPanel(db, new Elrotia.Domain.Models.Panel(), boardPos, ls, 0);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var board = (BlockReference)tr.GetObject(boardId, OpenMode.ForRead);
                LeaderLayout.CreateCalloutLeader(tr, db, ms, board,
                    StringTable.GetString977(), ls, StringTable.GetString978(), 0);
                // Reset here, so it stays 0 unless the second pair gets rotated.
                _p243Client = 0;
                // Skip(1) takes the second pair; with fewer than two pairs the default tuple has a
                // null label and nothing is rotated.
                var first = PairBlockReferences(tr, db).Skip(1).FirstOrDefault();
                if (first.Item1 != null)
                {
                    var placed = first.Item2;
                    if (placed != null)
                    {
                        placed.UpgradeOpen();
                        // Turns the target -90° about its own insertion point.
                        placed.TransformBy(Matrix3d.Rotation(
                            -System.Math.PI / 2, Vector3d.ZAxis, placed.Position));
                        _p243Client = placed.Handle.Value;
                        ed.WriteMessage(StringTable.GetString979() +
                            placed.Position.X.ToString(StringTable.StringAt335()) +
                            StringTable.CachedString518() +
                            placed.Position.Y.ToString(StringTable.StringAt335()) +
                            StringTable.StringAt364());
                    }
                }
                // Pairs are read again after the edits, so the printout reflects the rotation.
                var bpairs = PairBlockReferences(tr, db);
                // One target per definition name; its terminal points are printed in that target's
                // block coordinates via the inverse transform, rounded to whole units.
                foreach (var g in bpairs.GroupBy(x => BlockGeometry.GetName(tr, x.Item2)))
                {
                    var c = g.First().Item2;
                    var inv = c.BlockTransform.Inverse();
                    ed.WriteMessage(StringTable.GetString980() + g.Key + StringTable.GetString902() + string.Join(StringTable.StringAt46(),
                        BlockGeometry.GetTerminalPoints(c, 0)
                            .Select(p => p.TransformBy(inv))
                            .Select(p => p.X.ToString("F0") + "," + p.Y.ToString("F0"))));
                }
                // The first non-null extents replace the empty default and later ones grow it;
                // with none, the default extents are printed.
                var all = new Extents3d();
                bool anyExt = false;
                foreach (var p in bpairs)
                {
                    var e = BlockGeometry.GetExtents(p.Item2);
                    if (e == null) continue;
                    if (anyExt) all.AddExtents(e.Value);
                    else { all = e.Value; anyExt = true; }
                }
                ed.WriteMessage(StringTable.GetString981() +
                    ls.ToString(StringTable.CachedString505()) +
                    StringTable.GetString982() +
                    bpairs.Count +
                    StringTable.GetString983() +
                    all.MinPoint.X.ToString(StringTable.StringAt335()) +
                    StringTable.CachedString502() +
                    all.MinPoint.Y.ToString(StringTable.StringAt335()) +
                    StringTable.GetString984() +
                    all.MaxPoint.X.ToString(StringTable.StringAt335()) +
                    StringTable.CachedString502() +
                    all.MaxPoint.Y.ToString(StringTable.StringAt335()) +
                    StringTable.GetString985());
                tr.Commit();
            }
            _p243Step = 1;
            return;
        }

        // Steps 9 and above belong to the follow-up sequence.
        if (_p243Step >= 9)
        {
            RunFollowUpStep(db, ed);
            return;
        }

        // Steps 1 to 8 map to places 0 to 3, e.g. step 5 moves labels for place 2 and step 6
        // checks them.
        int place = (_p243Step - 1) / 2;
        bool phaseA = _p243Step % 2 == 1;

        using (var tr = db.TransactionManager.StartTransaction())
        {
            // At most ten pairs, one per target definition name, in the order the pairs are
            // returned.
            var cands = PairBlockReferences(tr, db)
                .GroupBy(x => BlockGeometry.GetName(tr, x.Item2))
                .Select(g => g.First())
                .Take(10).ToList();
            var suffixes = new[] { StringTable.GetString986(), StringTable.GetString987(), StringTable.GetString988(), StringTable.GetString989() };
            int orthBad = 0;
            for (int i = 0; i < cands.Count; i++)
            {
                var (b, c) = cands[i];
                // runId gives each candidate a different layout at each place; runIds 2 and 3 put
                // the label side vertical.
                int runId = (i + place) % 4;
                bool vert = runId >= 2;
                double ldevAbs = System.Math.Abs(b.ScaleFactors.X);
                string name = BlockGeometry.GetName(tr, c);
                string rating = BlockGeometry.GetRestrictorRating(c);
                // Rating text is appended only when the target has a restrictor rating.
                string res = rating != null
                    ? StringTable.StringAt306() + rating : StringTable.StringAt23();
                string rot = System.Math.Abs(c.Rotation) > 1e-6
                    ? StringTable.GetString990() + (c.Rotation * 180 / System.Math.PI).ToString(StringTable.StringAt335()) + StringTable.GetString991()
                    : StringTable.StringAt23();
                string info = name + res + rot;
                if (phaseA)
                {
                    var ext = BlockGeometry.GetExtents(c);
                    if (ext == null) continue;
                    // The spot lies diagonally from the extents centre at half the diagonal plus
                    // 600 label units; sqrt(0.5) on both axes keeps that distance. runId 0 goes
                    // right-down, 1 right-up, 2 left-down and 3 left-up.
                    double cxp = (ext.Value.MinPoint.X + ext.Value.MaxPoint.X) / 2;
                    double cyp = (ext.Value.MinPoint.Y + ext.Value.MaxPoint.Y) / 2;
                    var center = new Point3d(cxp, cyp, b.Position.Z);
                    double extD = (ext.Value.MaxPoint - ext.Value.MinPoint).Length / 2;
                    double off = extD + 600 * ldevAbs;
                    var target = center + new Vector3d(
                        vert ? -off : off, (runId % 2 == 0) ? -off : off, 0) * System.Math.Sqrt(0.5);
                    b.UpgradeOpen();
                    LeaderLayout.SetLabelSide(tr, b, c, vert);
                    // XData is read before the move and written back after it, so the label keeps
                    // the xdata it had.
                    var xd = b.XData;
                    // Both factors are displacements: the shelf point lands on the spot and is
                    // then shifted 300 right and 200 down at label scale.
                    b.TransformBy(Matrix3d.Displacement(target - LeaderLayout.GetShelfPoint(b)) *
                                  Matrix3d.Displacement(new Vector3d(300 * ldevAbs, -200 * ldevAbs, 0)));
                    b.XData = xd;
                }
                else
                {
                    // The check step reads the end point unguarded, so every label moved in the
                    // move step must have a leader end point.
                    var r = LeaderLayout.GetLeaderEndPoint(b);
                    var packCenter = r.Value;
                    var elbow = LeaderLayout.GetShelfPoint(b);
                    var pts = BlockGeometry.GetTerminalPoints(c, elbow.Z);
                    // The terminal nearest the shelf point, or null when the target has no
                    // terminals.
                    Point3d? nt = pts.Count > 0
                        ? pts.OrderBy(p => p.DistanceTo(elbow)).First()
                        : (Point3d?)null;
                    // A label counts as bad unless its end lies near the target's shelf and within
                    // 5 label-scale units of that nearest terminal.
                    bool orthOk = LeaderLayout.IsNearShelf(c, packCenter, ldevAbs);
                    bool ptsOk = nt.HasValue && packCenter.DistanceTo(nt.Value) <= 5 * ldevAbs;
                    if (!(orthOk && ptsOk)) orthBad++;
                    var inv = c.BlockTransform.Inverse();
                    var localA = packCenter.TransformBy(inv);
                    // A miss is printed in cells, that is divided by the label scale and by 100; a
                    // hit prints the number of terminals instead.
                    string conn = !ptsOk
                        ? (nt.HasValue
                            ? StringTable.GetString997() + (packCenter.DistanceTo(nt.Value) / ldevAbs / 100).ToString(StringTable.CachedString505()) + StringTable.GetString998()
                            : StringTable.GetString996())
                        : StringTable.GetString999() + pts.Count + StringTable.GetString1000();
                    ed.WriteMessage(StringTable.GetString992() +
                        (orthOk && ptsOk ? StringTable.GetString949() : StringTable.GetString948()) +
                        StringTable.GetString902() + info +
                        StringTable.GetString993() + suffixes[runId] +
                        StringTable.GetString950() +
                        (orthOk ? StringTable.GetString995() : StringTable.GetString994()) +
                        conn +
                        StringTable.CachedString703() +
                        packCenter.X.ToString(StringTable.CachedString507()) + StringTable.CachedString518() +
                        packCenter.Y.ToString(StringTable.CachedString507()) +
                        StringTable.GetString1001() +
                        localA.X.ToString(StringTable.CachedString507()) + StringTable.CachedString518() +
                        localA.Y.ToString(StringTable.CachedString507()) +
                        StringTable.StringAt364());
                }
            }
            if (phaseA)
                ed.WriteMessage(StringTable.GetString1002() + (place + 1) + StringTable.GetString1003() + cands.Count + StringTable.StringAt56());
            else
                ed.WriteMessage(StringTable.GetString1002() + (place + 1) + StringTable.GetString1004() + cands.Count + StringTable.GetString976() + orthBad + StringTable.StringAt56());
            tr.Commit();
            // The step advances only after the commit; after step 8 the next call goes to the
            // follow-up.
            _p243Step++;
        }
    }

    /// <summary>
    /// Steps 9 and 10 use the first placement and steps 11 and 12 the second. Odd steps move the
    /// label and even steps check it. After the first check the sequence jumps to 11, and after the
    /// second it returns to 0.
    /// </summary>
    private static void RunFollowUpStep(Database db, Editor ed)
    {
        using var tr = db.TransactionManager.StartTransaction();
        // Each entry holds a name, the shelf offset from the target's origin in block coordinates,
        // the expected leader end in block coordinates, and a caption for the printout.
        var placements = new[] {
            (StringTable.GetString1005(), new Vector3d(0, 900, 0), new Point3d(0, 450, 0), StringTable.GetString1006()),
            (StringTable.GetString1007(), new Vector3d(300, 330, 0), new Point3d(0, 250, 0), StringTable.GetString1008()) };
        int place = (_p243Step - 9) / 2;
        bool phaseA = _p243Step % 2 == 1;
        int bad = 0;
        var (name, homeVec, local, label) = placements[place];
        // Only the first pair whose target is a home block is used.
        var (b, c) = PairBlockReferences(tr, db).FirstOrDefault(x => BoardHelpers.IsHomeBlock(x.Item2));
        // Without a home block the sequence moves on exactly as it does after a check.
        if (b == null) { ed.WriteMessage(StringTable.GetString1009() + name + StringTable.GetString1010()); _p243Step = (place == 0) ? 11 : 0; return; }
        double ldevAbs = System.Math.Abs(b.ScaleFactors.X);
        var bt = c.BlockTransform;
        if (phaseA)
        {
            var lt = Point3d.Origin + homeVec;
            // The offset is mapped to world coordinates by the target's block transform, e.g.
            // (0,900) on an unrotated, unscaled target at (10,20) gives (10,920).
            var target = lt.TransformBy(bt);
            b.UpgradeOpen();
            LeaderLayout.SetLabelSide(tr, b, c, false);
            var xd = b.XData;
            b.TransformBy(Matrix3d.Displacement(target - LeaderLayout.GetShelfPoint(b)));
            // The leader is aimed 1500 label units up and right of the shelf; the check step then
            // reports where its end came to rest.
            LeaderLayout.PointLeaderAt(b, target + new Vector3d(1500 * ldevAbs, 1500 * ldevAbs, 0));
            b.XData = xd;
            ed.WriteMessage(StringTable.GetString1011() + name + StringTable.GetString1012());
            tr.Commit();
            _p243Step++;
            return;
        }
        var r = LeaderLayout.GetLeaderEndPoint(b);
        var packCenter = r.Value;
        var elbow = LeaderLayout.GetShelfPoint(b);
        var inv = bt.Inverse();
        var localActual = packCenter.TransformBy(inv);
        double d = localActual.DistanceTo(local);
        double tol = 5 * ldevAbs;
        // The 5-unit tolerance at label scale is converted to the target's block units by dividing
        // by its x scale, with 1e-6 of slack.
        bool ok = (d <= tol / System.Math.Abs(c.ScaleFactors.X) + 1e-6) &&
                  LeaderLayout.IsNearShelf(c, packCenter, ldevAbs);
        if (!ok) bad++;
        // The distances of up to three terminals nearest the shelf are printed for reference.
        var pts = BlockGeometry.GetTerminalPoints(c, elbow.Z)
            .Select(p => (p, dist: p.DistanceTo(elbow)))
            .OrderBy(x => x.dist).Take(3).Select(x => x.dist.ToString("F0")).ToArray();
        ed.WriteMessage(StringTable.GetString992() +
            (ok ? StringTable.GetString949() : StringTable.GetString948()) +
            StringTable.GetString1013() + name +
            StringTable.GetString1014() +
            localActual.X.ToString(StringTable.CachedString507()) + StringTable.CachedString518() +
            localActual.Y.ToString(StringTable.CachedString507()) +
            StringTable.GetString1015() + label +
            StringTable.CachedString703() +
            local.X.ToString(StringTable.StringAt335()) + StringTable.CachedString518() +
            local.Y.ToString(StringTable.StringAt335()) +
            StringTable.GetString1016() + string.Join(StringTable.StringAt216(), pts));
        ed.WriteMessage(StringTable.GetString1011() + placements[place].Item1 + StringTable.GetString1017() + bad + StringTable.StringAt56());
        // The state is reset before the commit, so it holds even if the commit throws.
        _p243Step = (place == 0) ? 11 : 0;
        tr.Commit();
    }
}
