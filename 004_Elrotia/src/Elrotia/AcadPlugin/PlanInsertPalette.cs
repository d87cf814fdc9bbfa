/*
 * Hosts a WPF plan view inside an AutoCAD PaletteSet and turns each request from its view model
 * into work on the active drawing. Most callbacks first store a pending request, either receivers
 * with a panel or a group snapshot, and then queue a command string. The rest change the database
 * directly under a document lock or draw a transient overlay. Static fields keep one palette,
 * host, view and view model for the session, created lazily; the view model needs the main view
 * from PaletteCommands first. Refresh paths copy drawing data back into the view model only while
 * a palette showing it is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.WPF.Views;

namespace Elrotia.AcadPlugin;

public class PlanInsertPalette
{
    /// <summary>
    /// A fixed GUID lets AutoCAD store and restore this palette set's size and docking under the
    /// same key each session.
    /// </summary>
    static readonly Guid PaletteGuid = new Guid("3A2A0CB9-D245-49A7-92A6-C5E5B1D885C1");

    /// <summary>
    /// The palette state is static because AutoCAD may create several instances of a command class,
    /// and all of them must share one palette and one view model.
    /// </summary>
    static PaletteSet? _ps;
    static WPF.ViewModels.PlanInsertViewModel? _vm;

    static WPF.Views.PlanInsertView? _view;
    internal static PaletteSet? Set => _ps;

    /// <summary>
    /// Kept so HostControl can fall back to it as the drag source when the other palette is hidden;
    /// it stays null until Show has built the palette.
    /// </summary>
    static System.Windows.Forms.Integration.ElementHost? _host;

    internal static WPF.ViewModels.PlanInsertViewModel? ViewModel => _vm;

    [CommandMethod("EL_PLAN_INSERT")]
    public void Show()
    {
        // The view model is obtained first because the new view takes it as DataContext and the
        // callbacks must be wired before the user can act.
        var vm = GetOrCreateViewModel();
        if (_ps is null)
        {
            var view = new PlanInsertView { DataContext = vm };
            _view = view;
            // Entering the palette with the mouse re-checks the model, so edits made elsewhere
            // show up without an explicit refresh.
            view.MouseEnter += (_, _) => vm.RebuildIfChanged();
            _ps = new PaletteSet(global::Resources.StringTable.PlanPaletteName(), PaletteGuid)
            {
                Style = PaletteSetStyles.ShowPropertiesMenu
                      | PaletteSetStyles.ShowAutoHideButton
                      | PaletteSetStyles.ShowCloseButton
                      | PaletteSetStyles.PauseAutoRollupForChildModalDialog,
                MinimumSize = UiLayout.Px(300, 400),
                DockEnabled = DockSides.Left | DockSides.Right,
            };
            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = view,
            };
            _ps.Add("Вставка в план", _host);
            _ps.Size = UiLayout.Px(400, 760);
            UiLayout.ManageFocus(_ps, view);
            Obvovio.Ui.PaletteFocus.Attach(view);
            // The ribbon toggle buttons are re-synced whenever the palette is shown, hidden or
            // rolled up by other means.
            _ps.StateChanged += static (_, __) => global::AcadPropertyBridge.RibbonBuilder.RefreshToggleStates();
        }
        // Visibility is set on every call, so running the command again only re-shows the existing
        // palette.
        _ps.Visible = true;
        if (UiLayout.NeedsDefault(global::Resources.StringTable.StringAt144()))
            UiLayout.ApplyPlanDefault(_ps);
        global::AcadPropertyBridge.RibbonBuilder.RefreshToggleStates();
        // This must come after Visible is set, because RefreshPlanData does nothing while no
        // palette is visible.
        RefreshOnDocumentChange(Application.DocumentManager.MdiActiveDocument);
    }

    /// <summary>
    /// Prefers the other palette's host when it is visible. It can still return null if Show never
    /// ran, so callers check the result.
    /// </summary>
    private static System.Windows.Forms.Control HostControl()
    {
        var ps = ObvovioPalette.IsVisible ? ObvovioPalette.Host : null;
        return ps ?? _host!;
    }

    internal static WPF.ViewModels.PlanInsertViewModel GetOrCreateViewModel()
    {
        // EnsureMainView runs on every call, not only on first creation; its DataContext must be a
        // MainViewModel or the cast below throws.
        var mainView = PaletteCommands.EnsureMainView();
        if (_vm is null)
        {
            var mvm = (WPF.ViewModels.MainViewModel)mainView.DataContext;
            // Callbacks are wired once and capture this mvm. A panel node always maps to
            // EL_PANEL_PLACE with all receivers whose PanelId matches and the panel itself. Other
            // nodes send their own receivers with no panel, to EL_EP_ROW when
            // isReceivers is true and EL_EP_PLACE otherwise.
            _vm = new WPF.ViewModels.PlanInsertViewModel(mvm)
            {
                InsertRequested = (node, isReceivers) => Insert(
                    node.Kind == WPF.ViewModels.PlanNodeKind.Panel ? "EL_PANEL_PLACE"
                    : isReceivers ? "EL_EP_ROW" : "EL_EP_PLACE",
                    node.Kind == WPF.ViewModels.PlanNodeKind.Panel
                        ? GetReceiversForPanel(mvm, node.Panel!) : node.Receivers,
                    node.Kind == WPF.ViewModels.PlanNodeKind.Panel ? node.Panel! : null),
                ShowRequested = node => Insert("EL_EP_SHOW", node.Receivers,
                    node.Kind == WPF.ViewModels.PlanNodeKind.Panel ? node.Panel : null),
                CheckRequested = () => Insert("EL_EP_CHECK", null, null),
                ToggleLabelsRequested = () => Application.DocumentManager.MdiActiveDocument?
                    .SendStringToExecute(global::Resources.StringTable.Text4791(), true, false, true),
                ScaleChanged = SetScale,
                AssignRoutesRequested = g =>
                {
                    // The snapshot is stored before the command is queued, because
                    // SendStringToExecute runs the command later and not during this call.
                    global::AcadPropertyBridge.PanelGroupSnapshot.SetPending(
                        new global::AcadPropertyBridge.PanelGroupSnapshot(g));
                    SendCommand("EL_ROUTE_ASSIGN");
                },
                UnassignRoutesRequested = g =>
                {
                    global::AcadPropertyBridge.PanelGroupSnapshot.SetPending(
                        new global::AcadPropertyBridge.PanelGroupSnapshot(g));
                    SendCommand("EL_ROUTE_UNASSIGN");
                },
                RayRequested = g =>
                {
                    // A single group is wrapped in a one-element array, since the snapshot takes a
                    // list of groups.
                    global::AcadPropertyBridge.PanelGroupSnapshot.SetPending(
                        new global::AcadPropertyBridge.PanelGroupSnapshot(new[] { g }));
                    SendCommand("EL_ROUTE_RAY");
                },
                CalcRoutesRequested = p => global::AcadPropertyBridge.PlanInsertCommands.RouteGroupsForPanel(p),
                PlaceBoxesRequested = () => SendCommand("EL_BOX_PLACE"),
                ExtraBoxesRequested = () => SendCommand("EL_BOX_EXTRA"),
                SessionKeyRequested = key =>
                {
                    // Unlike SendCommand, the text is sent as the key plus a fixed suffix with the
                    // echo flag off.
                    Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(
                        key + global::Resources.StringTable.StringAt56(), true, false, false);
                    // A failure to move focus back to the drawing is ignored, so the key already
                    // queued is still sent.
                    try
                    {
                        Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
                    }
                    catch
                    {
                    }
                },
                NewEpRequested = v => AddReceiversFromPlan(mvm, v),
                DefineEpRequested =
                    () => Insert("EL_EP_DEFINE", null, null),
                DragRequested = node =>
                {
                    // Null when no palette host exists yet, in which case the drag is skipped.
                    var host = HostControl();
                    if (host is not null)
                        global::AcadPropertyBridge.DragDropHelper.DropPlanNode(host, node);
                },
                DragReceiversRequested = (rs, pos) =>
                {
                    var host = HostControl();
                    if (host is not null)
                        global::AcadPropertyBridge.DragDropHelper.StartReceiverDrag(host, rs, null, pos);
                },
                SegmentLabelsRequested = () => SendCommand("EL_ROUTE_LABELS"),
                ConnectRequested = (g, wide) =>
                {
                    global::AcadPropertyBridge.PanelGroupSnapshot.SetPending(
                        new global::AcadPropertyBridge.PanelGroupSnapshot(new[] { g }));
                    // The wide flag selects EL_GROUP_CONNECT_WIDE; otherwise EL_GROUP_CONNECT
                    // runs.
                    SendCommand(wide
                        ? "EL_GROUP_CONNECT_WIDE"
                        : "EL_GROUP_CONNECT");
                },
                CutRequested = g =>
                {
                    global::AcadPropertyBridge.PanelGroupSnapshot.SetPending(
                        new global::AcadPropertyBridge.PanelGroupSnapshot(new[] { g }));
                    SendCommand("EL_ROUTE_CUT");
                },
                AutoRouteRequested = (g, add) =>
                {
                    global::AcadPropertyBridge.PanelGroupSnapshot.SetPending(
                        new global::AcadPropertyBridge.PanelGroupSnapshot(new[] { g }));
                    // add true queues EL_PANEL_AUTOROUTE; add false queues EL_GROUP_AUTOROUTE.
                    SendCommand(add ? "EL_PANEL_AUTOROUTE" : "EL_GROUP_AUTOROUTE");
                },
                RouteTagRequested = () => SendCommand("EL_ROUTE_TAG"),
                GroupFromRouteRequested = () => SendCommand("EL_GROUP_FROM_ROUTE"),
                RedistributeRequested = moves =>
                {
                    // The applied count returned by the dialog helper is not used on this path.
                    ShowRedistributionDialog(new WPF.ViewModels.RedistributionViewModel(
                        mvm, moves,
                        "Тяни группы между панелями плана — после срабатывания" +
                        " защиты. Перерисуется только выбранное."));
                },
                HighlightRequested = row => ShowRouteDetails(mvm, row),
                UnconnectedRequested = (parent, unreached, nonAdjacentBends) =>
                    DescribeUnreached(mvm, parent, unreached, nonAdjacentBends),
                GroupMapRequested = (parent, show) => DescribeReceivers(mvm, parent, show),
                AutoBoxesRequested = (parent, floor) =>
                {
                    // An empty floor list falls back to every group of the panel; for example, an
                    // empty list with a panel of five groups sends all five.
                    IReadOnlyList<PanelGroup> groups = floor.Count <= 0
                        ? parent.Groups.ToList()
                        : floor;
                    global::AcadPropertyBridge.PanelGroupSnapshot.SetPending(
                        new global::AcadPropertyBridge.PanelGroupSnapshot(groups));
                    SendCommand("EL_BOX_AUTO");
                },
            };
        }
        return _vm;
    }

    [CommandMethod("EL_PLAN_TOGGLE")]
    public void Toggle()
    {
        // Hides only when the palette exists and is visible; in every other case, including first
        // use, Show builds or re-shows it.
        if (_ps is not null && _ps.Visible)
        { _ps.Visible = false; global::AcadPropertyBridge.RibbonBuilder.RefreshToggleStates(); }
        else Show();
    }

    /// <summary>
    /// Returns the dialog's Applied count. Only when it is above zero does the code apply splits,
    /// refresh, report the moves and select a group.
    /// </summary>
    internal static int ShowRedistributionDialog(WPF.ViewModels.RedistributionViewModel vm)
    {
        var dialog = new RedistributionDialog(vm);
        ElrotiaPlugin.ShowAskDialog(dialog);
        if (dialog.Applied > 0)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Splits are written only when the main view model recorded some, and only to an open
            // document.
            if (doc is not null && vm.Main.LastSplits.Count > 0)
            {
                try
                {
                    global::AcadPropertyBridge.DrawingScale.SplitResult result;
                    // Writing to the database from a palette outside a command needs the document
                    // lock.
                    using (doc.LockDocument())
                    {
                        result = global::AcadPropertyBridge.DrawingScale.ApplySplits(doc.Database, vm.Main.LastSplits);
                    }
                    if (result.Count > 0)
                    {
                        // Removing the handler before adding it keeps exactly one subscription,
                        // however many times the dialog is applied.
                        vm.Main.PlanChangeReplay -= ReplayPlanChange;
                        vm.Main.PlanChangeReplay += ReplayPlanChange;
                        // The split result is handed to the main view model, which calls
                        // ReplayPlanChange with it on undo or redo.
                        vm.Main.AttachPlanChange(result);
                    }
                    doc.Editor.WriteMessage(
                        $"{(global::Resources.StringTable.SplitMessageStart())}{vm.Main.LastSplits.Count}" +
                        $"{(global::Resources.StringTable.SplitMessageMiddle())}{result.Count}" +
                        $"{(global::Resources.StringTable.CachedString380())}");
                }
                catch (System.Exception ex)
                {
                    // A failed split is logged, and the status and route refresh below still run.
                    WPF.Dbg.Error(global::Resources.StringTable.SplitErrorContext(), ex);
                }
            }
            global::AcadPropertyBridge.DocumentWatcher.RefreshPlanStatus(doc);
            if (doc is not null)
                global::AcadPropertyBridge.PlanInsertCommands.RefreshRoutes(doc);
            // Only rows that were marked to apply, had no error and ended with a group count as
            // moved.
            var moved = vm.Moves
                .Where(m => m.Apply && !m.HasError)
                .Select(m => m.Move.Receiver)
                .Where(r => r.PanelGroup is not null)
                .ToList();
            // The target is the group receiving the most moved receivers: three into one group and
            // one into another selects the first. On a tie, the group met first wins, because
            // OrderByDescending keeps the original order.
            var target = moved
                .GroupBy(r => r.PanelGroup)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault();
            if (doc is not null && moved.Count > 0)
            {
                // One message segment per receiving group, listing its distinct receiver
                // positions, then the panel name and group number.
                doc.Editor.WriteMessage(string.Concat(
                    global::Resources.StringTable.GetString2267(),
                    string.Join(global::Resources.StringTable.CachedString518(),
                        moved.GroupBy(r => r.PanelGroup).Select(g =>
                            $"{(global::Resources.StringTable.LookupString1465())}" +
                            $"{string.Join(global::Resources.StringTable.StringAt216(), g.Select(PlanLinker.PositionOf).Distinct())}" +
                            $"{(global::Resources.StringTable.LookupString1428())}{g.Key.Panel?.Name}" +
                            $"{(global::Resources.StringTable.GetString1027())}{g.Key.GroupNumber}")),
                    global::Resources.StringTable.StringAt56()));
            }
            if (target is not null)
                global::AcadPropertyBridge.PlanInsertCommands.SelectRouteGroup(target);
        }
        return dialog.Applied;
    }

    /// <summary>
    /// Ignores any state that is not a SplitResult. It looks for the open document whose database
    /// the split was made in, so a closed drawing makes the replay a no-op.
    /// </summary>
    private static void ReplayPlanChange(object state, bool redo)
    {
        if (state is not global::AcadPropertyBridge.DrawingScale.SplitResult result)
            return;
        var doc = Application.DocumentManager.Cast<Document>()
            .FirstOrDefault(d => d.Database == result.Db);
        if (doc is null)
            return;
        int count;
        using (doc.LockDocument())
        {
            // redo true reapplies the splits, false reverts them; the count of affected items is
            // reported below.
            count = global::AcadPropertyBridge.DrawingScale.Replay(result, redo);
        }
        doc.Editor.WriteMessage(
            $"{(global::Resources.StringTable.GetString2267())}" +
            $"{(redo ? global::Resources.StringTable.CachedString1769() : global::Resources.StringTable.GetString1107())}" +
            $"{(global::Resources.StringTable.ReplayMessageMiddle())}{count}" +
            $"{(global::Resources.StringTable.CachedString380())}");
        global::AcadPropertyBridge.DocumentWatcher.RefreshPlanStatus(doc);
        global::AcadPropertyBridge.PlanInsertCommands.RefreshRoutes(doc);
    }

    /// <summary>
    /// Stops with a message box when no project is active. fromList true uses the list dialog;
    /// otherwise a single receiver is created, and the positions already in use are passed so the
    /// dialog can check them.
    /// </summary>
    private static void AddReceiversFromPlan(WPF.ViewModels.MainViewModel mvm, bool fromList)
    {
        if (!mvm.HasActiveProject)
        {
            System.Windows.MessageBox.Show(global::Resources.StringTable.NoProjectMessage(),
                global::Resources.StringTable.StringAt43());
            return;
        }
        IReadOnlyList<ElectricalReceiver> added = Array.Empty<ElectricalReceiver>();
        if (fromList)
        {
            if (ElrotiaPlugin.ShowAskDialog(new InsertReceiversDialog(mvm, true)).GetValueOrDefault())
                added = mvm.LastAddedReceivers;
        }
        else
        {
            var dialog = new AddReceiverDialog(false, mvm.AddBaseIsProduction, mvm.ProjectIndustry)
            {
                TakenPositions = mvm.Receivers
                    .Where(r => !string.IsNullOrWhiteSpace(r.Model.Position))
                    .Select(r => r.Model.Position)
                    .ToArray(),
            };
            if (ElrotiaPlugin.ShowAskDialog(dialog).GetValueOrDefault() && dialog.Result is not null)
            {
                mvm.AddReceiver(dialog.Result, false);
                var note = dialog.BaseNote;
                // The dialog's note is put in front of the current status text, not in place of
                // it.
                if (note is not null)
                    mvm.StatusText = string.Concat(note, global::Resources.StringTable.StringAt306(), mvm.StatusText);
                added = mvm.LastAddedReceivers;
            }
        }
        // When nothing was added, for example a cancelled dialog, no insert command is queued.
        if (added.Count == 0)
            return;
        // The view model is rebuilt first so the new receivers appear in the palette before they
        // are placed.
        _vm?.Rebuild();
        Insert("EL_EP_PLACE", added.ToList(), null);
    }

    internal static void OpenRoutes()
    {
        // A throwaway instance is enough, since ShowRoutes uses only static state.
        new PlanInsertPalette().ShowRoutes();
    }

    [CommandMethod("EL_ROUTES")]
    public void ShowRoutes()
    {
        // The own palette's routes tab is used only when it is visible and the other palette is
        // not; otherwise the other palette shows its routes tab.
        if (_ps is not null && _ps.Visible && !ObvovioPalette.IsVisible)
        {
            _view?.ShowRoutesTab();
            return;
        }
        ObvovioPalette.ShowRoutesTab();
    }

    internal static void RefreshOnDocumentChange(Document? doc)
    {
        // Under the core console there is no palette UI, so the refresh is skipped.
        if (!ElrotiaPlugin.CoreConsole)
            RefreshPlanData(doc);
    }

    /// <summary>
    /// Not inlined, so this body is compiled as its own method and only when the core-console check
    /// lets it be called.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RefreshPlanData(Document? doc)
    {
        // Nothing is read when no view model exists yet or neither palette is visible.
        if (_vm is null || !((_ps is not null && _ps.Visible) || ObvovioPalette.IsVisible))
            return;
        try
        {
            if (doc is not null)
            {
                var contents = global::AcadPropertyBridge.PlanReader.Read(doc.Database);
                // The drawing scale is rounded to an int with banker's rounding: 99.6 becomes 100
                // and 2.5 becomes 2. The silent setter is used so that reading the scale does not
                // call SetScale again.
                _vm.SetScaleSilently((int)Math.Round(global::AcadPropertyBridge.DrawingScale.ReadScale(doc.Database)));
                // Only the second item of each panel tuple read from the plan is passed on.
                _vm.SetPanelsOnPlan(contents.Panels.Select(p => p.Item2));
            }
            else
            {
                // With no active document, the model is rebuilt from project data alone.
                _vm.Rebuild();
            }
        }
        catch (System.Exception ex)
        {
            // Errors are logged rather than thrown, so a drawing that cannot be read does not
            // break document switching.
            WPF.Dbg.Error(global::Resources.StringTable.RefreshErrorContext(), ex);
        }
    }

    private static void SendCommand(string command)
    {
        // Does nothing when there is no active document; the command is wrapped in the same prefix
        // and suffix that Insert uses.
        Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(
            string.Concat(global::Resources.StringTable.StringAt163(), command, global::Resources.StringTable.StringAt46()),
            true, false, true);
    }

    internal static IReadOnlyList<ElectricalReceiver> GetReceiversForPanel(Panel panel)
    {
        // Returns an empty list until the palette's view model has been created.
        if (_vm is not null)
            return GetReceiversForPanel(_vm.Main, panel);
        return Array.Empty<ElectricalReceiver>();
    }

    private static IReadOnlyList<ElectricalReceiver> GetReceiversForPanel(WPF.ViewModels.MainViewModel mvm, Panel panel)
    {
        // Receivers are matched by PanelId only, so unassigned receivers are never included.
        return mvm.Receivers
            .Select(r => r.Model)
            .Where(r => r.PanelId == panel.Id)
            .ToList();
    }

    private static void Insert(string command, IReadOnlyList<ElectricalReceiver>? eps, Panel? panel)
    {
        // A pending request is stored only when receivers or a panel is given. A panel-only call
        // stores an empty receiver list, and when both are null, as for the check and equipment
        // commands, no request is stored.
        if (eps is not null || panel is not null)
            global::AcadPropertyBridge.PlanChangeRequest.SetPending(
                new global::AcadPropertyBridge.PlanChangeRequest(eps ?? Array.Empty<ElectricalReceiver>(), panel));
        Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(
            string.Concat(global::Resources.StringTable.StringAt163(), command, global::Resources.StringTable.StringAt46()),
            true, false, true);
    }

    private static void SetScale(int scale)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        // No open drawing means the scale change is dropped silently.
        if (doc is null)
            return;
        try
        {
            using (doc.LockDocument())
            {
                global::AcadPropertyBridge.DrawingScale.SetScale(doc.Database, scale);
            }
            doc.Editor.WriteMessage(
                $"{(global::Resources.StringTable.ScaleMessageStart())}{scale}" +
                $"{(global::Resources.StringTable.CachedString380())}");
            // When any blocks are counted as scaled or mis-scaled, a follow-up command is queued
            // after the new scale is written.
            var (scaled, misscaled) = global::AcadPropertyBridge.UnitAgreement.CountScaledBlocks(doc.Database);
            if (scaled + misscaled > 0)
                SendCommand(global::Resources.StringTable.ScaleFollowUpCommand());
        }
        catch (System.Exception ex)
        {
            WPF.Dbg.Error(global::Resources.StringTable.ScaleErrorContext(), ex);
        }
    }

    private static void ShowRouteDetails(WPF.ViewModels.MainViewModel mvm, WPF.ViewModels.RouteRow? row)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
            return;
        try
        {
            // A null row means the selection was cleared, so the overlay is removed.
            if (row is null)
            {
                global::AcadPropertyBridge.TransientOverlay.ClearOverlay();
            }
            else
            {
                // The owning panel is the first panel whose groups contain this group; it is null
                // when none does.
                global::AcadPropertyBridge.TransientOverlay.ShowPanelRoutes(doc, row.Group,
                    mvm.Panels.Select(p => p.Model).FirstOrDefault(p => p.Groups.Contains(row.Group)),
                    row.Result.Unreached, null);
            }
        }
        catch (System.Exception ex)
        {
            WPF.Dbg.Error(global::Resources.StringTable.Text4796(), ex);
        }
    }

    /// <summary>
    /// Draws markers for unreached receivers and for bends that are not adjacent, then returns a
    /// status line for the palette.
    /// </summary>
    private static string DescribeUnreached(WPF.ViewModels.MainViewModel mvm, Panel panel,
        IReadOnlyList<(int, int)> unreached, IReadOnlyList<int> nonAdjacentBends)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
            return global::Resources.StringTable.StringAt23();
        try
        {
            int shown = global::AcadPropertyBridge.TransientOverlay.ShowUnreachedReceivers(doc, unreached, nonAdjacentBends);
            // Unreached ids and bend ids share one set, so a receiver in both lists is counted
            // once.
            var ids = new HashSet<int>(unreached.Select(u => u.Item1).Concat(nonAdjacentBends));
            var positions = mvm.Receivers
                .Select(r => r.Model)
                .Where(r => ids.Contains(r.Id))
                .Select(r => PlanLinker.PositionOf(r))
                .Distinct()
                .Take(20)
                .ToList();
            // When markers were drawn, the message lists up to 20 distinct positions. An extra
            // suffix is added when the id set has more than 20 entries; for example, 25 ids show
            // 20 positions plus the suffix.
            if (shown != 0)
            {
                return $"{(global::Resources.StringTable.Text4797())}{shown}" +
                       $"{(global::Resources.StringTable.Text4798())}" +
                       $"{string.Join(global::Resources.StringTable.StringAt216(), positions)}" +
                       $"{(ids.Count > 20 ? global::Resources.StringTable.LoadString4343() : global::Resources.StringTable.StringAt23())}";
            }
            // When nothing was drawn, the message names the panel instead of listing positions.
            return global::Resources.StringTable.CachedString1615() + panel.Name + global::Resources.StringTable.Text4799();
        }
        catch (System.Exception ex)
        {
            WPF.Dbg.Error(global::Resources.StringTable.Text4800(), ex);
            // On error the same fallback string as in the no-document case is returned.
            return global::Resources.StringTable.StringAt23();
        }
    }

    private static string DescribeReceivers(WPF.ViewModels.MainViewModel mvm, Panel panel, bool show)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
            return global::Resources.StringTable.StringAt23();
        // show false clears the overlay and returns the fallback string without touching the
        // drawing.
        if (!show)
        {
            global::AcadPropertyBridge.TransientOverlay.ClearOverlay();
            return global::Resources.StringTable.StringAt23();
        }
        try
        {
            // Only receivers without a PanelId, those not yet assigned to any panel, are passed in
            // with the panel.
            return global::AcadPropertyBridge.TransientOverlay.DescribePanelRoutes(doc, panel,
                mvm.Receivers.Select(r => r.Model).Where(r => !r.PanelId.HasValue));
        }
        catch (System.Exception ex)
        {
            WPF.Dbg.Error(global::Resources.StringTable.Text4801(), ex);
            return global::Resources.StringTable.StringAt23();
        }
    }
}
