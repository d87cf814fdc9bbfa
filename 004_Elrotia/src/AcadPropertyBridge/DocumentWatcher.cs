using Autodesk.AutoCAD.ApplicationServices;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Plan;

namespace AcadPropertyBridge;

/// <summary>Keeps the palette's plan status (receivers on the plan, remarks) in step with the active drawing.</summary>
internal static class DocumentWatcher
{
    private static bool _started;

    /// <summary>Refreshes the status whenever another drawing becomes active (once per session).</summary>
    public static void Initialize()
    {
        if (_started) return;
        _started = true;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += (_, e) => RefreshPlanStatus(e.Document);
        RefreshPlanStatus(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
    }

    /// <summary>Checks the plan marks of the drawing against the project's receivers.</summary>
    public static PlanCheckResult CheckPlan(Document doc, PlanSnapshot snapshot)
    {
        var result = PlanLinker.Check(snapshot.Receivers, PlanReader.Read(doc.Database).Marks);
        snapshot.Vm?.SetPlanStatus(result.Placed, result.Issues.Count);
        return result;
    }

    /// <summary>Puts the plan check of the drawing into the palette's status line (when the palette has a project).</summary>
    public static void RefreshPlanStatus(Document? doc)
    {
        if (doc == null || PlanSnapshot.ActiveVmFor(doc.Database) is not { } vm) return;
        try
        {
            var result = PlanLinker.Check(vm.Receivers.Select(r => r.Model), PlanReader.Read(doc.Database).Marks);
            vm.SetPlanStatus(result.Placed, result.Issues.Count);
        }
        catch (System.Exception ex) { Elrotia.WPF.Dbg.Error("сверка плана", ex); }
    }
}
