/*
 * Adds AutoCAD commands that place consumer (EP) and panel symbols on the plan, select them, show
 * or hide their labels, link picked symbols back to consumers, and check the plan against the
 * consumer table. Most commands take the active document, capture a PlanSnapshot, and stop quietly
 * if that returns null. They read existing marks with PlanReader to learn which numbered
 * instances, 1 to max(1, Quantity), are already on the drawing. Drawing goes through DrawingScale.
 * After placing, Report runs DocumentWatcher.CheckPlan and prints a summary, so the plan status is
 * refreshed right after each placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcadPropertyBridge;
using App.Transactions;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.WPF;
using Elrotia.WPF.ViewModels;
using Elrotia.WPF.Views;
using Resources;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Размещение знаков потребителей (EP) и щитов на плане, управление метками и проверка плана.
/// </summary>
public class EpPlanCommands
{
    internal const string RegAppEp = "OBVOVIO_EP";
    internal const string RegAppPanel = "OBVOVIO_PANEL";
    private const string Layer = "EL_ПЛАН";

    /// <summary>
    /// Размещает знаки выбранных потребителей: по точке вставки на каждый ещё не размещённый экземпляр.
    /// </summary>
    [CommandMethod("EL_EP_PLACE")]
    public void Place()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        // A null snapshot ends the command with no message; the snapshot supplies the selected and
        // full receiver lists, panels, routes and the view model used below.
        var sel = PlanSnapshot.Capture(ed);
        if (sel is null) return;
        if (sel.Selected.Count == 0)
        {
            ed.WriteMessage(StringTable.PlaceNoSelection());
            return;
        }
        var db = doc.Database;
        // Units are confirmed before the scale is read, because the scale sizes every symbol and
        // every row step below.
        UnitAgreement.ConfirmUnits(doc);
        double scale = DrawingScale.ModelUnitsPerPaperMm(db);
        DrawingScale.EnsureLayer(db);
        // Passed by ref to each PickPoint call, so a value it updates carries over to the next
        // pick in this command.
        double originX = 0;
        int placed = 0;
        // Wall geometry is built once and reused for every pick in the loop.
        var walls = DrawingScale.WallSnapResult.From(db, sel.Routes);
        // Marks already on the drawing; new marks are added to this list as they are placed, so
        // the instance count in the loop sees them without reading the drawing again.
        var items = PlanReader.Read(db).Marks;

        // Four tuples of caption, details, key and flag go to LayoutContext.Open; only the last
        // one has the flag set to true.
        var speedOptions = new (string, string, string, bool)[]
        {
            (StringTable.PlaceOption1Caption(), StringTable.PlaceOption1Details(), StringTable.PlaceOption1Key(), false),
            (StringTable.PlaceOption2Caption(), StringTable.PlaceOption2Details(), StringTable.PlaceOption2Key(), false),
            (StringTable.PlaceOption3Caption(), StringTable.StringAt23(), StringTable.PlaceOption3Key(), false),
            (StringTable.PlaceOption4Caption(), StringTable.PlaceOption4Details(), StringTable.PlaceOption4Key(), true),
        };
        // The context may be null, so the stage updates below use the null-conditional call.
        using (var pd = LayoutContext.Open(doc, StringTable.PlaceTitle(), speedOptions))
        {
            using (PaletteCommands.SuppressPalettes())
            {
                foreach (var ep in sel.Selected)
                {
                    // A quantity of zero or less is treated as one instance.
                    var qty = Math.Max(1, ep.Quantity);
                    string posLabel = PlanLinker.PositionOf(ep);
                    string panelCaption = ep.PanelGroup is { } group
                        ? $"{StringTable.GroupCaptionPrefix()}{group.GroupNumber}{StringTable.StringAt306()}"
                        : StringTable.StringAt23();
                    bool stop = false;
                    while (true)
                    {
                        // Counts distinct instance numbers up to qty for this receiver; for qty 3
                        // with marks for instances 1, 1 and 4 the count is 1, so two more picks
                        // are asked for.
                        var instances = items.Where(f => f.ReceiverId == ep.Id && f.Instance <= qty).Select(f => f.Instance).Distinct().Count();
                        if (instances >= qty)
                        {
                            ed.WriteMessage($"{StringTable.AlreadyPlacedPrefix()}{posLabel}{StringTable.CachedString643()}{ep.Name}{StringTable.AlreadyPlacedCount()}{qty}{StringTable.AlreadyPlacedSuffix()}");
                            break;
                        }
                        // The new symbol's number comes from NextInstance over all marks, not from
                        // the count above.
                        int n = PlanLinker.NextInstance(ep.Id, items);
                        string prompt = $"{panelCaption}{StringTable.PromptSeparator()}{posLabel}{StringTable.CachedString643()}{ep.Name}{StringTable.CachedString712()}{instances + 1}{StringTable.CachedString552()}{qty}{StringTable.StringAt364()}";
                        // Prompts longer than 60 characters are cut to 60 before being shown as
                        // the stage text.
                        pd?.SetStage(StringTable.StagePrefix() + (prompt.Length > 60 ? prompt.Substring(0, 60) + StringTable.StageEllipsis() : prompt), StringTable.StringAt23());
                        var res = DrawingScale.PickPoint(ed, db, ep, scale, ref originX, prompt, walls);
                        // Cancel ends placement for all remaining receivers through the stop flag;
                        // any other non-OK status only moves on to the next receiver.
                        if (res.Status == PromptStatus.Cancel) { stop = true; break; }
                        if (res.Status != PromptStatus.OK) break;

                        var handle = DrawingScale.PlaceReceiverSymbol(db, ep, n, res.Point, scale, res.Rotation);
                        // Recording the new handle here is what lets the loop end once enough
                        // instances are placed.
                        items.Add(new PlanMark(handle.Handle.Value, ep.Id, n, PlanLinker.Label(ep, null), null));
                        placed++;
                    }
                    if (stop) break;
                }
            }
            // The summary is printed even after a cancel and counts only the symbols placed before
            // it.
            Report(doc, sel, StringTable.PlacedSummary(), placed);
        }
    }

    /// <summary>
    /// Вставляет ряд недостающих знаков выбранных в списке потребителей (без выбора — всей таблицы)
    /// без указания точки. Повторный запуск добавляет только недостающее.
    /// </summary>
    [CommandMethod("EL_EP_ROW")]
    public void Row()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var sel = PlanSnapshot.Capture(doc.Editor);
        if (sel is null) return;
        // With nothing selected the whole receiver table is used; a panel is passed only when
        // CoreConsole is set, and no point is passed, so the row is laid out as a grid.
        EpPlanCommands.PlaceReceivers(doc, sel, sel.Selected.Count > 0 ? sel.Selected : sel.Receivers, ElrotiaPlugin.CoreConsole ? sel.SelectedPanel : null, null);
    }

    /// <summary>
    /// Вставляет ряд недостающих знаков выбранных в списке потребителей начиная с указанной точки;
    /// ряд примагничивается к ближайшей стене.
    /// </summary>
    [CommandMethod("EL_EP_ROWAT")]
    public void RowAt()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        var sel = PlanSnapshot.Capture(ed);
        if (sel is null) return;
        if (sel.Selected.Count == 0)
        {
            ed.WriteMessage(StringTable.RowAtNoSelection());
            return;
        }
        Point3d? pick;
        using (var ui = PaletteCommands.SuppressPalettes())
        {
            // AllowNone lets Enter go on with no point, which gives a grid row; Cancel aborts the
            // command.
            var pr = ed.GetPoint(new PromptPointOptions($"{StringTable.RowAtPromptPrefix()}{sel.Selected.Count}{StringTable.RowAtPromptSuffix()}") { AllowNone = true });
            if (pr.Status == PromptStatus.Cancel) return;
            pick = pr.Status == PromptStatus.OK ? pr.Value : null;
        }
        EpPlanCommands.PlaceReceivers(doc, sel, sel.Selected, null, pick);
    }

    /// <summary>
    /// Вставляет недостающие знаки: для каждого потребителя — по одному на ещё не размещённый экземпляр;
    /// символ щита, если его ещё нет на плане, идёт в ряду первым. Без точки ряд раскладывается по
    /// 10 знаков в строке; с точкой — вдоль ближайшей стены.
    /// </summary>
    internal static void PlaceReceivers(Autodesk.AutoCAD.ApplicationServices.Document doc, PlanSnapshot sel,
        IEnumerable<ElectricalReceiver> receivers,
        Panel? panel, Point3d? point)
    {
        var ed = doc.Editor;
        var db = doc.Database;
        UnitAgreement.ConfirmUnits(doc);
        var scale = DrawingScale.ModelUnitsPerPaperMm(db);
        DrawingScale.EnsureLayer(db);
        var scan = PlanReader.Read(db);
        var todo = new List<(ElectricalReceiver ep, int instance)>();
        foreach (var ep in receivers)
        {
            var qty = Math.Max(1, ep.Quantity);
            // Instance numbers already placed for this receiver; every missing number from 1 to
            // qty is queued, so for qty 4 with {1, 3} placed, instances 2 and 4 are added and gaps
            // are filled.
            var placedInstances = new HashSet<int>(scan.Marks.Where(f => f.ReceiverId == ep.Id).Select(f => f.Instance));
            for (int k = 1; k <= qty; k++)
                if (!placedInstances.Contains(k)) todo.Add((ep, k));
        }
        // The panel symbol is added only when a panel was given and no panel symbol on the plan
        // carries its id.
        bool needPanel = panel != null && scan.Panels.All(x => x.Item2 != panel.Id);
        if (todo.Count == 0 && !needPanel)
        {
            ed.WriteMessage(StringTable.RowNothingToPlace());
            return;
        }
        // The start point falls back from the picked point to PlaceholderOrigin, and then to the
        // world origin.
        var origin = point ?? DrawingScale.PlaceholderOrigin(db) ?? Point3d.Origin;
        // Slot spacing is 28 or 22 paper millimetres, depending on LabelHeight, converted to model
        // units; at scale 100 that is 2800 or 2200.
        double step = (sel.Routes.LabelHeight ? 28 : 22) * scale;
        int prepend = 0;
        // Wall snapping is used only when a point was picked.
        var walls = point is null ? null : DrawingScale.WallSnapResult.From(db, sel.Routes);
        // Finds the wall axis at the origin; a null result, from no point or no wall found,
        // switches Slot to the grid layout.
        var along = walls?.Project(origin, new SymbolWallRule(WallSnapKind.Axis, 0), true, null);
        // Unit direction taken from the projected angle in Item2, or the X axis when there is no
        // wall.
        var dir = along is { } a0 ? new Vector3d(Math.Cos(a0.Item2), Math.Sin(a0.Item2), 0) : Vector3d.XAxis;

        (Point3d, double) Slot(int index, SymbolWallRule rule)
        {
            // Grid of 10 per row going down: index 23 gives column 3 and row 2, an offset of
            // (3*step, -2*step), with rotation 0.
            if (along is null)
                return (origin + new Vector3d(index % 10 * step, -(index / 10) * step, 0), 0);
            // Along a wall, each slot sits index*step from the origin and is projected again with
            // the symbol's own wall rule; if that fails, the unsnapped point with the wall's angle
            // is used.
            var p = origin + dir * (index * step);
            return walls!.Project(p, rule, false, null) is { } snapped
                ? (snapped.Item1, snapped.Item2)
                : (p, along.Value.Item2);
        }

        // The panel takes slot 0 and prepend moves every receiver one slot further along.
        if (needPanel)
        {
            // символ выбранного щита — в ряд первым
            var pick = Slot(0, DrawingScale.WallRuleFor(db, panel!, scale));
            DrawingScale.PlacePanelSymbol(db, panel!, pick.Item1, scale, pick.Item2);
            prepend = 1;
        }
        for (int i = 0; i < todo.Count; i++)
        {
            var pick = Slot(i + prepend, DrawingScale.WallRuleFor(db, todo[i].ep, scale));
            DrawingScale.PlaceReceiverSymbol(db, todo[i].ep, todo[i].instance, pick.Item1, scale, pick.Item2);
        }
        // The reported count covers receiver symbols only, not the panel symbol.
        var placedCount = todo.Count;
        Report(doc, sel, StringTable.StringAt304(), placedCount);
        ed.WriteMessage(point is null
            ? StringTable.RowPlacedFromEnd()
            : StringTable.RowPlacedFromPoint());
    }

    private static void Report(Autodesk.AutoCAD.ApplicationServices.Document doc, PlanSnapshot sel, string text, int count)
    {
        // Runs the plan check and prints a single line with the action text, the count and the
        // snapshot's description of the check result.
        var report = DocumentWatcher.CheckPlan(doc, sel);
        Editor ed = doc.Editor;
        ed.WriteMessage($"{StringTable.StringAt56()}{text}{StringTable.ReportCountSeparator()}{count}{StringTable.CachedString537()}{sel.Describe(report, null)}{StringTable.StringAt56()}");
    }

    /// <summary>Размещает символ выбранного щита — отдельно или вместе с рядом знаков его нагрузок.</summary>
    [CommandMethod("EL_PANEL_PLACE")]
    public void PlacePanel()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        var sel = PlanSnapshot.Capture(ed);
        if (sel is null) return;
        var panel = sel.SelectedPanel;
        if (panel is null)
        {
            ed.WriteMessage(StringTable.PanelNotSelected());
            return;
        }
        var db = doc.Database;
        // Loads are receivers whose PanelId matches the selected panel.
        var loads = sel.Receivers.Where(x => x.PanelId == panel.Id).ToList();
        var choice = Ask.Choice(StringTable.PanelPlaceTitle(),
            $"{StringTable.PanelMessagePrefix()}{panel.Name}{StringTable.PanelLoadsCount()}{loads.Count}{StringTable.PanelQuestionSuffix()}",
            new[]
            {
                StringTable.PanelOptionSymbolOnly(),
                $"{StringTable.PanelOptionWithLoads()}{loads.Count}{StringTable.StringAt364()}",
            });
        // A null choice means the dialog was dismissed; index 1 is the option that also places the
        // loads.
        if (choice is null) return;
        bool withLoads = choice == 1;
        // Panel symbols already on the plan that carry this panel's id.
        var existing = PlanReader.Read(db).Panels.Where(x => x.Item2 == panel.Id).ToList();

        if (withLoads)
        {
            Point3d? point;
            using (var ui = PaletteCommands.SuppressPalettes())
            {
                var pr = ed.GetPoint(new PromptPointOptions(StringTable.PanelRowPointPrompt()) { AllowNone = true });
                if (pr.Status == PromptStatus.Cancel) return;
                point = pr.Status == PromptStatus.OK ? pr.Value : null;
            }
            // PlaceReceivers adds the panel symbol first only if it is still missing, then fills
            // in the missing load instances.
            EpPlanCommands.PlaceReceivers(doc, sel, loads, panel, point);
            return;
        }

        bool addAnother = false;
        if (existing.Count > 0)
        {
            // Existing symbols are highlighted before the question; any answer other than index 0
            // ends the command.
            DrawingScale.SelectHandles(ed, db, existing.Select(x => x.Item1));
            if (Ask.Choice(StringTable.PanelPlaceTitle(),
                    $"{StringTable.PanelMessagePrefix()}{panel.Name}{StringTable.PanelExistingCount()}{existing.Count}{StringTable.PanelExistingSuffix()}" + StringTable.PanelReplaceQuestion(),
                    new[] { StringTable.PanelReplaceYes(), StringTable.PanelReplaceNo() }) != 0)
                return;
            addAnother = true;
        }

        UnitAgreement.ConfirmUnits(doc);
        double scale = DrawingScale.ModelUnitsPerPaperMm(db);
        DrawingScale.EnsureLayer(db);
        double originX = 0;
        DrawingScale.PickResult pick;
        using (var ui = PaletteCommands.SuppressPalettes())
        {
            // Palettes are suppressed only while the point is being picked.
            pick = DrawingScale.PickPoint(ed, db, panel, scale, ref originX,
                StringTable.PanelPointPrompt() + panel.Name + StringTable.CachedString637(),
                DrawingScale.WallSnapResult.From(db, sel.Routes));
        }
        if (pick.Status != PromptStatus.OK) return;

        // When another symbol is added, placement is refused if CollectReceiverInstances holds an
        // entry with this panel id on the same floor as the picked point; with no floors defined,
        // a hint is added to the message.
        if (addAnother)
        {
            var floors = FloorStore.LoadFloors(db);
            if (DocumentSync.CollectReceiverInstances(db).Any(s => s.Item2 == panel.Id && DocumentSync.AreOnSameFloor(floors, s.Item3, pick.Point)))
            {
                Ask.Choice(StringTable.PanelPlaceTitle(),
                    StringTable.PanelFloorTaken() + panel.Name + StringTable.PanelFloorTakenSuffix() + (floors.Count == 0 ? StringTable.PanelNoFloorsHint() : StringTable.StringAt23()),
                    new[] { StringTable.OkButton() });
                return;
            }
        }
        DrawingScale.PlacePanelSymbol(db, panel, pick.Point, scale, pick.Rotation);
        // The check result is not used here.
        DocumentWatcher.CheckPlan(doc, sel);
        ed.WriteMessage(StringTable.PanelPlacedPrefix() + panel.Name + StringTable.PanelPlacedSuffix());
    }

    /// <summary>Выделяет на плане знаки выбранных потребителей и запрошенного щита.</summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod("EL_EP_SHOW", Autodesk.AutoCAD.Runtime.CommandFlags.Redraw)]
    public void Show()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        var sel = PlanSnapshot.Capture(ed);
        if (sel is null) return;
        // Receiver ids of the list selection; symbols of every instance of these receivers are
        // collected.
        var selIds = new HashSet<int>(sel.Selected.Select(x => x.Id));
        var scan = PlanReader.Read(doc.Database);
        var handles = scan.Marks.Where(f => selIds.Contains(f.ReceiverId)).Select(f => f.Handle).ToList();
        // RequestPanel, not SelectedPanel, decides which panel's symbols are added to the
        // selection.
        var panel = sel.RequestPanel;
        if (panel != null)
            handles.AddRange(scan.Panels.Where(p => p.Item2 == panel.Id).Select(p => p.Item1));

        if (handles.Count == 0)
        {
            ed.WriteMessage(StringTable.ShowNothing());
            return;
        }
        DrawingScale.SelectHandles(ed, doc.Database, handles);
        ed.WriteMessage($"{StringTable.ShowCountPrefix()}{handles.Count}{StringTable.CachedString380()}");
    }

    /// <summary>Перестраивает выноски меток на чертеже.</summary>
    [CommandMethod("EL_LBL_RESTYLE", Autodesk.AutoCAD.Runtime.CommandFlags.Modal)]
    public void LabelsRestyle()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        int n;
        // If RebuildLeaders throws, the error is logged and shown in a dialog, and there is no
        // regen.
        try { n = LeaderLayout.RebuildLeaders(doc.Database); }
        catch (System.Exception ex)
        {
            Dbg.Error(StringTable.RestyleTitle(), ex);
            Ask.Choice(StringTable.RestyleTitle(), StringTable.RestyleFailed() + ex.Message, new[] { StringTable.OkButton() });
            return;
        }
        doc.Editor.Regen();
        // A negative count gives the unavailable message, zero gives the up-to-date message, and
        // any other value reports how many leaders were updated.
        Ask.Choice(StringTable.RestyleTitle(),
            n switch { < 0 => StringTable.RestyleUnavailable(), 0 => StringTable.RestyleUpToDate(),
                _ => $"{StringTable.RestyleUpdatedPrefix()}{n}{StringTable.RestyleUpdatedSuffix()}" }, new[] { StringTable.OkButton() });
    }

    /// <summary>Переключает видимость меток Elrotia (чертёж можно показывать с метками и без них).</summary>
    [CommandMethod("EL_LBL_TOGGLE", Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet | Autodesk.AutoCAD.Runtime.CommandFlags.Redraw)]
    public void ToggleLabels() => EpPlanCommands.SetLabels(null);

    /// <summary>Открывает перераспределение для потребителей, чьи знаки выделены на чертеже.</summary>
    [CommandMethod("EL_EP_ASSIGN", Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet | Autodesk.AutoCAD.Runtime.CommandFlags.Redraw)]
    public void AssignFromPlan()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        var vm = PaletteCommands.CurrentVm;
        // Needs a view model with an active project, because receivers are matched against its
        // list.
        if (vm is not { HasActiveProject: true })
        {
            ed.WriteMessage(StringTable.AssignNoProject());
            return;
        }
        // The pickfirst set is used first; the user is asked to select only when no implied
        // selection exists.
        var psr = ed.SelectImplied();
        if (psr.Status != PromptStatus.OK)
            psr = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = StringTable.AssignSelectPrompt() });
        if (psr.Status != PromptStatus.OK) return;
        // Maps a receiver id to the instance numbers found among the selected objects.
        var inst = new Dictionary<int, List<int>>();
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            foreach (ObjectId id in psr.Value.GetObjectIds())
            {
                var ent = tr.GetObject(id, OpenMode.ForRead);
                // A picked label is replaced by the symbol its XData link names, but only if that
                // handle resolves to an object that is not erased.
                if (LeaderLayout.IsLabel(ent) && LeaderLayout.ReadXDataLink(ent) is { } link
                    && doc.Database.TryGetObjectId(new Handle(link.Item1), out var pid) && !pid.IsErased)
                    ent = tr.GetObject(pid, OpenMode.ForRead);
                // Objects that are not block references, or that have no receiver/instance pair in
                // XData, are skipped.
                if (ent is not BlockReference br) continue;
                if (PlanReader.ReadPairXData(br) is not { } tag) continue;
                var (eq, inst0) = tag;
                if (!inst.TryGetValue(eq, out var lst)) inst[eq] = lst = new();
                // Picking both a symbol and its label adds the same instance only once.
                if (!lst.Contains(inst0)) lst.Add(inst0);
            }
            tr.Commit();
        }
        // Only receivers present in the view model and found in the selection are passed on.
        var eps = vm.Receivers.Select(x => x.Model).Where(x => inst.ContainsKey(x.Id)).ToList();
        if (eps.Count == 0)
        {
            ed.WriteMessage(StringTable.AssignNothingFound());
            return;
        }
        // The pickfirst set is cleared before the dialog opens.
        ed.SetImpliedSelection(Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>());
        // The panel comes from the route first and falls back to the panel selected in the
        // palette.
        var panel = PlanInsertCommands.FindRoutePanel() ?? vm.SelectedPanel?.Model;
        // Instance lists are sorted in ascending order before they are handed to the dialog.
        var instances = inst.ToDictionary(x => x.Key, x => (IReadOnlyList<int>)x.Value.OrderBy(v => v).ToList());
        var res = PlanInsertPalette.ShowRedistributionDialog(new RedistributionViewModel(vm, eps, panel, instances));
        ed.WriteMessage(res > 0 ? $"{StringTable.AssignLinkedPrefix()}{res}{StringTable.CachedString380()}" : StringTable.AssignNoneLinked());
    }

    /// <summary>Скрывает метки Elrotia.</summary>
    [CommandMethod("EL_LBL_HIDE", Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet | Autodesk.AutoCAD.Runtime.CommandFlags.Redraw)]
    public void HideLabels() => EpPlanCommands.SetLabels(false);

    /// <summary>Показывает метки Elrotia.</summary>
    [CommandMethod("EL_LBL_SHOW", Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet | Autodesk.AutoCAD.Runtime.CommandFlags.Redraw)]
    public void ShowLabels() => EpPlanCommands.SetLabels(true);

    /// <summary>
    /// A null value toggles, true shows and false hides; the selected labels are handled when there
    /// are any, and otherwise the toggle applies to the whole label layer.
    /// </summary>
    private static void SetLabels(bool? show)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        var db = doc.Database;
        var selected = ed.SelectImplied();
        using (LeaderLayout.BeginApplying())
        {
            Transaction tr = db.TransactionManager.StartTransaction();
            try
            {
            // Maps a symbol's handle value to the ObjectId of its label; the values are used below
            // as the set of all labels.
            var ids = LeaderLayout.IndexLeadersByHandle(tr, db);
            var marks = new List<ObjectId>();
            // A selected label is taken as is, and a selected symbol with pair XData adds its
            // indexed label.
            if (selected.Status == PromptStatus.OK)
                foreach (var id in selected.Value.GetObjectIds())
                {
                    var o = tr.GetObject(id, OpenMode.ForRead);
                    if (LeaderLayout.IsLabel(o))
                        marks.Add(id);
                    else if (o is BlockReference br && PlanReader.ReadPairXData(br) is not null
                             && ids.TryGetValue(br.Handle.Value, out var labelId))
                        marks.Add(labelId);
                }
            // The layer is created if missing so the layer table lookup on the next line finds it.
            DrawingStandard.EnsureLayer(tr, db, StringTable.PlanLayerName());
            var layer = (LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))[StringTable.PlanLayerName()], OpenMode.ForRead);

            if (marks.Count > 0)
            {
                var onScreen = new HashSet<ObjectId>(marks);
                var entities = onScreen.Select(id => (Entity)tr.GetObject(id, OpenMode.ForWrite)).ToList();
                // When toggling, labels are shown if the layer is off or any selected label is
                // hidden, and hidden only when all are already visible.
                bool target = show ?? (layer.IsOff || entities.Any(x => !x.Visible));
                foreach (var e in entities) e.Visible = target;
                // Turning the layer on would also show every other label, so each visible label
                // outside the selection is hidden to keep only the chosen ones on screen.
                if (target && layer.IsOff)
                {
                    layer.UpgradeOpen();
                    layer.IsOff = false; // выбранную метку показывать с невключённым слоем — значит его включить
                    foreach (var idv in ids.Values)
                        if (!onScreen.Contains(idv) && tr.GetObject(idv, OpenMode.ForRead) is Entity hidden && hidden.Visible)
                        {
                            hidden.UpgradeOpen();
                            hidden.Visible = false;
                        }
                }
                tr.Commit();
                // The selection is cleared so a later label command does not act on it again.
                ed.SetImpliedSelection(Array.Empty<ObjectId>());
                ed.Regen();
                ed.WriteMessage($"{StringTable.LabelsSelectedPrefix()}{(target ? StringTable.LabelsShown() : StringTable.GetString1099())}{StringTable.GetString902()}{entities.Count}{StringTable.CachedString380()}");
                return;
            }

            // An explicit show or hide with no labels selected changes nothing and only reports
            // that.
            if (show != null) { tr.Commit(); ed.WriteMessage(StringTable.LabelsNothingToToggle()); return; }
            layer.UpgradeOpen();
            bool wasOff = layer.IsOff;
            layer.IsOff = !wasOff;
            // When the layer comes back on, labels hidden one by one are made visible again, so
            // the whole set reappears.
            if (wasOff)
                foreach (var id in ids.Values)
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    if (!e.Visible) { e.UpgradeOpen(); e.Visible = true; }
                }
            tr.Commit();
            ed.Regen();
            ed.WriteMessage($"{StringTable.LabelsTogglePrefix()}{(wasOff ? StringTable.LabelsShown() : StringTable.GetString1099())}{StringTable.LabelsLayerPrefix()}{StringTable.PlanLayerName()}{StringTable.LabelsLayerSuffix()}" + StringTable.LabelsToggleNote());
            }
            finally
            {
                tr?.Dispose();
            }
        }
    }

    /// <summary>Проверяет согласованность плана с таблицей потребителей и щитов.</summary>
    [CommandMethod("EL_EP_CHECK", Autodesk.AutoCAD.Runtime.CommandFlags.Redraw)]
    public void Check()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        var sel = PlanSnapshot.Capture(ed);
        if (sel is null) return;
        var db = doc.Database;

        int removed = 0;
        // Each cleanup step below runs in its own try block: a failure is logged and the check
        // goes on.
        try { removed = LeaderLayout.RemoveDuplicateLeaders(db); }
        catch (System.Exception ex) { Dbg.Error(StringTable.CheckDuplicatesError(), ex); }
        if (removed > 0)
            ed.WriteMessage($"{StringTable.CheckDuplicatesRemoved()}{removed}");

        try
        {
            int updated = DrawingScale.SyncSymbolLabels(db, sel.Receivers, sel.Panels);
            if (updated > 0)
                ed.WriteMessage($"{StringTable.CheckLabelsUpdated()}{updated}");
        }
        catch (System.Exception ex)
        {
            Dbg.Error(StringTable.CheckLabelsError(), ex);
            ed.WriteMessage(StringTable.CheckLabelsFailed() + ex.Message);
        }

        int refreshed = 0;
        try { refreshed = LeaderLayout.RefreshLeaderLabels(db); }
        catch (System.Exception ex) { Dbg.Error(StringTable.CheckLeadersError(), ex); }
        if (refreshed > 0)
            ed.WriteMessage($"{StringTable.CheckLeadersPrefix()}{refreshed}{StringTable.CheckLeadersSuffix()}");

        // The plan is read after the cleanups above, so marks and panel labels reflect their
        // changes.
        var scan = PlanReader.Read(db);
        var result = PlanLinker.Check(sel.Receivers, scan.Marks);
        var panels = sel.Panels.ToDictionary(x => x.Id);
        // The linker's relabel map is copied into a mutable dictionary so panel symbol labels can
        // be added by handle.
        var relabel = result.Relabel.ToDictionary(x => x.Key, x => x.Value);
        var orphanPanels = new List<long>();
        foreach (var item in scan.Panels)
        {
            // A panel symbol whose id is not in the panel table is collected as an orphan.
            if (!panels.TryGetValue(item.Item2, out var panel))
            {
                orphanPanels.Add(item.Item1);
            }
            else
            {
                // Only the name and suffix parts of the current label are used.
                var (name, suffix, _) = PlanLinker.LabelParts(item.Item3);
                if (name != panel.Name)
                {
                    // On a name change the label is rebuilt by ComposePanelLabel when the old
                    // label has a suffix; otherwise it becomes the bare name.
                    relabel[item.Item1] = suffix.Length > 0 ? DrawingScale.ComposePanelLabel(db, item.Item1, panel.Name) : panel.Name;
                }
                else if (suffix.Length > 0)
                {
                    // With an unchanged name and a suffix, the label is rebuilt and queued only if
                    // the result is not null and differs from the current text.
                    var label = DrawingScale.ComposePanelLabel(db, item.Item1, panel.Name);
                    if (label != null && label != item.Item3)
                        relabel[item.Item1] = label;
                }
            }
        }
        if (relabel.Count > 0)
        {
            try { DrawingScale.Relabel(db, relabel); }
            catch (System.Exception ex)
            {
                Dbg.Error(StringTable.CheckRelabelError(), ex);
                ed.WriteMessage(StringTable.CheckRelabelFailed() + ex.Message);
            }
        }

        // Missing receivers are taken from the linker result computed before relabelling.
        var missing = result.Missing(sel.Receivers).ToList();
        ed.WriteMessage($"{StringTable.CheckSummaryPrefix()}{scan.Marks.Count}{StringTable.CheckSummaryPanels()}{scan.Panels.Count}{StringTable.CheckSummaryRelabeled()}{relabel.Count}{StringTable.StringAt196()}");
        foreach (var issue in result.Issues)
            ed.WriteMessage(StringTable.CheckIssuePrefix() + issue.Text);
        if (orphanPanels.Count > 0)
            ed.WriteMessage($"{StringTable.CheckOrphanPanels()}{orphanPanels.Count}");

        // Stacked receiver symbols are grouped by Item2 and reported per panel, with an
        // unknown-panel caption when the id is not in the table.
        var stacked = DocumentSync.FindStackedReceivers(db);
        foreach (var group in stacked.GroupBy(x => x.Item2))
        {
            string panelName = panels.TryGetValue(group.Key, out var known)
                ? known.Name
                : $"{StringTable.CheckUnknownPanelPrefix()}{group.Key}";
            ed.WriteMessage($"{StringTable.CheckStackedPrefix()}{panelName}{StringTable.CheckStackedCount()}{group.Count()}{StringTable.CheckStackedSuffix()}");
        }
        // Their handles join the orphan list, without duplicates, so they are selected and counted
        // as problems below.
        orphanPanels.AddRange(stacked.Select(x => x.Item1).Where(h => !orphanPanels.Contains(h)));

        if (missing.Count > 0)
        {
            ed.WriteMessage($"{StringTable.CheckMissingPrefix()}{missing.Count}{StringTable.CheckMissingSuffix()}");
            // Only the first 15 missing receivers are listed; with 20 missing, 15 lines are
            // printed, then a line with the remaining 5.
            foreach (var ep in missing.Take(15))
                ed.WriteMessage($"{StringTable.CheckMissingItemPrefix()}{PlanLinker.PositionOf(ep)}{StringTable.CachedString643()}{ep.Name}{StringTable.CachedString644()}{PlanLinker.StatusText(ep, result.Placed)}");
            if (missing.Count > 15)
                ed.WriteMessage($"{StringTable.CheckMissingMore()}{missing.Count - 15}");
        }

        try
        {
            // A failure while collecting light control warnings is only logged.
            foreach (var line in LightControlCommands.CollectWarnings(db))
                ed.WriteMessage(StringTable.CheckLightPrefix() + line);
        }
        catch (System.Exception ex)
        {
            Dbg.Error(StringTable.CheckLightError(), ex);
        }

        // Table panels that have no symbol on the plan are listed by name.
        var unplaced = panels.Values.Where(p => scan.Panels.All(x => x.Item2 != p.Id)).Select(p => p.Name).ToList();
        if (unplaced.Count > 0)
            ed.WriteMessage(StringTable.CheckUnplacedPanels() + string.Join(StringTable.StringAt216(), unplaced));

        // Handles from linker issues, orphan panels and stacked symbols are selected together so
        // they can be found on the drawing.
        var handles = result.Issues.SelectMany(x => x.Handles).Concat(orphanPanels).ToList();
        if (handles.Count > 0)
        {
            DrawingScale.SelectHandles(ed, db, handles);
            ed.WriteMessage(StringTable.CheckSelectedHint());
        }

        // The problem count is the number of issues plus the orphan list, which by now also holds
        // the stacked symbols.
        int problems = result.Issues.Count + orphanPanels.Count;
        sel.Vm?.SetPlanStatus(result.Placed, problems);
        PlanInsertPalette.RefreshOnDocumentChange(doc);
        // The status text is set after RefreshOnDocumentChange and uses the plan summary text from
        // the view model.
        if (sel.Vm != null)
            sel.Vm.StatusText = StringTable.CheckStatusPrefix() + sel.Vm.PlanSummaryText;
        ed.WriteMessage(StringTable.StringAt56() + sel.Describe(result, problems) + StringTable.StringAt56());
    }
}
