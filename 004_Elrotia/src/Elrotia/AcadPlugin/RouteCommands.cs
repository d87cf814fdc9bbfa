/*
 * AutoCAD commands that place junction boxes on a plan, either by click or automatically at points
 * the routes report as missing, and delete boxes that no panel route reaches. They also tag route
 * curves with panel group ids and report or preview cable lengths computed from those routes. A
 * curve's group membership is kept in XData under RegApp as 32-bit integers. ReadBoxIds and
 * WriteBoxIds are the only code here that reads or writes it, so Assign, GroupFromRoute and
 * Unassign read the set, merge into it or remove from it, and write it back. Most commands read
 * the pending plan-editor group selection and a PlanSnapshot, then call
 * PlanRouteBuilder.BuildPanelRoutes for per-group results. The commands that change or recompute
 * routes finish by calling PlanInsertCommands.RefreshRoutes, and the ones that show markers before
 * a confirmation clear the overlay in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcadPropertyBridge;
using App.Transactions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.WPF;
using Elrotia.WPF.ViewModels;
using Elrotia.WPF.Views;

namespace Elrotia.AcadPlugin;

public class RouteCommands
{
    /// <summary>
    /// XData application name under which route curves carry their list of group ids; both
    /// ReadBoxIds and WriteBoxIds key on it.
    /// </summary>
    internal const string RegApp = "OBVOVIO_ROUTE";
    internal const string RegAppBox = "OBVOVIO_BOX";

    /// <summary>Расставить ящики кликами на плане (Esc — стоп). Точка прилипает к ближайшей линии маршрута; без прилипания ящик ставится в точку клика.</summary>
    [CommandMethod("EL_BOX_PLACE")]
    public void PlaceBox()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        // Units are confirmed and the scale seeded before ModelUnitsPerPaperMm is read, so every
        // box placed in the loop below uses one scale value.
        UnitAgreement.ConfirmUnits(doc);
        DrawingScale.Seed(db);
        double scale = DrawingScale.ModelUnitsPerPaperMm(db);
        // Reciprocal of the drawing unit scale, passed to the snap search on every click; for
        // example, a unit scale of 1000 gives 0.001.
        double toPaper = 1 / PlanRouteBuilder.GetDrawingUnitScale(db);
        int placed = 0;
        // The palette suppression scope spans the whole pick loop and ends only when the loop
        // exits.
        using (PaletteCommands.SuppressPalettes())
            while (true)
            {
                // AllowNone lets Enter end the loop as well as Esc: any status other than OK
                // breaks out, and the count placed so far is still reported.
                PromptPointResult pr = ed.GetPoint(new PromptPointOptions(RouteCommandTexts.PickBoxPt) { AllowNone = true });
                if (pr.Status != PromptStatus.OK) break;
                Point3d? snap = PlanRouteBuilder.FindClosestRoutedPoint(db, pr.Value, toPaper);
                // When no route line is close enough, a warning is printed and the box is still
                // placed, at the raw click point.
                if (snap == null) ed.WriteMessage(RouteCommandTexts.CommitWarnNoSnap);
                DrawingScale.PlaceBox(db, snap ?? pr.Value, scale);
                placed++;
            }
        ed.WriteMessage(RouteCommandTexts.PlacedN(placed));
        // Routes are refreshed once after the loop, not per box, and this happens even when zero
        // boxes were placed.
        PlanInsertCommands.RefreshRoutes(doc);
    }

    /// <summary>Автоящики: строит маршруты групп щита, находит точки, где не хватает ящиков, показывает их и после подтверждения ставит ящики.</summary>
    [CommandMethod("EL_BOX_AUTO")]
    public void AutoBoxes()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        // May be null; a null or empty selection means every group of the resolved panel is
        // processed.
        PanelGroupSnapshot? session = PanelGroupSnapshot.TakePending();
        PlanSnapshot? ctx = PlanSnapshot.Capture(ed);
        if (ctx == null) return;
        PanelGroup? first = session?.Groups.FirstOrDefault();
        // Panel resolution order: the snapshot panel that owns the first selected group, then
        // FindRoutePanel, then the snapshot's selected panel. The first non-null result wins.
        Panel? panel = (first == null ? null : ctx.Panels.FirstOrDefault(p => p.Groups.Contains(first))) ?? PlanInsertCommands.FindRoutePanel() ?? ctx.SelectedPanel;
        if (panel == null) { ed.WriteMessage(RouteCommandTexts.OpenPanelFirst); return; }
        Database db = doc.Database;
        UnitAgreement.ConfirmUnits(doc);
        DrawingScale.Seed(db);
        double scale = DrawingScale.ModelUnitsPerPaperMm(db);
        // Null when no groups were selected, which disables the filter in the loop; otherwise it
        // holds the selected group ids.
        HashSet<int>? requested = session?.Groups is not { Count: > 0 } ? null : session!.Groups.Select(g => g.Id).ToHashSet();
        var jumps = new List<P2>();
        foreach ((PanelGroup pg, GroupRouteResult res) in PlanRouteBuilder.BuildPanelRoutes(db, panel, ctx.Routes))
        {
            if (requested != null && !requested.Contains(pg.Id)) continue;   // не запрошено — соседние группы этого щита не трогаем
            // Missing-box points from all groups are merged. A point is skipped if an already
            // collected point lies closer than Routes.SnapM, so with SnapM 0.5 two points 0.3
            // apart give one box. The first point seen is the one kept.
            foreach (P2 j in res.MissingBoxes)
                if (!jumps.Any(m => m.DistanceTo(j) < ctx.Routes.SnapM))
                    jumps.Add(j);
        }
        // Without a group selection the message names the panel; with one, it lists the selected
        // group labels.
        string names = requested == null ? RouteCommandTexts.CommitWarnPanelOnly(panel.Name) : string.Join(", ", session!.Groups.Select(g => RouteCommandTexts.GroupLabel(g.GroupNumber)));
        if (jumps.Count == 0) { ed.WriteMessage(RouteCommandTexts.boxAutoNone(names)); return; }
        // Marker radius is 0.004 times model units per paper millimetre, divided by the drawing
        // unit scale; for example, 100 and 1 give 0.4.
        double rMap = 0.004 * DrawingScale.ModelUnitsPerPaperMm(db) / PlanRouteBuilder.GetDrawingUnitScale(db);
        // Points are plan coordinates (P2), so they are converted with ToDrawingPoint both here
        // for the overlay and again at placement.
        TransientOverlay.ShowPoints(doc, jumps.Select(p => PlanRouteBuilder.ToDrawingPoint(db, p)), 2, rMap);
        int? ask;
        // ClearOverlay runs in finally, so the markers are removed whether the dialog returns or
        // throws.
        try { ask = Ask.Choice(RouteCommandTexts.boxAutoTitle, RouteCommandTexts.AutoBoxConfirm(names, jumps.Count), new[] { RouteCommandTexts.BtnPlace(jumps.Count), RouteCommandTexts.BtnCancel }); }
        finally { TransientOverlay.ClearOverlay(); }
        // Only button index 0 (Place) proceeds; the cancel button or a null result leaves the
        // drawing unchanged.
        if (ask != 0) { ed.WriteMessage(RouteCommandTexts.boxAutoCancel); return; }
        // Each box uses the scale read at the start of the command, converted to drawing
        // coordinates here.
        foreach (P2 j in jumps) DrawingScale.PlaceBox(db, PlanRouteBuilder.ToDrawingPoint(db, j), scale);
        ed.WriteMessage(RouteCommandTexts.boxAutoDone(names, jumps.Count));
        PlanInsertCommands.RefreshRoutes(doc);
    }

    /// <summary>Лишние ящики: ящики, не входящие в ветви маршрутов щитов, показываются и после подтверждения удаляются.</summary>
    [CommandMethod("EL_BOX_EXTRA")]
    public void ExtraBoxes()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        PlanSnapshot? ctx = PlanSnapshot.Capture(ed);
        if (ctx == null) return;
        Database db = doc.Database;
        // Returns (id, point) pairs. BranchBoxes values are compared against positions in this
        // list, not against object ids, because the filter below tests the index i.
        var boxes = PlanRouteBuilder.FindUnroutedBoxes(db);
        if (boxes.Count == 0) { ed.WriteMessage(RouteCommandTexts.NoBoxes); return; }
        var used = new HashSet<int>();   // ящики, к которым ведут ветви маршрутов щитов
        // Branch boxes are collected across every panel in the snapshot, so a box reached by any
        // panel's route is kept.
        foreach (Panel p in ctx.Panels)
            foreach (var (_, r) in PlanRouteBuilder.BuildPanelRoutes(db, p, ctx.Routes))
                foreach (int bid in r.BranchBoxes) used.Add(bid);
        // Boxes whose index is absent from used are offered for deletion; for example, 5 boxes
        // with used {0,2,3} leave indices 1 and 4.
        var free = boxes.Where((b, i) => !used.Contains(i)).ToList();
        if (free.Count == 0) { ed.WriteMessage(RouteCommandTexts.NoFreeBoxes); return; }
        double rMap = 0.004 * DrawingScale.ModelUnitsPerPaperMm(db) / PlanRouteBuilder.GetDrawingUnitScale(db);
        TransientOverlay.ShowPoints(doc, free.Select(b => b.Item2), 1, rMap);
        int? ask;
        try { ask = Ask.Choice(RouteCommandTexts.extraBoxTitle, RouteCommandTexts.extraBoxConfirm(free.Count), new[] { RouteCommandTexts.BtnDelete(free.Count), RouteCommandTexts.BtnCancel }); }
        finally { TransientOverlay.ClearOverlay(); }
        // Only button index 0 (Delete) erases; cancel or a null result stops with a message.
        if (ask != 0) { ed.WriteMessage(RouteCommandTexts.extraBoxCancel); return; }
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (var (id, _) in free)
                if (!id.IsErased) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
            tr.Commit();
        }
        ed.WriteMessage(RouteCommandTexts.extraBoxDone(free.Count));
        // Runs only after the erase transaction has committed, so the refresh sees the removed
        // boxes.
        PlanInsertCommands.RefreshRoutes(doc);
    }

    /// <summary>Назначить выбранным линиям группу(ы) щита: номера групп в XData линии и оформление по группам. Если на маршруте группы оказались приёмники других групп — предлагается перенести их в эту группу.</summary>
    [CommandMethod("EL_ROUTE_ASSIGN", CommandFlags.Session)]
    public void Assign()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        PanelGroupSnapshot? session = PanelGroupSnapshot.TakePending();
        PlanSnapshot? ctx = PlanSnapshot.Capture(ed);
        if (ctx == null) return;
        List<PanelGroup> groups;
        // Groups chosen in the plan editor take priority. Otherwise the user picks one group in a
        // dialog that defaults to the route panel or the selected panel, and cancelling ends the
        // command.
        if (session?.Groups is { Count: > 0 }) groups = session.Groups.ToList();   // выбрано в редакторе плана
        else
        {
            PanelGroup? g = Ask.Group(RouteCommandTexts.RouteAssignTitle, RouteCommandTexts.PickGroupToAssign, ctx.Panels,
                PlanInsertCommands.FindRoutePanel() ?? ctx.SelectedPanel);
            if (g == null) return;
            groups = new List<PanelGroup> { g };
        }
        string names = string.Join(", ", groups.Select(g => RouteCommandTexts.GroupLabel(g.GroupNumber)));
        // Only the four entity types named by RouteCommandTexts are accepted, combined in a DXF OR
        // block.
        SelectionFilter filter = new(new[] { new TypedValue((int)DxfCode.Operator, "<or"), new TypedValue((int)DxfCode.Start, RouteCommandTexts.Line), new TypedValue((int)DxfCode.Start, RouteCommandTexts.Lwpline), new TypedValue((int)DxfCode.Start, RouteCommandTexts.Polyline), new TypedValue((int)DxfCode.Start, RouteCommandTexts.Arc), new TypedValue((int)DxfCode.Operator, "or>") });
        PromptSelectionResult pr;
        // A pickfirst selection is taken as is and then cleared. It does not pass through the
        // filter, so the loop below still checks for Curve.
        if (ed.SelectImplied() is { Status: PromptStatus.OK } implied) { pr = implied; ed.SetImpliedSelection(Array.Empty<ObjectId>()); }   // предварительная выборка используется и сбрасывается
        else using (PaletteCommands.SuppressPalettes()) pr = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = RouteCommandTexts.SelectLinesToAssign(names) }, filter);
        if (pr.Status != PromptStatus.OK) return;
        Database db = doc.Database;
        int count = 0;
        // Built from every panel in the snapshot, because a line may already carry ids of groups
        // other than the ones being assigned.
        var groupNumbers = EntityStyler.BuildGroupNumberMap(ctx.Panels);
        // A Session command runs in the application context, so the document must be locked before
        // this transaction writes.
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            DrawingScale.EnsurePrintableLayer(tr, db, Colors.LineLayer);
            DrawingStandard.EnsureLayer(tr, db, Colors.PanelLayer);
            foreach (ObjectId id in pr.Value.GetObjectIds())
            {
                if (tr.GetObject(id, OpenMode.ForWrite) is Curve c)
                {
                    // Existing ids are merged with the new ones in a SortedSet, so assigning twice
                    // changes nothing and ids are written in ascending order. For example,
                    // existing {7,3} plus group 5 writes 3, 5, 7.
                    var ids = new SortedSet<int>(ReadBoxIds(c));
                    foreach (PanelGroup g in groups) ids.Add(g.Id);
                    WriteBoxIds(c, ids);
                    // Styling receives the merged set, so the look reflects all groups on the
                    // line, not only the ones just added.
                    EntityStyler.ApplyEntityStyle(tr, db, c, ids, groupNumbers);
                    count++;
                }
            }
            tr.Commit();
        }
        ed.WriteMessage(RouteCommandTexts.RouteAssigned(count, names));
        // The foreign-receiver hint runs only for a single group, with a view model present and
        // outside the core console. Its errors are logged and do not undo the assignment already
        // committed.
        if (groups.Count == 1 && ctx.Vm != null && !ElrotiaPlugin.CoreConsole)
        {
            try
            {
                PanelGroup g = groups[0];
                Panel? panel = ctx.Panels.FirstOrDefault(p => p.Groups.Contains(g));
                var all = ctx.Receivers.ToList();
                // Routes are rebuilt with the full receiver list so Foreign can report receivers
                // found on this group's route. If the group is absent, FirstOrDefault yields a
                // default tuple whose Item2 is null.
                GroupRouteResult? got = panel == null ? null : PlanRouteBuilder.BuildPanelRoutes(db, panel, ctx.Routes, all).FirstOrDefault(x => x.Item1 == g).Item2;
                // Keeps only Foreign entries whose third item is null. Their first items are
                // matched to receiver ids, with duplicates removed and unmatched ids dropped.
                var taken = (got?.Foreign ?? Array.Empty<(int, int, int?)>()).Where(f => f.Item3 == null).Select(f => f.Item1).Distinct().Select(id => all.FirstOrDefault(r => r.Id == id)).Where(r => r != null).Cast<ElectricalReceiver>().ToList();
                if (taken.Count > 0)
                {
                    // Button index 0 moves every listed receiver into this group through
                    // ApplyRedistribution; the other button leaves the receivers where they are.
                    if (Ask.Choice(RouteCommandTexts.RouteAssignTitle, RouteCommandTexts.ForeignRoutesPrompt(string.Join(", ", taken.Select(r => RouteCommandTexts.ReceiverPrefix + PlanLinker.PositionOf(r))), panel!.Name, g.GroupNumber), new[] { RouteCommandTexts.MakeSureBtn(g.GroupNumber), RouteCommandTexts.BtnAskLater }) == 0)
                        ctx.Vm.ApplyRedistribution(taken.Select(r => new EpMove(r, g, RouteCommandTexts.MoveToGroupReason(g.GroupNumber), null, null, null)).ToList(), false, true);
                }
            }
            catch (System.Exception ex) { Dbg.Error("EL_ROUTE_ASSIGN: подсказка по чужим маршрутам", ex); }
        }
        // Refresh and plan status run whether or not the hint was shown or failed.
        PlanInsertCommands.RefreshRoutes(doc);
        DocumentWatcher.RefreshPlanStatus(doc);
    }

    /// <summary>Группа по маршруту: по выбранным линиям находятся щит и приёмники у линий; после подтверждения перераспределения линиям назначается группа и пересчитываются длины.</summary>
    [CommandMethod("EL_GROUP_FROM_ROUTE", CommandFlags.Session)]
    public void GroupFromRoute()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        MainViewModel? vm = PaletteCommands.CurrentVm;
        // The command works from the palette's view model, not a PlanSnapshot, so an open project
        // is required.
        if (vm == null || !vm.HasActiveProject) { ed.WriteMessage(RouteCommandTexts.FirstOpenSchema); return; }
        SelectionFilter filter = new(new[] { new TypedValue((int)DxfCode.Operator, "<or"), new TypedValue((int)DxfCode.Start, RouteCommandTexts.Line), new TypedValue((int)DxfCode.Start, RouteCommandTexts.Lwpline), new TypedValue((int)DxfCode.Start, RouteCommandTexts.Polyline), new TypedValue((int)DxfCode.Start, RouteCommandTexts.Arc), new TypedValue((int)DxfCode.Operator, "or>") });
        PromptSelectionResult pr;
        if (ed.SelectImplied() is { Status: PromptStatus.OK } implied) { pr = implied; ed.SetImpliedSelection(Array.Empty<ObjectId>()); }   // предварительная выборка используется и сбрасывается
        else using (PaletteCommands.SuppressPalettes()) pr = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = RouteCommandTexts.SelectOsnLines }, filter);
        if (pr.Status != PromptStatus.OK) return;
        Database db = doc.Database;
        var linesSel = new List<ObjectId>();
        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            using IDisposable _ = TransactionScopes.CreateCommitScope(tr);
            // Only ids that open as Curve are kept; the pickfirst path above is not filtered.
            foreach (ObjectId id in pr.Value.GetObjectIds()) if (tr.GetObject(id, OpenMode.ForRead) is Curve) linesSel.Add(id);
            tr.Commit();
        }
        if (linesSel.Count == 0) { ed.WriteMessage(RouteCommandTexts.NoOsnLinesInSel); return; }
        // Returns a panel id, which may be null, and a list of entries. Below, these entries are
        // grouped by their first item, matched against receiver ids, and their second items form
        // each keep list.
        var (jid, osns) = PlanRouteBuilder.FindNearestPanelAndEps(db, linesSel, vm.RouteSettings);
        List<Panel> panels = vm.Panels.Select(p => p.Model).ToList();
        Panel? panel = jid == null ? null : panels.FirstOrDefault(p => p.Id == jid);
        // If no panel was found automatically, the user picks a block. Its integer XData is taken
        // as the panel id, and any other pick ends with a message.
        if (panel == null)
        {
            using (PaletteCommands.SuppressPalettes())
            {
                var e = ed.GetEntity(new PromptEntityOptions(RouteCommandTexts.PickOsnPanel));
                if (e.Status != PromptStatus.OK) return;
                using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
                using (TransactionScopes.CreateCommitScope(tr))
                {
                    if (tr.GetObject(e.ObjectId, OpenMode.ForRead) is BlockReference blk && PlanReader.ReadIntXData(blk) is int p2) panel = panels.FirstOrDefault(p => p.Id == p2);
                    tr.Commit();
                }
            }
            if (panel == null) { ed.WriteMessage(RouteCommandTexts.OsnPanelNotFound); return; }
        }
        // Keeps the first receiver for any duplicate id, so ToDictionary cannot throw on repeated
        // ids.
        Dictionary<int, ElectricalReceiver> byId = vm.Receivers.Select(r => r.Model).GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        // Builds one EpMove per matched receiver with distinct, ascending keep values. If Quantity
        // is above 1 and keep is shorter, the move is partial with count keep.Count: Quantity 4
        // with entries 0 and 2 gives 2, while Quantity 2 with 0 and 1 gives null.
        List<EpMove> removals = osns.Where(x => byId.ContainsKey(x.Item1)).GroupBy(x => x.Item1).Select(x =>
        {
            ElectricalReceiver e = byId[x.Key];
            List<int> keep = x.Select(v => v.Item2).Distinct().OrderBy(k => k).ToList();
            return new EpMove(e, null, RouteCommandTexts.osnRemoveReason, panel, e.Quantity > 1 && keep.Count < e.Quantity ? (int?)keep.Count : null, keep);
        }).ToList();
        // No receiver matched, so an informational dialog that includes the snap distance hint is
        // shown and the command stops.
        if (removals.Count == 0) { Ask.Choice(RouteCommandTexts.NoOsnTitle, RouteCommandTexts.NoOsnInTable + RouteCommandTexts.EpSnapHint(vm.RouteSettings.EpSnapM), new[] { RouteCommandTexts.Ok }); return; }
        // Here a dialog result of 0 means cancel, unlike Ask.Choice, where index 0 is the
        // confirming button.
        if (PlanInsertPalette.ShowRedistributionDialog(new RedistributionViewModel(vm, removals, RouteCommandTexts.OsnRemoveTitle + panel.Name)) == 0) { ed.WriteMessage(RouteCommandTexts.OsnRemoveCancel); return; }
        // Moved receivers are the non-partial moves plus receivers looked up by the id in the
        // second item of each LastSplits entry. LastSplits is read after the dialog has closed.
        IEnumerable<ElectricalReceiver> moved = removals.Where(e => !e.IsPartial).Select(e => e.Receiver).Concat(vm.LastSplits.Select(s => vm.Receivers.Select(r => r.Model).FirstOrDefault(r => r.Id == s.Item2)).Where(r => r != null).Cast<ElectricalReceiver>());
        // The target group is the first group among moved receivers that belongs to the chosen
        // panel. If none exists, routes are refreshed and no line is modified.
        PanelGroup? group = moved.Select(r => r.PanelGroup).FirstOrDefault(g => g != null && panel.Groups.Contains(g));
        if (group == null) { ed.WriteMessage(RouteCommandTexts.OsnGroupNotFound(panel.Name)); PlanInsertCommands.RefreshRoutes(doc); return; }
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            DrawingScale.EnsurePrintableLayer(tr, db, Colors.LineLayer);
            foreach (ObjectId id in linesSel)
            {
                Curve c = (Curve)tr.GetObject(id, OpenMode.ForWrite);
                // The group id is added to the existing ids; unlike Assign, entity styling is not
                // reapplied here.
                var ids = new SortedSet<int>(ReadBoxIds(c)) { group.Id };
                WriteBoxIds(c, ids);
            }
            tr.Commit();
        }
        // Routes are rebuilt after the commit so the new XData on the lines is part of the result.
        GroupRouteResult? r2 = PlanRouteBuilder.BuildPanelRoutes(db, panel, vm.RouteSettings, vm.Receivers.Select(r => r.Model).ToList()).FirstOrDefault(x => x.Item1 == group).Item2;
        if (r2 != null && r2.HasLength)
        {
            // Lengths and packed laying methods reach the view model only when the rebuilt route
            // has a length.
            vm.ApplyRouteLengths(new[] { (group, r2.Tree, r2.LmaxM, r2.Formula) }, new Dictionary<PanelGroup, string> { [group] = LayingMethods.Pack(r2.Laying) });
            ed.WriteMessage(RouteCommandTexts.GroupFromOsnDone(panel.Name, group.GroupNumber, group.Receivers.Count, r2.LmaxM, r2.Formula));
        }
        else ed.WriteMessage(RouteCommandTexts.GroupFromOsnNoRoute(group.GroupNumber, r2?.Formula));
        PlanInsertCommands.RefreshRoutes(doc);
        DocumentWatcher.RefreshPlanStatus(doc);
    }

    /// <summary>Номера групп линии в XData (DXF 1071 под приложением <see cref="RegApp"/>).</summary>
    internal static IEnumerable<int> ReadBoxIds(DBObject o)
    {
        using ResultBuffer? rb = o.GetXDataForApplication(RegApp);
        // A curve without XData for RegApp yields nothing. Only 1071 values are returned, so the
        // leading application-name entry is skipped.
        if (rb == null) yield break;
        foreach (TypedValue tv in rb.AsArray())
            if (tv.TypeCode == (int)DxfCode.ExtendedDataInteger32) yield return Convert.ToInt32(tv.Value);
    }

    internal static void WriteBoxIds(DBObject o, IEnumerable<int> ids)
    {
        // Writes the application name followed by one 1071 value per id in enumeration order; an
        // empty set leaves just the application name.
        var buf = new List<TypedValue> { new((int)DxfCode.ExtendedDataRegAppName, RegApp) };
        buf.AddRange(ids.Select(v => new TypedValue((int)DxfCode.ExtendedDataInteger32, v)));
        o.XData = new ResultBuffer(buf.ToArray());
    }

    /// <summary>Снять назначение групп с выбранных линий: снимаются группы, выбранные в редакторе плана (или все); линия без групп получает цвет по слою.</summary>
    [CommandMethod("EL_ROUTE_UNASSIGN", CommandFlags.Session)]
    public void Unassign()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        PanelGroupSnapshot? session = PanelGroupSnapshot.TakePending();
        PromptSelectionResult pr;
        // Pickfirst is used without a filter. Non-curves and curves with no group ids are skipped
        // and not counted.
        if (ed.SelectImplied() is { Status: PromptStatus.OK } implied) pr = implied;   // предварительная выборка — без запроса
        else pr = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = RouteCommandTexts.SelectLinesToUnassign });
        if (pr.Status != PromptStatus.OK) return;
        int count = 0;
        using (doc.LockDocument())
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in pr.Value.GetObjectIds())
            {
                if (tr.GetObject(id, OpenMode.ForWrite) is not Curve c) continue;
                var ids = new SortedSet<int>(ReadBoxIds(c));
                if (ids.Count == 0) continue;
                // With groups selected, only those ids are removed; for example, ids {3,5} with
                // group 5 selected leaves {3}.
                if (session?.Groups is { Count: > 0 }) foreach (PanelGroup g in session.Groups) ids.Remove(g.Id);   // выбор снимает только выбранные группы
                else ids.Clear();
                WriteBoxIds(c, ids);
                // Color index 256 means ByLayer, and it is set only when no group remains on the
                // line.
                if (ids.Count == 0) c.ColorIndex = 256;   // по слою
                count++;
            }
            tr.Commit();
        }
        // The implied selection is cleared after the transaction, on both the pickfirst and
        // prompted paths.
        ed.SetImpliedSelection(Array.Empty<ObjectId>());
        ed.WriteMessage(RouteCommandTexts.RouteCleared(count));
        PlanInsertCommands.RefreshRoutes(doc);
    }

    /// <summary>Расчёт длин кабелей по маршрутам групп выбранного щита с отчётом в командной строке.</summary>
    [CommandMethod("EL_ROUTE_CALC")]
    public void Calc()
    {
        UnitAgreement.CheckActiveDocument();
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        PlanSnapshot? ctx = PlanSnapshot.Capture(ed);
        // A null snapshot also leads to the OpenPanelFirst message through the null-conditional.
        Panel? panel = ctx?.SelectedPanel;
        if (panel == null) { ed.WriteMessage(RouteCommandTexts.OpenPanelFirst); return; }
        // This overload also fills branchFor, keyed by long with a branch name as value. That map
        // is then passed to ApplyBoxNameChanges, whose returned count adds a note to the header
        // when positive.
        var computed = PlanRouteBuilder.BuildPanelRoutes(doc.Database, panel, ctx!.Routes, out Dictionary<long, string> branchFor, ctx.Receivers);
        int casualties = PlanRouteBuilder.ApplyBoxNameChanges(doc.Database, branchFor);
        ed.WriteMessage(RouteCommandTexts.RouteCalcHeader(panel.Name, computed.Count, branchFor.Count) + (casualties > 0 ? RouteCommandTexts.UproiOsnov(casualties) : "") + RouteCommandTexts.RouteCalcHeaderEnd);
        // Branch lines are printed sorted by name.
        foreach (KeyValuePair<long, string> kv in branchFor.OrderBy(k => k.Value))
            ed.WriteMessage(RouteCommandTexts.RouteCalcBranchX + kv.Value);
        foreach ((PanelGroup g, GroupRouteResult r) in computed)
        {
            // Groups without a length print the formula text in place of the three length figures.
            string len = r.HasLength ? RouteCommandTexts.RouteCalcLen(r.LmaxM, r.PlanLengthM, r.TotalCableM) : RouteCommandTexts.RouteCalcNoLen + r.Formula;
            ed.WriteMessage(RouteCommandTexts.RouteCalcGroup(g.GroupNumber, g.CableLengthM?.ToString(RouteCommandTexts.Dim2) ?? RouteCommandTexts.NoValue, len));
            if (r.Unreached.Count > 0) ed.WriteMessage(RouteCommandTexts.RouteCalcUnreached(r.Unreached.Count));
            if (r.DanglingEnds > 0) ed.WriteMessage(RouteCommandTexts.RouteCalcDangling(r.DanglingEnds));
            // Foreign entries are shown by their first item and marked whole when the third item
            // is null; duplicates are removed after formatting.
            if (r.Foreign.Count > 0) ed.WriteMessage(RouteCommandTexts.RouteCalcForeign + string.Join(", ", r.Foreign.Select(f => RouteCommandTexts.ForeignPrefix + f.Item1 + (f.Item3 == null ? RouteCommandTexts.ForeignWhole : "")).Distinct()));
            if (r.HasLength)
            {
                ed.WriteMessage(RouteCommandTexts.RouteCalcFormula + r.Formula);
                if (r.Laying.Count > 0) ed.WriteMessage(RouteCommandTexts.RouteCalcLaying + LayingMethods.Text(r.Laying));
            }
        }
        ed.WriteMessage(RouteCommandTexts.CommitSuffix);
        PlanInsertCommands.RefreshRoutes(doc);
    }

    /// <summary>Подписи групп щитов на плане.</summary>
    [CommandMethod("EL_ROUTE_LABELS")]
    public void Labels()
    {
        PanelGroupLabeler.LabelPanelGroups(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
    }

    /// <summary>Переключить слой маршрутов и сообщить его состояние.</summary>
    [CommandMethod("EL_BOX_LABELS")]
    public void BoxLabels()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // The returned state selects which status text is printed. A failed Regen is ignored so
        // the message still appears.
        bool b = PlanRouteBuilder.ToggleRoutingLayer(doc.Database);
        try { doc.Editor.Regen(); } catch { }
        doc.Editor.WriteMessage(RouteCommandTexts.BoxLabelsStatus(b ? RouteCommandTexts.Normal : RouteCommandTexts.emergency, RouteCommandTexts.BoxLabelsHint));
    }

    /// <summary>Выноски с длинами маршрутов.</summary>
    [CommandMethod("EL_ROUTE_TAG")]
    public void Tag()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // Under the core console, sample labels are drawn into the database in place of the
        // interactive pick.
        if (ElrotiaPlugin.CoreConsole) { LeaderLabels.DrawSampleLabels(doc.Database); return; }
        LeaderLabels.PickTag(doc);
    }

    /// <summary>Подсветить самый дальний путь маршрута группы, выбранной в редакторе плана.</summary>
    [CommandMethod("EL_ROUTE_RAY")]
    public void Ray()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        PanelGroupSnapshot? session = PanelGroupSnapshot.TakePending();
        PlanSnapshot? ctx = PlanSnapshot.Capture(ed);
        if (ctx == null) return;
        // Only the first selected group is used; without a pending selection the command only
        // prints a hint.
        PanelGroup? g = session?.Groups.FirstOrDefault();
        if (g == null) { ed.WriteMessage(RouteCommandTexts.RayNeedGroup); return; }
        // Panel order is the snapshot panel owning the group, then FindRoutePanel, then the
        // group's own Panel.
        Panel? panel = ctx.Panels.FirstOrDefault(p => p.Groups.Contains(g)) ?? PlanInsertCommands.FindRoutePanel() ?? g.Panel;
        if (panel == null) return;
        GroupRouteResult? res = PlanRouteBuilder.BuildPanelRoutes(doc.Database, panel, ctx.Routes).FirstOrDefault(x => x.Item1 == g).Item2;
        if (res == null || !res.HasLength) { ed.WriteMessage(RouteCommandTexts.RayNoRoute(g.GroupNumber, res?.Formula)); return; }
        // The farthest path is converted to drawing points and shown only as a transient preview,
        // with nothing written to the drawing.
        TransientHighlighter.ShowPreview(doc, res.FarthestPath.Select(p => PlanRouteBuilder.ToDrawingPoint(doc.Database, p)).ToList());
        ed.WriteMessage(RouteCommandTexts.RayOn(g.GroupNumber, res.LmaxM, res.Formula));
    }
}
