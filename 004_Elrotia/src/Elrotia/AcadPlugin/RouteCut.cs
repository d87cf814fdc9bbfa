/*
 * Implements an AutoCAD command that removes one panel group from route curves. It first settles
 * which group to cut. It then either cuts a curve handed over through a stored lookup request, or
 * loops on picked points until the user stops. A CutSession holds the state shared across the
 * loop: database, chosen group, snap radius, receiver ids, label maps and the count of applied
 * cuts. Each pick goes through FindNearestHit and then ApplyCut, and the same hit search feeds the
 * hover tooltip, so the tooltip previews what a click would do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcadPropertyBridge;
using App.Transactions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.WPF;
using Elrotia.WPF.Views;
using Resources;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elrotia.AcadPlugin
{
    public partial class RouteCut
    {
        [CommandMethod("EL_ROUTE_CUT")]
        public void Cut()
        {
            var session = new CutSession();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            session.db = doc.Database;
            PanelGroupSnapshot pending = PanelGroupSnapshot.TakePending();
            PlanSnapshot plan = PlanSnapshot.Capture(ed);
            // Without a captured plan there are no panels to resolve a group from, so the command
            // ends here.
            if (plan == null) return;

            (ObjectId, List<int>)? picked = null;
            // A stored request names a curve; if that curve carries box ids, it and its ids become
            // the preselected target.
            if (LookupRequestStore.TakeRequest(session.db) is { } request)
            {
                using (var t = session.db.TransactionManager.StartOpenCloseTransaction())
                using (TransactionScopes.CreateCommitScope(t))
                {
                    if (t.GetObject(request.Item1, OpenMode.ForRead) is Curve cu)
                    {
                        var ids = RouteCommands.ReadBoxIds(cu).ToList();
                        if (ids.Count > 0) picked = (request.Item1, ids);
                    }
                    t.Commit();
                }
            }

            // A pending snapshot group takes precedence; the preselected curve decides the group
            // only when there is none.
            session.group = pending?.Groups.FirstOrDefault();
            if (session.group is null && picked is { } pk)
            {
                session.LastCurve = pk;
                // Candidates are plan groups whose Id is among the curve's box ids, e.g. a curve
                // carrying 3 and 7 with both in the plan gives two candidates, settled by the
                // selected route group and then by asking.
                var owned = plan.Panels.SelectMany(p => p.Groups).Where(g => session.LastCurve.Item2.Contains(g.Id)).ToList();
                int? active = PlanInsertCommands.FindSelectedRouteGroup()?.Id;
                session.group = owned.Count == 1 ? owned[0] : owned.FirstOrDefault(g => g.Id == active);
                if (session.group is null && owned.Count > 1)
                {
                    session.group = Ask.Group(StringTable.aFC(), StringTable.ahO(), plan.Panels, PlanInsertCommands.FindRoutePanel() ?? plan.SelectedPanel);
                    if (session.group is null) return;
                    // A group chosen by hand may not be on the curve; the command shows a notice
                    // and stops rather than cutting it.
                    if (!session.LastCurve.Item2.Contains(session.group.Id))
                    {
                        Ask.Choice(StringTable.aFC(), $"{StringTable.aho()}{session.group.GroupNumber}{StringTable.ahP()}", new[] { StringTable.mN() });
                        return;
                    }
                }
            }

            if (session.group is null) session.group = PlanInsertCommands.FindSelectedRouteGroup();
            // A group found in no plan panel is treated as no group, so the user has to pick one.
            if (session.group is null || !plan.Panels.Any(p => p.Groups.Contains(session.group)))
            {
                session.group = Ask.Group(StringTable.aFC(), StringTable.ahp(), plan.Panels, PlanInsertCommands.FindRoutePanel() ?? plan.SelectedPanel);
                if (session.group is null) return;
            }

            var panel = plan.Panels.FirstOrDefault(p => p.Groups.Contains(session.group)) ?? session.group.Panel;
            session.gname = $"{panel?.Name}{StringTable.GetString1027()}{session.group.GroupNumber}";
            session.numberOf = EntityStyler.BuildGroupNumberMap(plan.Panels);
            double unitScale = PlanRouteBuilder.GetDrawingUnitScale(session.db);
            // Snap radius in drawing units: 0.5% of model units per paper millimetre, at least
            // 0.4, divided by the unit scale. With 100 units per mm and scale 1 this is max(0.4,
            // 0.5) = 0.5; with 20 units per mm it is 0.4.
            session.snap = Math.Max(0.4, 0.005 * DrawingScale.ModelUnitsPerPaperMm(session.db)) / unitScale;
            session.mine = new HashSet<int>(session.group.Receivers.Select(r => r.Id));
            // Receivers sharing an Id collapse to the first one, which keeps ToDictionary from
            // throwing on duplicate keys.
            session.posOf = plan.Receivers.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => PlanLinker.PositionOf(g.First()));
            TransientOverlay.ShowPanelRoutes(doc, session.group, panel, Array.Empty<(int, int)>(), null);
            session.done = 0;

            // A preselected curve carrying the chosen group is cut at once as a Line hit without
            // prompting; ApplyCut reads only the id and box ids for that kind.
            if (picked is { } pke && pke.Item2.Contains(session.group.Id))
            {
                var pm = session.ApplyCut(new CutHit(HitKind.Line, pke.Item1, 0, Point3d.Origin, pke.Item2));
                TransientOverlay.ClearOverlay();
                ed.WriteMessage($"{StringTable.StringAt56()}{session.gname}{StringTable.GetString902()}{pm}{StringTable.CachedString380()}");
                PlanInsertCommands.RefreshRoutes(doc);
                PlanInsertCommands.SelectRouteGroup(session.group);
                return;
            }

            // The monitor is attached only for the interactive loop and removed in finally, so a
            // cancel or exception does not leave it hooked.
            ed.PointMonitor += session.OnPointMonitor;
            PlanInsertCommands.SetPaletteSession(true, StringTable.ahQ() + session.gname + StringTable.ahq(), false, null);
            try
            {
                while (true)
                {
                    var o = new PromptPointOptions(StringTable.ahR() + session.gname + StringTable.ahr()) { AllowNone = true };
                    o.Keywords.Add(StringTable.UK());
                    var res = ed.GetPoint(o);
                    // Any status other than OK ends the loop, including Escape, an empty Enter
                    // allowed by AllowNone, and the added keyword.
                    if (res.Status != PromptStatus.OK) break;
                    var hit = session.FindNearestHit(res.Value);
                    var msg = session.ApplyCut(hit);
                    ed.WriteMessage(StringTable.StringAt339() + msg);
                    PlanInsertCommands.SetPaletteSession(true, $"{StringTable.ahQ()}{session.gname}{StringTable.ahS()}{session.done}{StringTable.ahs()}{msg}", false, null);
                }
            }
            finally
            {
                ed.PointMonitor -= session.OnPointMonitor;
                PlanInsertCommands.SetPaletteSession(false, StringTable.StringAt23(), false, null);
                TransientOverlay.ClearOverlay();
            }

            // The summary reports session.done, the number of counted cuts made during the loop.
            ed.WriteMessage($"{StringTable.ahT()}{session.gname}{StringTable.aht()}{session.done}{StringTable.CachedString380()}");
            PlanInsertCommands.RefreshRoutes(doc);
            PlanInsertCommands.SelectRouteGroup(session.group);
        }

        /// <summary>
        /// Distances are measured in the XY plane, so elevation differences do not push a candidate
        /// outside the snap radius.
        /// </summary>
        private static Point3d Flatten(Point3d e) => new(e.X, e.Y, 0);
        /// <summary>
        /// Polylines yield every vertex, lines their two ends, and any other curve an empty list.
        /// </summary>
        private static List<Point3d> GetVertices(Curve e) => e switch { Polyline p => Enumerable.Range(0, p.NumberOfVertices).Select(p.GetPoint3dAt).ToList(), Line g => [g.StartPoint, g.EndPoint], _ => [] };

        private enum HitKind { None, Endpoint, Line }

        /// <summary>
        /// Rid is the receiver id for Endpoint hits; Groups holds the curve's box ids for Line hits
        /// and is null for the other kinds.
        /// </summary>
        private sealed record CutHit(HitKind Kind, ObjectId Id, int Rid, Point3d At, List<int>? Groups);

        private sealed partial class CutSession
        {
            public (ObjectId, List<int>) LastCurve;
            public PanelGroup group;
            public string gname;
            public Database db;
            /// <summary>
            /// Maximum pick distance, also used as the starting best distance for both searches in
            /// FindNearestHit.
            /// </summary>
            public double snap;
            /// <summary>
            /// Receiver ids of the chosen group; only blocks whose pair's first id is in this set
            /// count as endpoint candidates.
            /// </summary>
            public HashSet<int> mine;
            public Dictionary<int, int> numberOf;
            public int done;
            public Dictionary<int, string> posOf;

            internal void OnPointMonitor(object sender, PointMonitorEventArgs e)
            {
                try
                {
                    // Failures are logged and not rethrown, so a bad hover lookup does not
                    // interrupt point input.
                    e.AppendToolTipText(StringTable.ahQ() + gname + StringTable.StringAt56() + DescribeHit(FindNearestHit(e.Context.ComputedPoint)) + StringTable.aUN());
                }
                catch (System.Exception ex)
                {
                    Dbg.Error(StringTable.aUn(), ex);
                }
            }

            /// <summary>
            /// Scans every model-space entity in one read-only transaction. It tracks the nearest
            /// receiver block and the nearest curve carrying the group's id separately, each
            /// bounded by snap. A receiver in range wins over any curve, even a closer one; with
            /// neither, a None hit keeps the pick point.
            /// </summary>
            internal CutHit FindNearestHit(Point3d e)
            {
                using (var t = db.TransactionManager.StartOpenCloseTransaction())
                using (TransactionScopes.CreateCommitScope(t))
                {
                    var b = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    (ObjectId, int, Point3d)? bsh = null; var bd = snap;
                    (ObjectId, List<int>)? csh = null; var cd = snap;
                    foreach (ObjectId id in b)
                    {
                        var o = t.GetObject(id, OpenMode.ForRead);
                        if (o is BlockReference rf && PlanReader.ReadPairXData(rf) is { } pair && mine.Contains(pair.Item1))
                        {
                            var d0 = Flatten(rf.Position).DistanceTo(Flatten(e));
                            // Using <= lets a later entity at equal distance replace an earlier
                            // one.
                            if (d0 <= bd) { bd = d0; bsh = (id, pair.Item1, rf.Position); }
                            continue;
                        }
                        if (o is Curve cu)
                        {
                            var gs = RouteCommands.ReadBoxIds(cu).ToList();
                            if (gs.Count > 0 && gs.Contains(group.Id))
                            {
                                double d;
                                // A curve whose closest-point query throws is skipped instead of
                                // aborting the scan.
                                try { d = Flatten(cu.GetClosestPointTo(e, false)).DistanceTo(Flatten(e)); } catch { continue; }
                                if (d <= cd) { cd = d; csh = (id, gs); }
                            }
                        }
                    }
                    t.Commit();
                    if (bsh is { } bs) return new CutHit(HitKind.Endpoint, bs.Item1, bs.Item2, bs.Item3, null);
                    if (csh is { } cs) return new CutHit(HitKind.Line, cs.Item1, 0, e, cs.Item2);
                    return new CutHit(HitKind.None, ObjectId.Null, 0, e, null);
                }
            }

            /// <summary>
            /// For a shared curve the text lists the other groups' labels, showing which groups
            /// will keep it; an unshared curve shows only the group number.
            /// </summary>
            internal string DescribeHit(CutHit e) => e.Kind switch { HitKind.Endpoint => StringTable.aUO() + PositionLabel(e.Rid) + StringTable.aUo(), HitKind.Line => e.Groups!.Count > 1 ? $"{StringTable.aUP()}{group.GroupNumber}{StringTable.aUp()}{string.Join(StringTable.StringAt216(), e.Groups.Where(g => g != group.Id).Select(GroupNumberLabel))}{StringTable.StringAt364()}" : $"{StringTable.aUQ()}{group.GroupNumber}", _ => StringTable.aUq() };

            /// <summary>
            /// None hits return a message without opening a transaction. Line hits remove the group
            /// from the curve's box ids, and other kinds go to Snip in the same transaction.
            /// </summary>
            internal string ApplyCut(CutHit e)
            {
                if (e.Kind == HitKind.None) return StringTable.aUR();
                using (var t = db.TransactionManager.StartTransaction())
                {
                    string msg;
                    if (e.Kind == HitKind.Line)
                    {
                        var cu = (Curve)t.GetObject(e.Id, OpenMode.ForWrite);
                        // E.g. ids [3, 7] cut for group 3 leave [7], so the curve is rewritten and
                        // restyled for group 7; ids [3] leave nothing and the curve is erased.
                        var rest = e.Groups!.Where(g => g != group.Id).ToList();
                        if (rest.Count == 0)
                        {
                            cu.Erase();
                            msg = $"{StringTable.aUr()}{group.GroupNumber}{StringTable.aUS()}";
                        }
                        else
                        {
                            RouteCommands.WriteBoxIds(cu, rest);
                            EntityStyler.ApplyEntityStyle(t, db, cu, rest, numberOf);
                            msg = $"{StringTable.aUs()}{group.GroupNumber}{StringTable.aUT()}{string.Join(StringTable.StringAt216(), rest.Select(GroupNumberLabel))}";
                        }
                    }
                    else msg = Snip(t, e);
                    t.Commit();
                    // Messages starting with a fixed prefix are not counted as cuts; None hits
                    // return earlier, so they are never counted.
                    if (!msg.StartsWith(StringTable.tJ())) done++;
                    return msg;
                }
            }

            /// <summary>
            /// Receivers missing from posOf get a fixed fallback label.
            /// </summary>
            internal string PositionLabel(int e) => posOf.TryGetValue(e, out var s) ? s : StringTable.GetString769();

            /// <summary>
            /// Group ids missing from numberOf get a fixed fallback label instead of a number.
            /// </summary>
            internal string GroupNumberLabel(int e) => numberOf.TryGetValue(e, out var n) ? $"{StringTable.pD()}{n}" : StringTable.aUX();
        }
    }
}
