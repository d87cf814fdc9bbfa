using System;
using System.Collections.Generic;
using System.Linq;
using AcadPropertyBridge;
using App.Transactions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.WPF.ViewModels;
using Elrotia.WPF.Views;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elrotia.AcadPlugin;

/// <summary>
/// EL_EP_DEFINE — defines a receiver on SELECTED prospect objects: the dialog collects the
/// receiver, and the label is placed + linked in one step.
/// Repeatable — a further round asks again so more prospects can be defined.
/// </summary>
public class EpDefine
{
    /// <summary>True → the object carries an Elrotia XDATA tag or a plan link.</summary>
    internal static bool HasElrotiaData(Entity e)
    {
        foreach (var app in new[] { ElrotiaRegApps.Prospect, ElrotiaRegApps.Elrotia, ElrotiaRegApps.Symbol, ElrotiaRegApps.Label, ElrotiaRegApps.Gct })
            using (var x = e.GetXDataForApplication(app)) if (x is not null) return true;
        return LeaderLayout.IsPlanObject(e);
    }

    [CommandMethod("EL_EP_DEFINE", CommandFlags.UsePickSet | CommandFlags.Redraw)]
    public void Define()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        var ed  = doc.Editor;
        var db  = doc.Database;
        var vm  = PaletteCommands.CurrentVm;
        if (vm is null || !vm.HasActiveProject)
        {
            ed.WriteMessage(EpCommandTexts.EP_DF_NoProject);
            return; // ← no project open
        }

        var defined = 0;
        var first   = true;

        while (true)
        {
            // Round 0: implied selection first (select-then-run flow); later rounds and a bare
            // start: ask for prospects. Empty (incl. cancel) finishes.
            PromptSelectionResult sel;
            if (first && ed.SelectImplied() is { Status: PromptStatus.OK } implied)
            {
                sel = implied; ed.SetImpliedSelection(Array.Empty<ObjectId>());
            }
            else using (PaletteCommands.SuppressPalettes())
                sel = ed.GetSelection(new PromptSelectionOptions
                {
                    MessageForAdding = defined == 0 ? EpCommandTexts.EP_DF_Prompt : EpCommandTexts.EP_DF_PromptMore,
                });
            first = false;
            if (sel.Status != PromptStatus.OK) break;

            var prospects = new List<ObjectId>();
            Extents3d? bounds = null;
            using (var otr = db.TransactionManager.StartOpenCloseTransaction())
            using (TransactionScopes.CreateCommitScope(otr))
            {
                foreach (var oid in sel.Value.GetObjectIds())
                {
                    if (otr.GetObject(oid, OpenMode.ForRead) is not Autodesk.AutoCAD.DatabaseServices.Entity e
                        || HasElrotiaData(e)) continue;          // skip anything already planned
                    prospects.Add(oid);
                    try { var g = e.GeometricExtents; bounds = bounds is { } b ? Extents(b, g) : g; } catch { /* degenerate */ }
                }
                otr.Commit();
            }

            if (prospects.Count == 0 || bounds is null)
            {
                ed.WriteMessage(EpCommandTexts.EP_DF_NoProspect);
                continue; // selection without prospects → keep asking
            }

            Extents3d Extents(Extents3d a, Extents3d c)
            { var x = a; x.AddExtents(c); return x; }

            // Label position: the selection's centre by default, or a point the user picks.
            var b0 = bounds.Value;
            var pLabel = new Point3d((b0.MinPoint.X + b0.MaxPoint.X) / 2, (b0.MinPoint.Y + b0.MaxPoint.Y) / 2, 0);
            using (PaletteCommands.SuppressPalettes())
            {
                var pr = ed.GetPoint(new PromptPointOptions(EpCommandTexts.EP_DF_LabelPt) { AllowNone = true });
                if (pr.Status == PromptStatus.OK) pLabel = new Point3d(pr.Value.X, pr.Value.Y, 0);
                else if (pr.Status != PromptStatus.None) { ed.WriteMessage(EpCommandTexts.EP_DF_Cancel); break; /* Esc — abort the round */ }
            }

            var dlg = new AddReceiverDialog(isThreePhase: false, vm.AddBaseIsProduction, vm.ProjectIndustry)
            {
                // Positions already used by other receivers.
                TakenPositions = vm.Receivers.Where(r => !string.IsNullOrWhiteSpace(r.Model.Position)).Select(r => r.Model.Position).ToArray(),
            };
            dlg.SetDefineFromPlan(EpCommandTexts.EP_DF_Defining(prospects.Count));
            if (ElrotiaPlugin.ShowAskDialog(dlg) != true || dlg.Result is null) { ed.WriteMessage(EpCommandTexts.EP_DF_Cancel); break; }

            vm.AddReceiver(dlg.Result, openPanelDialogOnPanelNeeded: false);
            var rec = vm.LastAddedReceivers![0];
            DrawingScale.DefineFromProspect(db, prospects, pLabel, rec);
            defined++;
            ed.WriteMessage($"{EpCommandTexts.EP_DF_Defined1} [{PlanLinker.PositionOf(rec)}] {rec.Name} ({rec.PowerKw:0.#} kW){EpCommandTexts.EP_DF_Defined2}{(dlg.BaseNote is { } bn ? "  — " + bn : "")}");
        }

        if (defined > 0) { DocumentWatcher.RefreshPlanStatus(doc); PlanInsertPalette.RefreshOnDocumentChange(doc); }
        ed.WriteMessage($"{EpCommandTexts.EP_DF_Total1}{defined}{EpCommandTexts.EP_DF_Total2}");
    }
}
