/*
 * Public entry points for the plan-insert palette: each returns early (or with null/false) when
 * ElrotiaPlugin.CoreConsole is set and otherwise delegates to a NoInlining Core twin that touches
 * the palette view model. The main rebuild path, RouteGroupsForPanelCore, builds panel routes and
 * then, under a document lock, renames boxes, restyles cables through EntityStyler, refreshes
 * scale, group labels and leader labels. Receiver redistribution and route refresh both end in
 * that same rebuild. Session state is pushed into the view model so the palette can show the
 * current drawing or walls mode.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using Elrotia.AcadPlugin.Properties;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.WPF.ViewModels;
using AcadApp = Autodesk.AutoCAD.ApplicationServices;

namespace AcadPropertyBridge;

/// <summary>Команды палитры вставки на план: маршруты групп щита, сессия палитры,
/// перераспределение приемников щелчком в чертеже</summary>
internal static class PlanInsertCommands
{
    #region Универсальная логика

    /// <summary>Построить маршруты групп щита, оформить кабели и обновить подписи</summary>
    public static void RouteGroupsForPanel(Panel panel)
    {
        if (ElrotiaPlugin.CoreConsole) return;
        RouteGroupsForPanelCore(panel);
    }

    /// <summary>
    /// NoInlining keeps this body, which references palette types, in its own method, so it is
    /// JIT-compiled only when called; the CoreConsole guard in the public wrapper prevents that
    /// call in console mode.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RouteGroupsForPanelCore(Panel panel)
    {
        var vm = PlanInsertPalette.ViewModel;
        var doc = AcadApp.Core.Application.DocumentManager.MdiActiveDocument;
        // No palette session or no active drawing means there is nothing to route against, so the
        // call is silently skipped.
        if (vm is null || doc is null) return;
        try
        {
            // Routes are computed before the document lock is taken; only the writes that follow
            // run inside it.
            var results = PlanRouteBuilder.BuildPanelRoutes(doc.Database, panel, vm.Main.RouteSettings,
                out var boxNames, vm.Main.Receivers.Select(r => r.Model).ToList(), null);
            using (doc.LockDocument())
            {
                PlanRouteBuilder.ApplyBoxNameChanges(doc.Database, boxNames);
                // Recoloring uses the group numbers of every panel in the project, not just this
                // one, because a cable can carry groups from several panels.
                EntityStyler.ApplyStylesToCurves(doc.Database, vm.Main.Panels.Select(p => p.Model));
                DrawingScale.Refresh(doc.Database);
                PanelGroupLabeler.RefreshLabels(doc.Database, panel, results);
                LeaderLabels.UpdateLabels(doc.Database, vm.Main.Panels.Select(p => p.Model).ToList());
            }
            // Route results reach the view model only when every drawing update succeeded; on
            // failure the palette shows the error text instead.
            vm.SetRouteResults(panel, results);
        }
        catch (System.Exception ex)
        {
            Elrotia.WPF.Dbg.Error(Strings.Dbg_RouteBuildFailed, ex);
            vm.RouteStatus = Strings.Rating_RouteError + ex.Message;
        }
    }

    /// <summary>Щит маршрута, открытый в палитре; null в консольном режиме</summary>
    public static Panel? FindRoutePanel() => ElrotiaPlugin.CoreConsole ? null : FindRoutePanelCore();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Panel? FindRoutePanelCore() => PlanInsertPalette.ViewModel?.RoutePanel?.Model;

    /// <summary>Группа выбранной вкладки маршрута; null без WPF-сессии</summary>
    public static PanelGroup? FindSelectedRouteGroup() => ElrotiaPlugin.CoreConsole ? null : FindSelectedRouteGroupCore();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static PanelGroup? FindSelectedRouteGroupCore() => PlanInsertPalette.ViewModel?.SelectedRoute?.Group;

    public static void SetPaletteSession(bool active, string text = "", bool drawing = false,
        bool? walls = null)
    {
        if (ElrotiaPlugin.CoreConsole) return;
        SetPaletteSessionCore(active, text, drawing, walls);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SetPaletteSessionCore(bool active, string text, bool drawing, bool? walls)
    {
        try
        {
            // Activation opens the routes tab only when neither palette is visible; if the shell
            // palette is already shown, it is switched to the Rating tab instead.
            if (active && PlanInsertPalette.Set?.Visible != true && !ObvovioPalette.IsVisible)
                ObvovioPalette.ShowRoutesTab();
            else if (active && ObvovioPalette.Vm is { } shell && shell.Tab != ObvovioTab.Rating)
                shell.Tab = ObvovioTab.Rating;

            var vm = PlanInsertPalette.ViewModel;
            if (vm is null) return;
            vm.SessionActive = active;
            vm.SessionText = text;
            // Drawing and walls flags are forced off when the session is inactive. For example,
            // (true, "x", true, null) gives drawing on, walls hidden and the walls-off text.
            vm.SessionDrawing = active && drawing;
            vm.SessionWallsVisible = active && walls is not null;
            // A null walls value shows the "off" text, even though the walls control is hidden in
            // that case.
            vm.SessionWallsText = walls.GetValueOrDefault() ? Strings.Rating_AllWallsOn : Strings.Rating_AllWallsOff;
        }
        catch (System.Exception ex)
        {
            Elrotia.WPF.Dbg.Error(Strings.Dbg_WallsToggle, ex);
        }
    }

    /// <summary>Выбрать вкладку маршрута группы и подсветить активный маршрут</summary>
    public static void SelectRouteGroup(PanelGroup group)
    {
        if (ElrotiaPlugin.CoreConsole) return;
        SelectRouteGroupCore(group);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SelectRouteGroupCore(PanelGroup group)
    {
        var vm = PlanInsertPalette.ViewModel;
        if (vm is null) return;
        vm.SelectRouteForGroup(group);
        vm.HighlightActive();
    }

    /// <summary>Щелчок в чертеже: перераспределить приемники группы; true, если их количество изменилось</summary>
    public static bool RedistributeReceivers(PanelGroup group, IReadOnlyCollection<(int, int)> clicked)
    {
        if (ElrotiaPlugin.CoreConsole) return false;
        return RedistributeReceiversCore(group, clicked);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool RedistributeReceiversCore(PanelGroup group,
        IReadOnlyCollection<(int, int)> clicked)
    {
        var g = group;
        var vm = PlanInsertPalette.ViewModel;
        if (vm is null) return false;
        vm.SelectRouteForGroup(g);
        // Receivers are indexed by Id; if an Id appears more than once, the first model wins.
        var models = vm.Main.Receivers.Select(r => r.Model)
            .GroupBy(r => r.Id).ToDictionary(gr => gr.Key, gr => gr.First());

        // Приемники, занятые другой группой: их кабели после перераспределения перерисовываются
        var takenIds = clicked.Select(c => c.Item1).Distinct()
            .Where(id => models.TryGetValue(id, out var r) && r.PanelGroup != null
                                                           && !ReferenceEquals(r.PanelGroup, g))
            .ToDictionary(id => id, id => models[id].PanelGroup!.Id);

        // Each receiver counts as at least one unit, so quantities 0 and 3 give a total of 4. The
        // result reports a change only if this total differs after redistribution.
        int totalBefore = g.Receivers.Sum(r => System.Math.Max(1, r.Quantity));
        vm.RedistributeClicked(g, clicked.Select(c => (c.Item1, c.Item2)));
        bool distributed = g.Receivers.Sum(r => System.Math.Max(1, r.Quantity)) != totalBefore;
        // Only receivers that really moved from another group into this one count as reassigned;
        // their old group id is kept as the dictionary value.
        var reassigned = takenIds.Where(kv => g.Receivers.Any(r => r.Id == kv.Key)).ToList();
        var doc = AcadApp.Core.Application.DocumentManager.MdiActiveDocument;
        if (reassigned.Count > 0 && doc is not null)
        {
            try
            {
                var db = doc.Database;
                // The trim margin is 0.5% of the model units per paper millimetre, with a floor of
                // 0.4, converted by the drawing unit scale. At 100 units per mm it is max(0.4,
                // 0.5) = 0.5 before the division.
                double excess = System.Math.Max(0.4, 0.005 * DrawingScale.ModelUnitsPerPaperMm(db)) / PlanRouteBuilder.GetDrawingUnitScale(db);
                var numberOf = EntityStyler.BuildGroupNumberMap(vm.Main.Panels.Select(p => p.Model));
                var splices = TransientOverlay.CollectSymbols(db);
                int moved = 0;
                // Trimming runs once per former group, passing only the symbols whose first item
                // matches one of that group's reassigned receiver ids.
                using (doc.LockDocument())
                    foreach (var grp in reassigned.GroupBy(r => r.Value))
                        moved += RouteTrimmer.TrimRoutes(db, grp.Key,
                            splices.Where(s => grp.Any(r => r.Key == s.Item1))
                                .Select(s => s.Item3).ToList(), excess, numberOf);
                if (moved > 0) doc.Editor.WriteMessage($"\nMoved {moved} cables to the redistributed receivers.");

                // Щит маршрута берём по данным вкладки, иначе щит группы
                Panel? panel = vm.RoutePanel?.Model ?? g.Panel;
                // After trimming, the full rebuild redraws the routes and labels of the current
                // panel.
                if (panel is not null) RouteGroupsForPanelCore(panel);
            }
            catch (System.Exception ex)
            {
                // Redraw failures are logged only; the method still returns whether the receiver
                // count changed.
                Elrotia.WPF.Dbg.Error(Strings.Dbg_EarlyReassignRedraw, ex);
            }
        }

        // This result reflects the view-model redistribution alone, not whether any cables were
        // trimmed or redrawn.
        return distributed;
    }

    /// <summary>Обновить маршруты открытого щита, иначе перекрасить кабели всех щитов проекта</summary>
    public static void RefreshRoutes(AcadApp.Document doc)
    {
        if (ElrotiaPlugin.CoreConsole) return;
        RefreshRoutesCore();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RefreshRoutesCore()
    {
        var panel = PlanInsertPalette.ViewModel?.RoutePanel?.Model;
        // When a panel is open on the route tab, a full rebuild already recolors every cable, so
        // the fallback below is skipped.
        if (panel is not null) { RouteGroupsForPanelCore(panel); return; }

        var doc = AcadApp.Core.Application.DocumentManager.MdiActiveDocument;
        // Without an open route panel, only recoloring runs, and only while a project is active.
        if (doc is null || PaletteCommands.CurrentVm is not { HasActiveProject: true } vm) return;
        try { using (doc.LockDocument())
                EntityStyler.ApplyStylesToCurves(doc.Database, vm.Panels.Select(p => p.Model)); }
        catch (System.Exception ex)
        {
            Elrotia.WPF.Dbg.Error(Strings.Dbg_FullRecolorFailed, ex);
        }
    }

    #endregion
}
