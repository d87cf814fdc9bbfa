/*
 * Draws cable route polylines automatically from a panel symbol to the receiver symbols of one
 * group, or of every group of a panel, and then merges coincident lines of that panel into bundled
 * polylines. Each drawn line carries cable xdata: its group, a signature of its rounded vertices,
 * a pinned flag and a check flag. A line that is pinned, or whose current signature no longer
 * matches the stored one, is kept when the group is routed again; the other auto lines of the
 * group are erased or detached from it. RouteGroup works in four passes: a read pass over model
 * space, a write pass over the old lines, the routing call, and a write pass that draws the new
 * lines. The commands call RouteGroup and then MergePanelRoutes inside one document lock. In core
 * console mode, dialogs give way to environment variables, the active panel and Editor messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AcadPropertyBridge;
using App.Transactions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Plan;
using Elrotia.WPF.Views;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Res = Resources.StringTable;

namespace Elrotia.AcadPlugin
{
    /// <summary>
    /// Has no instance state. Every command captures its own PlanSnapshot, and the helpers get all
    /// they need through parameters.
    /// </summary>
    public class GroupAutoRouteCommands
    {
        internal const string RegApp = "OBVOVIO_GROUTE";

        /// <summary>
        /// Routes the single group the user points at. The route is drawn and merged while the
        /// document is locked, then the report is shown and the route display is refreshed.
        /// </summary>
        [CommandMethod("EL_GROUP_AUTOROUTE")]
        public void Route()
        {
            UnitAgreement.CheckActiveDocument();
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            bool coreConsole = ElrotiaPlugin.CoreConsole;
            PlanSnapshot snapshot = PlanSnapshot.Capture(ed);
            if (snapshot == null)
            {
                return;
            }
            PanelGroup group = PickGroup(doc, snapshot);
            if (group == null)
            {
                return;
            }
            // The snapshot panel that lists the group wins. group.Panel is used only when no panel
            // in the snapshot contains it.
            Panel panel = snapshot.Panels.FirstOrDefault(p => p.Groups.Contains(group)) ?? group.Panel;
            if (panel == null)
            {
                return;
            }
            AutoRouteDialog.Choice choice = AskRouteChoice(db, $"{panel.Name}{Res.GetString1027()}{group.GroupNumber}", Res.GroupRoutePrompt());
            if (choice == null)
            {
                return;
            }
            int merged = 0;
            GroupRouteOutcome outcome;
            // RouteGroup and MergePanelRoutes both write to the drawing, so they run under the
            // same lock.
            using (doc.LockDocument())
            {
                outcome = RouteGroup(doc, snapshot, panel, group, choice);
                if (!outcome.Skipped)
                {
                    // A skipped outcome comes back before RouteGroup writes anything, so in that
                    // case there is nothing new to merge.
                    merged = MergePanelRoutes(doc, snapshot, panel);
                }
            }
            string tail = merged <= 0
                ? Res.StringAt23()
                : $"{Res.MergedLinesPrefix()}{merged}{Res.MergedLinesSuffix()}";
            ShowReport(doc, Res.GroupRouteTitle(), outcome.Text + tail);
            // This extra console output re-evaluates the lines just drawn with PlanRouteBuilder.
            // It is printed only when a route was actually drawn.
            if (coreConsole && !outcome.Skipped)
            {
                ReportGroupRoute(ed, db, panel, group, snapshot);
            }
            PlanInsertCommands.RefreshRoutes(doc);
        }

        /// <summary>
        /// Routes every group of one panel in group-number order and builds one combined report.
        /// Merging happens once, after the last group.
        /// </summary>
        [CommandMethod("EL_PANEL_AUTOROUTE")]
        public void RoutePanel()
        {
            UnitAgreement.CheckActiveDocument();
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            bool coreConsole = ElrotiaPlugin.CoreConsole;
            PlanSnapshot snapshot = PlanSnapshot.Capture(ed);
            if (snapshot == null)
            {
                return;
            }
            Panel panel = PickPanel(doc, snapshot);
            if (panel == null)
            {
                return;
            }
            // Sorting by GroupNumber makes both the routing order and the report lines follow the
            // group numbering.
            List<PanelGroup> groups = panel.Groups.OrderBy(g => g.GroupNumber).ToList();
            if (groups.Count == 0)
            {
                ShowReport(doc, Res.PanelRouteTitle(), Res.NoGroupsPrefix() + panel.Name + Res.NoGroupsSuffix());
                return;
            }
            AutoRouteDialog.Choice choice = AskRouteChoice(db, $"{Res.PanelRouteHeader()}{panel.Name}{Res.PanelGroupCountLabel()}{groups.Count}", Res.PanelRoutePrompt());
            if (choice == null)
            {
                return;
            }
            // Lengths in this report are formatted with a fixed culture taken from the resources,
            // so the output does not depend on the machine locale.
            CultureInfo culture = CultureInfo.GetCultureInfo(Res.StringAt333());
            var lines = new List<string>();
            // An ordinal SortedSet removes openings that several groups report and lists the rest
            // in a stable order for the summary line.
            var unknownOpenings = new SortedSet<string>(StringComparer.Ordinal);
            double totalLength = 0d;
            int routed = 0;
            int merged = 0;
            using (doc.LockDocument())
            {
                // All groups are routed under one lock. Each RouteGroup only touches lines tagged
                // with its own group id, so the order affects the report order, not the geometry
                // of other groups.
                foreach (PanelGroup group in groups)
                {
                    GroupRouteOutcome outcome = RouteGroup(doc, snapshot, panel, group, choice);
                    if (outcome.Skipped)
                    {
                        lines.Add($"{Res.GroupLabelPrefix()}{group.GroupNumber}{Res.SkippedNoteSeparator()}{outcome.Note}");
                        continue;
                    }
                    routed++;
                    // Only groups that were not skipped add to the routed count and to the total
                    // length shown in the header.
                    totalLength += outcome.LengthM;
                    foreach (string opening in outcome.UnknownOpenings)
                    {
                        unknownOpenings.Add(opening);
                    }
                    // Reached and Total count receiver symbols. For example, 5 of 6 means one
                    // symbol of the group appears in the Unreached list.
                    string line = $"{Res.GroupLabelPrefix()}{group.GroupNumber}{Res.GetString1111()}{outcome.LengthM.ToString(Res.GetString800(), culture)}{Res.ReachedLabel()}{outcome.Reached}{Res.CachedString552()}{outcome.Total}";
                    if (outcome.Unreached.Count > 0)
                    {
                        line += Res.UnreachedLabel() + string.Join(Res.StringAt216(), outcome.Unreached);
                    }
                    if (outcome.Outside.Count > 0)
                    {
                        line += Res.OutsideLabel() + string.Join(Res.StringAt216(), outcome.Outside);
                    }
                    if (outcome.Pinned > 0)
                    {
                        line += $"{Res.PinnedLabel()}{outcome.Pinned}";
                    }
                    if (outcome.Check)
                    {
                        line += Res.CheckLineNote();
                    }
                    if (outcome.UnknownOpenings.Count > 0)
                    {
                        line += Res.UnknownOpeningsLabel() + string.Join(Res.StringAt216(), outcome.UnknownOpenings);
                    }
                    lines.Add(line);
                }
                // The merge is skipped when every group was skipped, because nothing in the
                // drawing changed.
                if (routed > 0)
                {
                    merged = MergePanelRoutes(doc, snapshot, panel);
                }
            }
            // The header is inserted at index 0 after the loop, because the routed count and the
            // total length are only known then.
            lines.Insert(0, $"{Res.PanelRouteHeader()}{panel.Name}{Res.RoutedCountLabel()}{routed}{Res.CachedString552()}{groups.Count}{Res.LengthLabel()}{totalLength.ToString(Res.GetString800(), culture)}{Res.ModeLabel()}{(choice.AlongWalls ? Res.AlongWallsModeText() : Res.ShortestModeText())}{Res.SummaryClose()}");
            if (merged > 0)
            {
                lines.Add($"{Res.MergedSummaryPrefix()}{merged}{Res.MergedSummarySuffix()}");
            }
            if (unknownOpenings.Count > 0)
            {
                lines.Add(Res.UnknownOpeningsPrefix() + string.Join(Res.StringAt216(), unknownOpenings) + Res.UnknownOpeningsSuffix());
            }
            ShowReport(doc, Res.PanelRouteTitle(), string.Join(Res.StringAt56(), lines));
            // In the console every group is re-evaluated, including the skipped ones, so their
            // current state is printed too.
            if (coreConsole)
            {
                foreach (PanelGroup group in groups)
                {
                    ReportGroupRoute(ed, db, panel, group, snapshot);
                }
            }
            PlanInsertCommands.RefreshRoutes(doc);
        }

        /// <summary>
        /// Skipped outcomes use the message both as report text and as the short note, with zero
        /// counts and empty lists. The panel report reads only Note from them.
        /// </summary>
        private static GroupRouteOutcome Skip(string note)
        {
            return new GroupRouteOutcome(note, true, note, 0d, 0, 0, new List<string>(), new List<string>(), false, new List<string>(), 0);
        }

        /// <summary>
        /// In the console the line separator of the report is replaced before the text goes to the
        /// Editor. Otherwise a dialog with a single OK button shows it.
        /// </summary>
        private static void ShowReport(Document doc, string title, string text)
        {
            if (ElrotiaPlugin.CoreConsole)
            {
                doc.Editor.WriteMessage(Res.ConsoleReportPrefix() + text.Replace(Res.StringAt56(), Res.GetString850()));
                return;
            }
            Ask.Choice(title, text, new[] { Res.OkButton() });
        }

        /// <summary>
        /// Returns null when the dialog is cancelled, and every caller treats that as an abort. A
        /// choice confirmed in the dialog is saved in the drawing, so the next run and
        /// RerouteMovedSymbols start from it.
        /// </summary>
        private static AutoRouteDialog.Choice AskRouteChoice(Database db, string title, string hint)
        {
            AutoRouteDialog.Choice saved = LoadRouteChoice(db);
            if (ElrotiaPlugin.CoreConsole)
            {
                // The console keeps the saved door clearance and transit setting and overrides
                // only the wall mode. Any value of the variable other than the off value,
                // including an unset variable, selects along-walls routing.
                return saved with { AlongWalls = Environment.GetEnvironmentVariable(Res.AlongWallsVariable()) != Res.AlongWallsOff() };
            }
            AutoRouteDialog.Choice choice = AutoRouteDialog.Show(title, hint, saved);
            if (choice != null)
            {
                // Stores three fields: the wall flag, the door clearance formatted in invariant
                // culture, and the transit flag as 1 or 0. LoadRouteChoice reads them back by
                // position.
                TableSheetLayout.WriteNamedObjectValue(db, Res.RouteChoiceKey(),
                    $"{(choice.AlongWalls ? Res.AlongWallsOn() : Res.AlongWallsOff())}{Res.StringAt143()}{choice.DoorClearM.ToString(CultureInfo.InvariantCulture)}{Res.StringAt143()}{(choice.NoTransit ? 1 : 0)}");
            }
            return choice;
        }

        /// <summary>
        /// Tries its sources in a fixed order: the console's active panel, then the panel id in the
        /// xdata of a picked object, then the panel of a pending group, the route panel, the
        /// snapshot's selected panel, the only panel, and finally a list prompt. Cancelling the
        /// prompt returns null.
        /// </summary>
        private static Panel PickPanel(Document doc, PlanSnapshot snapshot)
        {
            if (ElrotiaPlugin.CoreConsole)
            {
                return ProjectService.FindActivePanel(new Project { Panels = snapshot.Panels.ToList() });
            }
            var picked = PaletteMenu.PickObjectAndPoint(doc.Database);
            if (picked.HasValue)
            {
                using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                using (TransactionScopes.CreateCommitScope(tr))
                {
                    // The integer xdata of the picked entity is matched against Panel.Id. An
                    // object without that xdata falls through to the later fallbacks.
                    int? panelId = PlanReader.ReadIntXData(tr.GetObject(picked.Value.Item1, OpenMode.ForRead));
                    if (panelId.HasValue)
                    {
                        Panel found = snapshot.Panels.FirstOrDefault(p => p.Id == panelId.Value);
                        if (found != null)
                        {
                            return found;
                        }
                    }
                    tr.Commit();
                }
            }
            PanelGroup pendingGroup = PanelGroupSnapshot.TakePending()?.Groups.FirstOrDefault();
            // The pending group only decides which panel is used when some panel of the snapshot
            // actually contains it.
            Panel byGroup = pendingGroup != null ? snapshot.Panels.FirstOrDefault(p => p.Groups.Contains(pendingGroup)) : null;
            if (byGroup != null)
            {
                return byGroup;
            }
            Panel routePanel = PlanInsertCommands.FindRoutePanel();
            if (routePanel != null && snapshot.Panels.Contains(routePanel))
            {
                return routePanel;
            }
            Panel selected = snapshot.SelectedPanel;
            if (selected != null && snapshot.Panels.Contains(selected))
            {
                return selected;
            }
            // With a single panel no prompt is needed.
            if (snapshot.Panels.Count == 1)
            {
                return snapshot.Panels[0];
            }
            string[] names = snapshot.Panels.Select(p => p.Name).ToArray();
            // The names array follows the order of snapshot.Panels, so the chosen index maps
            // straight back to a panel.
            int? index = Ask.Choice(Res.PanelRouteTitle(), Res.PickPanelPrompt(), names);
            if (!index.HasValue)
            {
                return null;
            }
            return snapshot.Panels[index.Value];
        }

        /// <summary>
        /// Routes one group and returns its outcome. First it collects receiver symbols, the panel
        /// symbol and its extents, rooms, and the group's existing lines. Then it pins or removes
        /// the old auto lines, works out the start point and the targets, calls GroupAutoRoute, and
        /// draws the result. Every skip check comes before the first write.
        /// </summary>
        private static GroupRouteOutcome RouteGroup(Document doc, PlanSnapshot snapshot, Panel panel, PanelGroup group, AutoRouteDialog.Choice choice)
        {
            Database db = doc.Database;
            string label = $"{panel.Name}{Res.GetString1027()}{group.GroupNumber}";
            // mpu scales drawing units into the plan coordinates used for routing. ToPlan
            // multiplies by it and the drawing pass divides by it. For example, with mpu 0.001 a
            // block at X 2500 routes at 2.5, and a vertex at 2.5 is written back at 2500.
            double mpu = PlanRouteBuilder.GetDrawingUnitScale(db);
            List<Floor> floors = FloorStore.LoadFloors(db);
            var receiverIds = new HashSet<int>(group.Receivers.Select(r => r.Id));
            P2? panelAt = null;
            (P2, P2)? panelBox = null;
            // Each symbol is the two values of the block's pair xdata plus its plan position. The
            // first value is the receiver id checked against receiverIds.
            var symbols = new List<(int, int, P2)>();
            var rooms = new List<AutoRoom>();
            // Each entry is an auto line of this group, whether it must be kept (pinned or
            // edited), and all group ids it carries.
            var existing = new List<(ObjectId, bool, List<int>)>();
            int foreignRoutes = 0;
            int controlled = 0;

            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            using (TransactionScopes.CreateCommitScope(tr))
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                    // Blocks for which IsOnCopiedFloor holds are ignored completely, both as
                    // receiver symbols and as the panel symbol.
                    if (obj is BlockReference block && !IsOnCopiedFloor(floors, block.Position))
                    {
                        (int, int)? link = PlanReader.ReadPairXData(block);
                        // A block whose pair xdata names a receiver of this group becomes a
                        // routing target. The continue keeps it from also being tested as the
                        // panel symbol.
                        if (link.HasValue && receiverIds.Contains(link.Value.Item1))
                        {
                            symbols.Add((link.Value.Item1, link.Value.Item2, ToPlan(block.Position)));
                            if (LightControlCommands.ReadSwitchLink(block) != null)
                            {
                                controlled++;
                            }
                            continue;
                        }
                        int? owner = PlanReader.ReadIntXData(block);
                        // When several blocks carry this panel's id, the last one in model-space
                        // order sets the start point and the box.
                        if (owner == panel.Id)
                        {
                            panelAt = ToPlan(block.Position);
                            Extents3d? extents = BlockGeometry.GetExtents(block);
                            if (extents.HasValue)
                            {
                                panelBox = (ToPlan(extents.Value.MinPoint), ToPlan(extents.Value.MaxPoint));
                            }
                        }
                    }
                    else
                    {
                        // A valid room outline is turned into an AutoRoom and skipped afterwards,
                        // so it is never also treated as a route line.
                        if (obj is Polyline outline && outline.Layer == Res.GetString898())
                        {
                            Room room = RoomCommands.ReadRoom(outline, db);
                            if (room != null)
                            {
                                rooms.Add(BuildAutoRoom(tr, db, outline, room, choice.NoTransit, mpu));
                                continue;
                            }
                        }
                        // Curves tagged with this group are sorted into two kinds. Those with
                        // cable xdata are existing auto lines. Those without it count as foreign
                        // routes and are never erased here.
                        if (obj is Curve curve && RouteCommands.ReadBoxIds(curve).Contains(group.Id))
                        {
                            CableData data = ReadCableData(curve);
                            if (data != null)
                            {
                                // An auto line is kept when it is pinned, or when its geometry no
                                // longer matches the signature stored when it was drawn.
                                existing.Add((id, data.Pinned || data.Print != CurveSignature(curve), RouteCommands.ReadBoxIds(curve).ToList()));
                            }
                            else
                            {
                                foreignRoutes++;
                            }
                        }
                    }
                }
                tr.Commit();
            }

            if (symbols.Count == 0)
            {
                return Skip(label + Res.NoSymbolsNote());
            }
            // When every receiver symbol found carries a switch link, the group is skipped. If
            // only some do, all symbols stay targets.
            if (controlled == symbols.Count)
            {
                return Skip(label + Res.AllControlledNote());
            }
            if (!panelAt.HasValue)
            {
                return Skip(label + Res.NoPanelSymbolPrefix() + panel.Name + Res.NoPanelSymbolSuffix());
            }

            Dictionary<int, int> groupNumbers = EntityStyler.BuildGroupNumberMap(snapshot.Panels);
            int pinnedKept = 0;
            int removed = 0;
            // Old auto lines of the group are handled in this transaction, before any new line
            // exists, so freshly drawn lines are never erased by mistake.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DrawingScale.EnsureRegApp(tr, db, Res.CableXDataApp());
                foreach ((ObjectId id, bool keep, List<int> groupIds) in existing)
                {
                    var curve = (Curve)tr.GetObject(id, OpenMode.ForWrite);
                    if (keep)
                    {
                        CableData data = ReadCableData(curve);
                        if (data != null && !data.Pinned)
                        {
                            // A kept line that was only edited becomes pinned from now on. Its
                            // stored signature stays the old one and its check flag is cleared.
                            WriteCableData(curve, data.Group, data.Print, true, false);
                        }
                        pinnedKept++;
                        continue;
                    }
                    // A line shared with other groups is not erased. This group's id is removed
                    // from it, it is restyled for the remaining groups, and its cable data moves
                    // to the first remaining group.
                    if (groupIds.Count > 1)
                    {
                        CableData data = ReadCableData(curve);
                        if (data != null)
                        {
                            List<int> rest = groupIds.Where(g => g != group.Id).ToList();
                            RouteCommands.WriteBoxIds(curve, rest);
                            EntityStyler.ApplyEntityStyle(tr, db, curve, rest, groupNumbers);
                            WriteCableData(curve, rest[0], data.Print, false, data.Check);
                            removed++;
                            continue;
                        }
                    }
                    // Any other free line of the group is erased and will be replaced by the new
                    // route.
                    curve.Erase();
                    removed++;
                }
                tr.Commit();
            }

            P2 start = panelAt.Value;
            List<(int, int, P2)> targets = symbols;
            P2? attachPoint = null;
            // When pinned or foreign lines still carry the group, the existing network is
            // evaluated first, so only the part that is still missing gets routed.
            if (pinnedKept + foreignRoutes > 0)
            {
                // FirstOrDefault on a tuple sequence gives a default tuple whose Item2 is null
                // when the group has no result, hence the null check.
                GroupRouteResult current = PlanRouteBuilder.BuildPanelRoutes(db, panel, snapshot.Routes, snapshot.Receivers, null)
                    .FirstOrDefault(x => x.Item1.Id == group.Id).Item2;
                if (current != null)
                {
                    var kept = new List<List<P2>>();
                    // This pass runs after the previous commit, so it finds only the lines still
                    // tagged with the group: the pinned lines and the foreign lines.
                    using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                    using (TransactionScopes.CreateCommitScope(tr))
                    {
                        var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                        foreach (ObjectId id in modelSpace)
                        {
                            if (tr.GetObject(id, OpenMode.ForRead) is Curve curve && RouteCommands.ReadBoxIds(curve).Contains(group.Id))
                            {
                                kept.Add(PlanRouteBuilder.EnumerateCurvePoints(curve).Select(ToPlan).ToList());
                            }
                        }
                        tr.Commit();
                    }
                    // If the kept network already reaches the panel, or has no geometry, only the
                    // unreached symbols are targeted. Routing then starts from the kept vertex
                    // nearest their centroid. For example, targets at (0,0) and (4,2) have
                    // centroid (2,1); vertex (2,3) at squared distance 4 beats (5,1) at 9.
                    if (current.PanelReached || kept.Count == 0)
                    {
                        var missing = new HashSet<(int, int)>(current.Unreached);
                        targets = symbols.Where(s => missing.Contains((s.Item1, s.Item2))).ToList();
                        // Nothing is missing, so the outcome reports every symbol as reached with
                        // zero new length. It is not a skip, so the callers still merge.
                        if (targets.Count == 0)
                        {
                            return new GroupRouteOutcome(
                                $"{label}{Res.KeptRoutesPrefix()}{pinnedKept}{Res.KeptRoutesMiddle()}{foreignRoutes}{Res.KeptRoutesSuffix()}",
                                false, Res.StringAt23(), 0d, symbols.Count, symbols.Count,
                                new List<string>(), new List<string>(), false, new List<string>(), pinnedKept);
                        }
                        double cx = targets.Average(s => s.Item3.X);
                        double cy = targets.Average(s => s.Item3.Y);
                        List<P2> keptPoints = kept.SelectMany(p => p).ToList();
                        if (keptPoints.Count > 0)
                        {
                            start = keptPoints.OrderBy(p => (p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy)).First();
                        }
                    }
                    else
                    {
                        // Here the kept lines do not reach the panel. Symbols within EpSnapM of a
                        // kept line are dropped from the targets, and an extra endpoint with key
                        // -1 is placed at the kept-line point nearest the panel, so the new route
                        // links the panel to that network.
                        targets = symbols.Where(s => kept.All(line => RouteGraph.DistanceToSymbol(line, s.Item3, null) > snapshot.Routes.EpSnapM)).ToList();
                        P2 panelPoint = panelAt.Value;
                        attachPoint = kept.Select(line => ClosestPointOnPolyline(line, panelPoint)).OrderBy(p => p.DistanceTo(panelPoint)).First();
                    }
                }
            }

            double wallOffset = LightControlCommands.GetWallOffset(db, mpu);
            var options = new AutoRouteOptions(choice.AlongWalls ? AutoRouteMode.AlongWalls : AutoRouteMode.Direct, wallOffset, choice.DoorClearM, 0.05, 0.6);
            // Endpoint keys are indexes into targets. keyOf turns a key from the result back into
            // its symbol for the report.
            Dictionary<int, (int, int, P2)> keyOf = targets.Select((s, i) => (s, i)).ToDictionary(x => x.i, x => x.s);
            List<(int, P2)> endpoints = targets.Select((s, i) => (i, s.Item3)).ToList();
            if (attachPoint.HasValue)
            {
                endpoints.Add((-1, attachPoint.Value));
            }
            AutoRouteResult result = GroupAutoRoute.Route(start, endpoints, rooms, options);
            // The -1 attachment endpoint is not a receiver and has no entry in keyOf, so it must
            // leave both lists before DescribeKeys runs.
            result.Unreached.Remove(-1);
            result.Outside.Remove(-1);
            // Only lines that start at the panel symbol are trimmed against its extents. ExitBox
            // runs once on the line and once on its reverse, and the second reverse restores the
            // original vertex order, so both ends get the same treatment.
            if (panelBox.HasValue && start.Equals(panelAt.Value))
            {
                (P2 boxMin, P2 boxMax) = panelBox.Value;
                for (int i = 0; i < result.Lines.Count; i++)
                {
                    List<P2> line = GroupAutoRoute.ExitBox(result.Lines[i], boxMin, boxMax, 1e-06);
                    line.Reverse();
                    line = GroupAutoRoute.ExitBox(line, boxMin, boxMax, 1e-06);
                    line.Reverse();
                    result.Lines[i] = line;
                }
            }

            // Each result line becomes a polyline in drawing units on the route layer, tagged with
            // the group, styled, marked with the auto laying key, and given cable data. The
            // signature comes from the finished polyline, so any later mismatch means the line was
            // edited.
            int drawn = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                DrawingScale.EnsureRegApp(tr, db, Res.CableXDataApp());
                DrawingScale.EnsureRegApp(tr, db, Res.LayingXDataApp());
                DrawingStandard.EnsureLayer(tr, db, Res.GetString839());
                for (int i = 0; i < result.Lines.Count; i++)
                {
                    List<P2> line = result.Lines[i];
                    var pl = new Polyline();
                    pl.SetDatabaseDefaults(db);
                    for (int v = 0; v < line.Count; v++)
                    {
                        pl.AddVertexAt(v, new Point2d(line[v].X / mpu, line[v].Y / mpu), 0d, 0d, 0d);
                    }
                    pl.Layer = Res.GetString839();
                    modelSpace.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    RouteCommands.WriteBoxIds(pl, new[] { group.Id });
                    EntityStyler.ApplyEntityStyle(tr, db, pl, new[] { group.Id }, groupNumbers);
                    TrayRouting.WriteLayingKey(tr, db, pl, Res.AutoLayingKey());
                    // Only the line whose index equals result.CheckLine gets the check flag. A
                    // CheckLine of -1 flags none.
                    WriteCableData(pl, group.Id, CurveSignature(pl), false, i == result.CheckLine);
                    drawn++;
                }
                tr.Commit();
            }

            CultureInfo culture = CultureInfo.GetCultureInfo(Res.StringAt333());
            var report = new List<string>
            {
                $"{label}{Res.DrawnLinesLabel()}{drawn}{Res.LengthLabel()}{result.LengthM.ToString(Res.GetString800(), culture)}{Res.ModeLabel()}{(choice.AlongWalls ? Res.AlongWallsModeText() : Res.ShortestModeText())}{Res.SummaryClose()}"
            };
            if (removed > 0)
            {
                report.Add($"{Res.RemovedLinesPrefix()}{removed}{Res.StringAt196()}");
            }
            if (pinnedKept > 0)
            {
                report.Add($"{Res.PinnedKeptPrefix()}{pinnedKept}{Res.PinnedKeptSuffix()}");
            }
            if (result.Unreached.Count > 0)
            {
                report.Add(Res.UnreachedPrefix() + DescribeKeys(result.Unreached) + Res.UnreachedSuffix());
            }
            if (result.Outside.Count > 0)
            {
                report.Add(Res.OutsidePrefix() + DescribeKeys(result.Outside) + Res.OutsideSuffix());
            }
            if (result.CheckLine >= 0)
            {
                report.Add(Res.CheckLineWarning());
            }
            if (result.UnknownOpenings.Count > 0)
            {
                report.Add(Res.UnknownOpeningsPrefix() + string.Join(Res.StringAt216(), result.UnknownOpenings) + Res.UnknownOpeningsSuffix());
            }
            // Each unreached or outside key is described on its own, so the outcome lists have one
            // entry per key for the panel report.
            List<string> unreachedNames = result.Unreached.Select(k => DescribeKeys(new[] { k })).ToList();
            List<string> outsideNames = result.Outside.Select(k => DescribeKeys(new[] { k })).ToList();
            return new GroupRouteOutcome(string.Join(Res.StringAt56(), report), false, Res.StringAt23(), result.LengthM,
                symbols.Count, symbols.Count - result.Unreached.Count, unreachedNames, outsideNames,
                result.CheckLine >= 0, result.UnknownOpenings, pinnedKept);

            // Drops Z and scales X and Y from drawing units to plan coordinates.
            P2 ToPlan(Point3d point) => new P2(point.X * mpu, point.Y * mpu);

            // Several keys can map to the same description, for example two symbols of one
            // receiver. Distinct lists each name once.
            string DescribeKeys(IEnumerable<int> keys) =>
                string.Join(Res.StringAt216(), keys.Select(k => keyOf[k]).Select(DescribeSymbol).Distinct());

            // A receiver missing from the snapshot is shown by its id. Otherwise its position text
            // is shown, or its name when the position is empty.
            string DescribeSymbol((int, int, P2) symbol)
            {
                ElectricalReceiver receiver = snapshot.Receivers.FirstOrDefault(r => r.Id == symbol.Item1);
                if (receiver == null)
                {
                    return $"{Res.ReceiverIdPrefix()}{symbol.Item1}";
                }
                string position = receiver.Position;
                if (string.IsNullOrEmpty(position))
                {
                    return receiver.Name;
                }
                return Res.PositionPrefix() + position;
            }
        }

        /// <summary>
        /// Fold is only consulted when at least one floor is a copy. Without copied floors every
        /// point counts as original.
        /// </summary>
        private static bool IsOnCopiedFloor(List<Floor> floors, Point3d point)
        {
            return floors.Any(f => f.IsCopy) && FloorLinks.Fold(floors, point.X, point.Y).Item3;
        }

        /// <summary>
        /// Projects the target onto each segment, with the parameter clamped to [0,1], and keeps
        /// the nearest projection. For segment (0,0)-(10,0) and target (4,3), t is 40/100 = 0.4,
        /// giving (4,0) at distance 3. Zero-length segments use their start vertex. The line must
        /// have at least one vertex.
        /// </summary>
        private static P2 ClosestPointOnPolyline(IReadOnlyList<P2> line, P2 target)
        {
            P2 best = line[0];
            for (int i = 1; i < line.Count; i++)
            {
                P2 a = line[i - 1];
                P2 b = line[i];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double lengthSquared = dx * dx + dy * dy;
                double t = lengthSquared < 1e-12
                    ? 0d
                    : Math.Max(0d, Math.Min(1d, ((target.X - a.X) * dx + (target.Y - a.Y) * dy) / lengthSquared));
                var candidate = new P2(a.X + t * dx, a.Y + t * dy);
                if (candidate.DistanceTo(target) < best.DistanceTo(target))
                {
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// In the console the group comes from the active panel and an environment variable.
        /// Otherwise it comes from a picked route line or symbol, then a pending group, then the
        /// selected route group. Any candidate not found in a snapshot panel falls through to the
        /// group dialog.
        /// </summary>
        private static PanelGroup PickGroup(Document doc, PlanSnapshot snapshot)
        {
            Database db = doc.Database;
            if (ElrotiaPlugin.CoreConsole)
            {
                Panel active = ProjectService.FindActivePanel(new Project { Panels = snapshot.Panels.ToList() });
                // A missing or unparsable variable leaves number at 0, which selects the first
                // group of the active panel.
                int.TryParse(Environment.GetEnvironmentVariable(Res.GetString1033()), out int number);
                if (active == null)
                {
                    return null;
                }
                return active.Groups.FirstOrDefault(g => number == 0 || g.GroupNumber == number);
            }
            int? groupId = null;
            var picked = PaletteMenu.PickObjectAndPoint(db);
            if (picked.HasValue)
            {
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                using (TransactionScopes.CreateCommitScope(tr))
                {
                    DBObject obj = tr.GetObject(picked.Value.Item1, OpenMode.ForRead);
                    if (obj is Curve curve)
                    {
                        // Casting to int? makes a curve without box ids yield null instead of 0,
                        // so it falls through to the other sources.
                        groupId = RouteCommands.ReadBoxIds(curve).Cast<int?>().FirstOrDefault();
                    }
                    else
                    {
                        (int, int)? link = PlanReader.ReadPairXData(obj);
                        if (link.HasValue)
                        {
                            int receiverId = link.Value.Item1;
                            // For a picked receiver symbol, the receiver's PanelGroupId in the
                            // snapshot names the group.
                            groupId = snapshot.Receivers.FirstOrDefault(r => r.Id == receiverId)?.PanelGroupId;
                        }
                    }
                    tr.Commit();
                }
            }
            PanelGroup group = groupId.HasValue
                ? snapshot.Panels.SelectMany(p => p.Groups).FirstOrDefault(g => g.Id == groupId.Value)
                : null;
            if (group == null)
            {
                group = PanelGroupSnapshot.TakePending()?.Groups.FirstOrDefault();
                if (group == null)
                {
                    group = PlanInsertCommands.FindSelectedRouteGroup();
                }
            }
            if (group != null && snapshot.Panels.Any(p => p.Groups.Contains(group)))
            {
                return group;
            }
            return Ask.Group(Res.GroupRouteTitle(), Res.PickGroupPrompt(), snapshot.Panels, PlanInsertCommands.FindRoutePanel() ?? snapshot.SelectedPanel, null, null);
        }

        /// <summary>
        /// Converts a room outline to plan coordinates. When the outline has no openings of its
        /// own, they are borrowed from its master polyline and shifted by the offset between the
        /// two first vertices. The room is marked no-transit only when that option is on and the
        /// room counts as a passage.
        /// </summary>
        private static AutoRoom BuildAutoRoom(Transaction tr, Database db, Polyline outline, Room room, bool noTransit, double mpu)
        {
            List<P2> contour = Enumerable.Range(0, outline.NumberOfVertices)
                .Select(i => outline.GetPoint2dAt(i))
                .Select(p => new P2(p.X * mpu, p.Y * mpu))
                .ToList();
            List<RoomOpening> openings = RoomCommands.ReadOpenings(outline);
            if (openings == null && room.MasterHandle.HasValue
                && db.TryGetObjectId(new Handle(room.MasterHandle.Value), out ObjectId masterId) && !masterId.IsErased
                && tr.GetObject(masterId, OpenMode.ForRead) is Polyline master)
            {
                List<RoomOpening> masterOpenings = RoomCommands.ReadOpenings(master);
                if (masterOpenings != null && master.NumberOfVertices > 0)
                {
                    // The shift is taken in drawing units, before scaling. For example, master
                    // first vertex (100,50) and copy first vertex (1100,50) give a shift of
                    // (1000,0), so an opening point at (120,50) moves to (1120,50).
                    Vector2d shift = outline.GetPoint2dAt(0) - master.GetPoint2dAt(0);
                    openings = masterOpenings
                        .Select(o => new RoomOpening(new P2(o.A.X + shift.X, o.A.Y + shift.Y), new P2(o.B.X + shift.X, o.B.Y + shift.Y), o.Manual))
                        .ToList();
                }
            }
            // When no openings were found at all, scaled stays null and AutoRoom receives null.
            List<RoomOpening> scaled = openings?
                .Select(o => new RoomOpening(new P2(o.A.X * mpu, o.A.Y * mpu), new P2(o.B.X * mpu, o.B.Y * mpu), o.Manual))
                .ToList();
            return new AutoRoom(outline.Handle.Value, room.Number, contour, scaled, room.IsPassage, noTransit && IsPassageRoom(room));
        }

        /// <summary>
        /// Returns true when the trimmed, upper-cased category equals one of six resource values,
        /// or when the lower-cased name contains one of two resource substrings. A null category is
        /// replaced before trimming.
        /// </summary>
        internal static bool IsPassageRoom(Room room)
        {
            string category = (room.Category ?? Res.StringAt23()).Trim().ToUpperInvariant();
            string name = room.Name.ToLowerInvariant();
            bool passageCategory = category == Res.PassageCategory1()
                || category == Res.GetString918()
                || category == Res.PassageCategory2()
                || category == Res.PassageCategory3()
                || category == Res.PassageCategory4()
                || category == Res.PassageCategory5();
            return passageCategory || name.Contains(Res.PassageNamePart1()) || name.Contains(Res.PassageNamePart2());
        }

        /// <summary>
        /// Reads the value written by AskRouteChoice by position. The door clearance falls back to
        /// 0.2 when absent or unparsable, and a missing third field means no-transit is on.
        /// </summary>
        private static AutoRouteDialog.Choice LoadRouteChoice(Database db)
        {
            string[] parts = TableSheetLayout.ReadNamedObjectValue(db, Res.RouteChoiceKey()).Split('|');
            bool alongWalls = parts[0] != Res.AlongWallsOff();
            double doorClear = parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                ? parsed
                : 0.2;
            bool noTransit = parts.Length <= 2 || parts[2] != Res.StringAt335();
            return new AutoRouteDialog.Choice(alongWalls, doorClear, noTransit);
        }

        /// <summary>
        /// Returns null unless the xdata holds at least four values with an int group in slot 1.
        /// Callers use null to mean the curve is not an auto route. Slot 4, the check flag, is
        /// optional, and a missing one reads as false.
        /// </summary>
        internal static CableData ReadCableData(DBObject obj)
        {
            using (ResultBuffer buffer = obj.GetXDataForApplication(Res.CableXDataApp()))
            {
                TypedValue[] values = buffer?.AsArray();
                if (values == null || values.Length < 4 || !(values[1].Value is int group))
                {
                    return null;
                }
                string print = values[2].Value as string ?? Res.StringAt23();
                bool pinned = values[3].Value is short pinnedFlag && pinnedFlag == 1;
                bool check = values.Length > 4 && values[4].Value is short checkFlag && checkFlag == 1;
                return new CableData(group, print, pinned, check);
            }
        }

        /// <summary>
        /// The buffer starts with the application name, so it replaces only this application's
        /// xdata and keeps the slot layout ReadCableData expects. The object is upgraded to write
        /// mode when it was opened for read.
        /// </summary>
        internal static void WriteCableData(DBObject obj, int group, string print, bool pinned, bool check = false)
        {
            if (!obj.IsWriteEnabled)
            {
                obj.UpgradeOpen();
            }
            obj.XData = new ResultBuffer(
                new TypedValue(1001, Res.CableXDataApp()),
                new TypedValue(1071, group),
                new TypedValue(1000, print),
                new TypedValue(1070, (short)(pinned ? 1 : 0)),
                new TypedValue(1070, (short)(check ? 1 : 0)));
        }

        /// <summary>
        /// Rounds every vertex to whole drawing units. A move smaller than about half a unit
        /// therefore leaves the signature unchanged, and vertex (1234.4, 50.6) contributes 1234 and
        /// 51.
        /// </summary>
        internal static string CurveSignature(Curve curve)
        {
            return string.Join(Res.CachedString502(),
                PlanRouteBuilder.EnumerateCurvePoints(curve).Select(p => $"{Math.Round(p.X)}{Res.StringAt142()}{Math.Round(p.Y)}"));
        }

        /// <summary>
        /// Refreshes the stored signature of unpinned auto curves that were moved as a whole by one
        /// of the given offsets, so a rigid move does not make them look edited. A curve whose
        /// shape changed, or whose move matches no offset, is left alone.
        /// </summary>
        internal static int ReapplyMovedCurves(Database db, IEnumerable<ObjectId> ids, IReadOnlyCollection<Vector3d> offsets)
        {
            if (offsets.Count == 0)
            {
                return 0;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            int updated = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    if (id.IsErased || !(tr.GetObject(id, OpenMode.ForRead) is Curve curve))
                    {
                        continue;
                    }
                    CableData data = ReadCableData(curve);
                    if (data == null || data.Pinned)
                    {
                        continue;
                    }
                    string print = CurveSignature(curve);
                    if (print == data.Print)
                    {
                        continue;
                    }
                    List<(double, double)> was = data.Print.Split(';')
                        .Select(s => s.Split(','))
                        .Where(p => p.Length == 2)
                        .Select(p => (double.Parse(p[0], inv), double.Parse(p[1], inv)))
                        .ToList();
                    List<Point3d> cur = PlanRouteBuilder.EnumerateCurvePoints(curve).ToList();
                    // A different vertex count means the shape changed, so that curve keeps its
                    // stale signature and counts as edited.
                    if (was.Count == 0 || was.Count != cur.Count)
                    {
                        continue;
                    }
                    double dx = cur[0].X - was[0].Item1;
                    double dy = cur[0].Y - was[0].Item2;
                    // Each vertex must move by the same dx, dy as the first vertex, within 1.5
                    // units, which absorbs the rounding in the signature. For example, old
                    // (0,0),(10,0) and new (100.4,50),(110.4,50) give dx 100.4 and dy 50 for both
                    // vertices, which matches an offset of (100,50).
                    bool deformed = Enumerable.Range(0, was.Count)
                        .Any(i => Math.Abs(cur[i].X - was[i].Item1 - dx) > 1.5 || Math.Abs(cur[i].Y - was[i].Item2 - dy) > 1.5);
                    if (!deformed && offsets.Any(v => Math.Abs(v.X - dx) <= 1.5 && Math.Abs(v.Y - dy) <= 1.5))
                    {
                        WriteCableData(curve, data.Group, print, false, data.Check);
                        updated++;
                    }
                }
                tr.Commit();
                return updated;
            }
        }

        /// <summary>
        /// Curves without cable data return false, so foreign lines never count as pinned or
        /// changed.
        /// </summary>
        internal static bool IsPinnedOrChanged(Curve curve)
        {
            CableData data = ReadCableData(curve);
            return data != null && (data.Pinned || data.Print != CurveSignature(curve));
        }

        /// <summary>
        /// Counts every auto route in model space and collects those that are pinned or edited.
        /// Outside the console they are preselected before the message is shown.
        /// </summary>
        [CommandMethod("EL_AUTOROUTE_PINNED")]
        public void ShowPinned()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            var pinned = new List<ObjectId>();
            int total = 0;
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            using (TransactionScopes.CreateCommitScope(tr))
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is Curve curve && ReadCableData(curve) != null)
                    {
                        total++;
                        if (IsPinnedOrChanged(curve))
                        {
                            pinned.Add(id);
                        }
                    }
                }
                tr.Commit();
            }
            string text;
            if (total == 0)
            {
                text = Res.NoAutoRoutes();
            }
            else if (pinned.Count != 0)
            {
                text = $"{Res.PinnedFoundPrefix()}{pinned.Count}{Res.CachedString552()}{total}{Res.PinnedFoundSuffix()}" + Res.PinnedFoundHint();
            }
            else
            {
                text = $"{Res.NonePinnedPrefix()}{total}{Res.NonePinnedSuffix()}";
            }
            if (ElrotiaPlugin.CoreConsole)
            {
                doc.Editor.WriteMessage(Res.PinnedConsolePrefix() + text);
                return;
            }
            if (pinned.Count > 0)
            {
                doc.Editor.SetImpliedSelection(pinned.ToArray());
            }
            Ask.Choice(Res.PinnedTitle(), text, new[] { Res.OkButton() });
        }

        /// <summary>
        /// UsePickSet keeps the preselection, so SetPinned can read it with SelectImplied.
        /// </summary>
        [CommandMethod("EL_AUTOROUTE_PIN", CommandFlags.UsePickSet)]
        public void Pin()
        {
            SetPinned(true);
        }

        [CommandMethod("EL_AUTOROUTE_UNPIN", CommandFlags.UsePickSet)]
        public void Unpin()
        {
            SetPinned(false);
        }

        /// <summary>
        /// Targets come from a palette pick, then the preselection, then an entity prompt. Pinning
        /// keeps the stored signature. Unpinning stores the current geometry as the new signature,
        /// so an edited line becomes free and will be replaced by the next routing. Anything that
        /// is not an auto curve is counted as skipped.
        /// </summary>
        private static void SetPinned(bool pin)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            var ids = new List<ObjectId>();
            var picked = PaletteMenu.PickObjectAndPoint(db);
            if (picked.HasValue)
            {
                ids.Add(picked.Value.Item1);
            }
            else
            {
                PromptSelectionResult implied = ed.SelectImplied();
                if (implied != null && implied.Status == PromptStatus.OK)
                {
                    ids.AddRange(implied.Value.GetObjectIds());
                }
                else
                {
                    PromptEntityResult entity = ed.GetEntity(new PromptEntityOptions(pin ? Res.PickToPin() : Res.PickToUnpin()));
                    if (entity.Status != PromptStatus.OK)
                    {
                        return;
                    }
                    ids.Add(entity.ObjectId);
                }
            }
            int changed = 0;
            int skipped = 0;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DrawingScale.EnsureRegApp(tr, db, Res.CableXDataApp());
                foreach (ObjectId id in ids)
                {
                    // Objects that are not curves or have no cable data are counted and skipped;
                    // the others keep their group and check flag.
                    if (!(tr.GetObject(id, OpenMode.ForWrite) is Curve curve) || !(ReadCableData(curve) is CableData data))
                    {
                        skipped++;
                        continue;
                    }
                    WriteCableData(curve, data.Group, pin ? data.Print : CurveSignature(curve), pin, data.Check);
                    changed++;
                }
                tr.Commit();
            }
            string text;
            if (changed <= 0)
            {
                text = Res.NothingChanged();
            }
            else if (!pin)
            {
                text = $"{Res.UnpinDonePrefix()}{changed}{Res.UnpinDoneSuffix()}";
            }
            else
            {
                text = $"{Res.PinDonePrefix()}{changed}{Res.PinDoneSuffix()}";
            }
            // The skipped count is appended only when something changed. Otherwise the plain
            // nothing-changed message stands alone.
            if (skipped > 0 && changed > 0)
            {
                text += $"{Res.SkippedPrefix()}{skipped}{Res.SkippedSuffix()}";
            }
            if (ElrotiaPlugin.CoreConsole)
            {
                ed.WriteMessage(Res.PinConsolePrefix() + text);
                return;
            }
            Ask.Choice(pin ? Res.PinTitle() : Res.UnpinTitle(), text, new[] { Res.OkButton() });
        }

        /// <summary>
        /// Merges the panel's free auto polylines, namely those that are unpinned, unedited, carry
        /// the auto laying key and whose groups all belong to this panel. Returns how many merged
        /// lines carry more than one group. When there are none, the drawing is left as it was.
        /// </summary>
        private static int MergePanelRoutes(Document doc, PlanSnapshot snapshot, Panel panel)
        {
            Database db = doc.Database;
            var groupIds = new HashSet<int>(panel.Groups.Select(g => g.Id));
            var candidates = new List<(ObjectId, RouteMerge.Line)>();
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            using (TransactionScopes.CreateCommitScope(tr))
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Polyline pl)
                        || ReadCableData(pl) == null
                        || IsPinnedOrChanged(pl)
                        || TrayRouting.ReadNormalizedLayingKey(pl) != Res.AutoLayingKey())
                    {
                        continue;
                    }
                    List<int> ids = RouteCommands.ReadBoxIds(pl).ToList();
                    if (ids.Count > 0 && ids.All(groupIds.Contains))
                    {
                        List<P2> points = PlanRouteBuilder.EnumerateCurvePoints(pl).Select(p => new P2(p.X, p.Y)).ToList();
                        candidates.Add((id, new RouteMerge.Line(ids, points)));
                    }
                }
                tr.Commit();
            }
            // Merging needs at least two lines.
            if (candidates.Count < 2)
            {
                return 0;
            }
            // The tolerance is 0.005 plan units expressed in drawing units. With a scale of 0.001
            // it is 5 drawing units. The points here stay in drawing units, unlike in RouteGroup.
            double tolerance = 0.005 / PlanRouteBuilder.GetDrawingUnitScale(db);
            List<RouteMerge.Line> merged = RouteMerge.Merge(candidates.Select(c => c.Item2).ToList(), tolerance);
            int bundled = merged.Count(l => l.Groups.Count > 1);
            if (bundled == 0)
            {
                return 0;
            }
            Dictionary<int, int> groupNumbers = EntityStyler.BuildGroupNumberMap(snapshot.Panels);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                DrawingScale.EnsureRegApp(tr, db, Res.CableXDataApp());
                DrawingScale.EnsureRegApp(tr, db, Res.LayingXDataApp());
                // Every candidate is erased, not only the bundled ones, because the merged list
                // replaces the whole candidate set.
                foreach (var candidate in candidates)
                {
                    tr.GetObject(candidate.Item1, OpenMode.ForWrite).Erase();
                }
                foreach (RouteMerge.Line line in merged)
                {
                    var pl = new Polyline();
                    pl.SetDatabaseDefaults(db);
                    for (int i = 0; i < line.Pts.Count; i++)
                    {
                        pl.AddVertexAt(i, new Point2d(line.Pts[i].X, line.Pts[i].Y), 0d, 0d, 0d);
                    }
                    pl.Layer = Res.GetString839();
                    modelSpace.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    RouteCommands.WriteBoxIds(pl, line.Groups);
                    EntityStyler.ApplyEntityStyle(tr, db, pl, line.Groups, groupNumbers);
                    TrayRouting.WriteLayingKey(tr, db, pl, Res.AutoLayingKey());
                    // A merged line's cable data names its first group and starts unpinned and
                    // unchecked, with a signature of its new geometry.
                    WriteCableData(pl, line.Groups[0], CurveSignature(pl), false, false);
                }
                tr.Commit();
                return bundled;
            }
        }

        /// <summary>
        /// Finds panel and receiver symbols that really moved, then re-routes the groups linked to
        /// them that still have a free auto line and none of whose lines moved with the symbols.
        /// Returns a summary, or null when nothing was routed.
        /// </summary>
        internal static string RerouteMovedSymbols(Document doc, IReadOnlyCollection<KeyValuePair<ObjectId, Point3d>> movedSymbols, ISet<ObjectId> movedCurves)
        {
            Database db = doc.Database;
            List<Floor> floors = FloorStore.LoadFloors(db);
            // Moves below this tolerance, measured as the sum of the X and Y differences, are
            // ignored. For example, a shift of 0.00003 in X and 0.00004 in Y totals 0.00007, which
            // stays under a tolerance of 0.0001 at scale 1.
            double tolerance = 0.0001 * DrawingScale.GetScale(db);
            var panelIds = new HashSet<int>();
            var receiverIds = new HashSet<int>();
            var auto = new Dictionary<int, (bool, bool)>();
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            using (TransactionScopes.CreateCommitScope(tr))
            {
                foreach (KeyValuePair<ObjectId, Point3d> moved in movedSymbols)
                {
                    if (moved.Key.IsErased)
                    {
                        continue;
                    }
                    if (!(tr.GetObject(moved.Key, OpenMode.ForRead) is BlockReference block) || IsOnCopiedFloor(floors, block.Position))
                    {
                        continue;
                    }
                    if (Math.Abs(block.Position.X - moved.Value.X) + Math.Abs(block.Position.Y - moved.Value.Y) < tolerance)
                    {
                        continue;
                    }
                    // A block with integer xdata is counted as a panel symbol. Only blocks without
                    // it are checked for receiver pair xdata.
                    int? panelId = PlanReader.ReadIntXData(block);
                    if (panelId.HasValue)
                    {
                        panelIds.Add(panelId.Value);
                    }
                    else
                    {
                        (int, int)? link = PlanReader.ReadPairXData(block);
                        if (link.HasValue)
                        {
                            receiverIds.Add(link.Value.Item1);
                        }
                    }
                }
                if (panelIds.Count + receiverIds.Count > 0)
                {
                    var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in modelSpace)
                    {
                        // Filtering on the class DXF name lets other entities be skipped without
                        // opening them.
                        if (id.ObjectClass.DxfName != Res.GetString1042())
                        {
                            continue;
                        }
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Curve curve) || ReadCableData(curve) == null)
                        {
                            continue;
                        }
                        bool free = !IsPinnedOrChanged(curve);
                        bool touched = movedCurves.Contains(id);
                        foreach (int groupId in RouteCommands.ReadBoxIds(curve))
                        {
                            // The state is OR-combined over all lines of a group: Item1 is set
                            // when any line is free, and Item2 when any line is among the moved
                            // curves.
                            auto[groupId] = auto.TryGetValue(groupId, out var state)
                                ? (state.Item1 | free, state.Item2 | touched)
                                : (free, touched);
                        }
                    }
                }
                tr.Commit();
            }
            if (auto.Count == 0)
            {
                return null;
            }
            PlanSnapshot snapshot = PlanSnapshot.Capture(doc.Editor);
            if (snapshot == null)
            {
                return null;
            }
            // A group qualifies when it has a free line, none of its lines moved with the symbols,
            // and its panel or one of its receivers moved. Ordering by panel name, then group
            // number, fixes the routing and report order.
            List<(Panel, PanelGroup)> targets = snapshot.Panels
                .SelectMany(p => p.Groups.Select(g => (p, g)))
                .Where(x => auto.TryGetValue(x.Item2.Id, out var state) && state.Item1 && !state.Item2
                    && (panelIds.Contains(x.Item1.Id) || x.Item2.Receivers.Any(r => receiverIds.Contains(r.Id))))
                .OrderBy(x => x.Item1.Name, StringComparer.CurrentCulture)
                .ThenBy(x => x.Item2.GroupNumber)
                .Select(x => (x.Item1, x.Item2))
                .ToList();
            if (targets.Count == 0)
            {
                return null;
            }
            // The saved choice is used without a dialog.
            AutoRouteDialog.Choice choice = LoadRouteChoice(db);
            var routed = new List<string>();
            int pinned = 0;
            using (doc.LockDocument())
            {
                foreach ((Panel panel, PanelGroup group) in targets)
                {
                    GroupRouteOutcome outcome = RouteGroup(doc, snapshot, panel, group, choice);
                    if (outcome.Skipped)
                    {
                        continue;
                    }
                    routed.Add($"{panel.Name}{Res.GetString1027()}{group.GroupNumber}");
                    pinned += outcome.Pinned;
                }
                // Each affected panel is merged once, after all its groups are routed.
                foreach (Panel panel in targets.Select(x => x.Item1).Distinct())
                {
                    MergePanelRoutes(doc, snapshot, panel);
                }
            }
            if (routed.Count == 0)
            {
                return null;
            }
            string tail = pinned <= 0
                ? Res.StringAt23()
                : $"{Res.ReroutePinnedPrefix()}{pinned}{Res.ReroutePinnedSuffix()}";
            return Res.RerouteHeader() + string.Join(Res.StringAt216(), routed) + tail + Res.StringAt196();
        }

        /// <summary>
        /// Builds bundle rows from every polyline or line tagged with at least two distinct known
        /// groups. A bundle counts each group as max(1, CableParallel) cables, so groups with 0 and
        /// 3 give 4. Its length is converted to plan units, and it records whether the line carries
        /// the auto laying key. With no active document the result is empty.
        /// </summary>
        internal static IEnumerable<(string, string, string, string, CheckStatus, string, string)> BuildBundleRows(IReadOnlyList<Panel> panels, DesignSettings settings)
        {
            Database db = AcApp.DocumentManager.MdiActiveDocument?.Database;
            if (db == null)
            {
                return Array.Empty<(string, string, string, string, CheckStatus, string, string)>();
            }
            // When a group id appears more than once, the first panel and group pair is the one
            // used.
            Dictionary<int, (Panel, PanelGroup)> byId = panels
                .SelectMany(p => p.Groups.Select(g => (p, g)))
                .GroupBy(x => x.g.Id)
                .ToDictionary(x => x.Key, x => ((Panel, PanelGroup))x.First());
            double scale = PlanRouteBuilder.GetDrawingUnitScale(db);
            var bundles = new List<BundleChecks.Bundle>();
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            using (TransactionScopes.CreateCommitScope(tr))
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    string dxfName = id.ObjectClass.DxfName;
                    if (dxfName != Res.GetString1042() && dxfName != Res.LineDxfName())
                    {
                        continue;
                    }
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Curve curve))
                    {
                        continue;
                    }
                    List<int> ids = RouteCommands.ReadBoxIds(curve).Where(byId.ContainsKey).Distinct().ToList();
                    if (ids.Count < 2)
                    {
                        continue;
                    }
                    int cables = ids.Sum(g => Math.Max(1, byId[g].Item2.CableParallel));
                    bundles.Add(new BundleChecks.Bundle(ids, cables, TrayRouting.MeasureLength(curve) * scale,
                        TrayRouting.ReadNormalizedLayingKey(curve) == Res.AutoLayingKey()));
                }
                tr.Commit();
            }
            return BundleChecks.Rows(bundles,
                g => $"{byId[g].Item1.Name}{Res.GetString1027()}{byId[g].Item2.GroupNumber}",
                settings.BundleTrayCables);
        }

        /// <summary>
        /// Re-evaluates one group's drawn network and prints whether the panel is reached, the plan
        /// and total cable lengths, the maximum length, the unreached count, the dangling ends and
        /// the formula.
        /// </summary>
        internal static void ReportGroupRoute(Editor ed, Database db, Panel panel, PanelGroup group, PlanSnapshot snapshot)
        {
            GroupRouteResult result = PlanRouteBuilder.BuildPanelRoutes(db, panel, snapshot.Routes, snapshot.Receivers, null)
                .FirstOrDefault(x => x.Item1.Id == group.Id).Item2;
            if (result == null)
            {
                ed.WriteMessage(Res.NoRouteResult());
                return;
            }
            string format = Res.GetString800();
            ed.WriteMessage(
                $"{Res.RouteReportPrefix()}{(result.PanelReached ? Res.PanelReachedText() : Res.PanelNotReachedText())}" +
                $"{Res.LengthLabel()}{result.PlanLengthM.ToString(format)}" +
                $"{Res.TotalCableLabel()}{result.TotalCableM.ToString(format)}" +
                $"{Res.ReportLineBreak()}{Res.MaxLengthLabel()}{result.LmaxM.ToString(format)}" +
                $"{Res.UnreachedCountLabel()}{result.Unreached.Count}" +
                $"{Res.DanglingEndsLabel()}{result.DanglingEnds}" +
                $"{Res.CachedString518()}{result.Formula}");
        }

        /// <summary>
        /// Reached is Total minus the unreached count, and Total is the number of receiver symbols
        /// found. Pinned is how many old lines were kept. Note is what the panel report shows for a
        /// skipped group.
        /// </summary>
        private sealed record GroupRouteOutcome(
            string Text,
            bool Skipped,
            string Note,
            double LengthM,
            int Total,
            int Reached,
            List<string> Unreached,
            List<string> Outside,
            bool Check,
            List<string> UnknownOpenings,
            int Pinned);

        /// <summary>
        /// Mirrors the cable xdata slots: group, signature, pinned flag and check flag.
        /// </summary>
        internal sealed record CableData(int Group, string Print, bool Pinned, bool Check);
    }
}
