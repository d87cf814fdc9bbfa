/*
 * Picks the project a plan check runs against: the palette's view model when it holds an active
 * project, else a project file named by an environment variable, else nothing, with a message to
 * the user. Capture copies the chosen source into lists and also writes its route settings into
 * PlanLinker.LabelRoutes, so each capture changes that shared value. Describe turns a check result
 * into the summary line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.WPF.ViewModels;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadPropertyBridge;

/// <summary>
/// Источник сверки листа: активный проект палитры или сохранённый файл проекта.
/// </summary>
internal sealed class PlanSnapshot
{
    /// <summary>Активный проект; null, когда источником служит файл проекта.</summary>
    public MainViewModel? Vm { get; private init; }
    /// <summary>Основной шкаф выбранных линий; null — нет ни одной.</summary>
    public Panel? SelectedPanel { get; private init; }
    /// <summary>Шкаф, выбранный в палитре; перекрывает автопоиск.</summary>
    public Panel? RequestPanel { get; private init; }

    public IReadOnlyList<ElectricalReceiver> Receivers { get; private init; } = Array.Empty<ElectricalReceiver>();
    public IReadOnlyList<Panel> Panels { get; private init; } = Array.Empty<Panel>();
    /// <summary>Линии, по которым идёт сверка.</summary>
    public IReadOnlyList<ElectricalReceiver> Selected { get; private init; } = Array.Empty<ElectricalReceiver>();
    /// <summary>Правила маршрута.</summary>
    public RouteSettings Routes { get; private init; } =
        new RouteSettings(2d, 1.5, 0.5, 3d, 1.5, 0d, 0.2, 0.4, 0.6, 0.15, 0.3, 0.3, 1d, 1.5, 2d, 10d, true);

    /// <summary>Источник проверки: палитра AutoCAD или сохраненный файл проекта.</summary>
    public static PlanSnapshot? Capture(Editor ed)
    {
        // A pending request overrides the selection, but only in the view model branch.
        var request = PlanChangeRequest.TakePending();
        // The palette view is created only outside the core console and only when the active
        // drawing already stores a project.
        var vm = PaletteCommands.CurrentVm ?? (ElrotiaPlugin.CoreConsole ? null
            : AcadApp.DocumentManager.MdiActiveDocument?.Database is { } open && ProjectStorage.HasProject(open)
                ? CurrentVm()
                : null);
        if (vm is { HasActiveProject: true })
        {
            // RequestPanel stays null unless a request supplied a panel, while SelectedPanel falls
            // back to the palette's choice.
            return new PlanSnapshot
            {
                Vm = vm,
                Receivers = vm.Receivers.Select(r => r.Model).ToList(),
                Panels = vm.Panels.Select(p => p.Model).ToList(),
                Selected = request?.Receivers ?? vm.SelectedReceiverModels,
                SelectedPanel = request?.Panel ?? vm.SelectedPanel?.Model,
                RequestPanel = request?.Panel,
                Routes = PlanLinker.LabelRoutes = vm.RouteSettings,
            };
        }
        // In the file branch every receiver in the project is checked and any request is not
        // applied.
        var path = Environment.GetEnvironmentVariable(global::Resources.StringTable.oR());
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            var project = ProjectService.LoadProject(path);
            return new PlanSnapshot
            {
                Receivers = project.Receivers.ToList(),
                Panels = project.Panels.ToList(),
                Selected = project.Receivers.ToList(),
                SelectedPanel = ProjectService.FindActivePanel(project),
                Routes = PlanLinker.LabelRoutes = project.Routes,
            };
        }
        ed.WriteMessage("\nЭлектрик: нет проекта — откройте палитру «Электрик» или файл проекта \"" +
            global::Resources.StringTable.oR() + "\".");
        return null;
    }

    /// <summary>Источник сверки для обработчиков документа до показа палитры.</summary>
    internal static MainViewModel? ActiveVmFor(Database db)
    {
        // Unlike Capture, this checks the core console first, so an existing view model is ignored
        // there too.
        if (ElrotiaPlugin.CoreConsole) return null;
        var vm = PaletteCommands.CurrentVm;
        if (vm is null && ProjectStorage.HasProject(db))
            vm = CurrentVm();
        return vm is { HasActiveProject: true } ? vm : null;
    }

    /// <summary>
    /// NoInlining keeps the view creation in its own method body, which is compiled only when it is
    /// called.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static MainViewModel? CurrentVm()
    {
        PaletteCommands.EnsureMainView();
        return PaletteCommands.CurrentVm;
    }

    /// <summary>Строка итога: размещено линий из требуемых и число проблем.</summary>
    public string Describe(PlanCheckResult res, int? epCount = default)
    {
        // Each receiver needs at least one line and is credited no more than it needs: quantity 0
        // needs 1, and quantity 3 with 5 placed adds 3.
        var req = Receivers.Sum(r => Math.Max(1, r.Quantity));
        var placed = Receivers.Sum(r => Math.Min(res.Placed.TryGetValue(r.Id, out var n) ? n : 0, Math.Max(1, r.Quantity)));
        // A given count replaces the result's issue count; zero drops the suffix.
        var issues = epCount ?? res.Issues.Count;
        return $"Линий {placed} из {req}" + (issues > 0 ? $" · проблемы {issues}" : "");
    }
}
