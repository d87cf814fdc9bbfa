using System;
using System.Collections.Generic;
using System.Linq;
using AcadPropertyBridge;
using App.Transactions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Plan;
using Elrotia.WPF;
using Elrotia.WPF.ViewModels;
using Elrotia.WPF.Views;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elrotia.AcadPlugin;

/// <summary>
/// EL_EP_CONNECTION — assigns the selected plan receivers to a circuit: select the receivers,
/// choose the connection in the dialog, and the drawing is updated in place.
/// </summary>
public class EpConnectionCommand
{
    [CommandMethod("EL_EP_CONNECTION", CommandFlags.UsePickSet | CommandFlags.Redraw)]
    public void Connection()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        var ed  = doc.Editor;
        var db  = doc.Database;
        var vm  = PaletteCommands.CurrentVm;
        if (vm is null || !vm.HasActiveProject)
        {
            Ask.Choice(EpCommandTexts.EP_CN_NoProject, EpCommandTexts.EP_CN_NoProjectQ, EpCommandTexts.EP_SP_Ok);
            return; // ← no project open
        }

        // 1) Which receivers? the implied selection first, otherwise ask for some. Keep the
        //    DB-receiver ids of the selected ones.
        PromptSelectionResult sel = ed.SelectImplied();
        if (sel.Status != PromptStatus.OK || sel.Value.Count == 0)
            using (PaletteCommands.SuppressPalettes())
                sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = EpCommandTexts.EP_CN_SelectReceivers });

        if (sel.Status != PromptStatus.OK)
            return; // ← cancelled
        var ids = new HashSet<int>();
        using (var otr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(otr))
        {
            foreach (var oid in sel.Value.GetObjectIds())
            {
                var obj = otr.GetObject(oid, OpenMode.ForRead);
                // A plan object may only carry a link to its receiver block — resolve it over
                // that handle first.
                if (LeaderLayout.IsPlanObject(obj)
                    && LeaderLayout.ReadXDataLink(obj) is { } ovLink
                    && db.TryGetObjectId(new Handle(ovLink.Item1), out var ovOid) && !ovOid.IsErased)
                    obj = otr.GetObject(ovOid, OpenMode.ForRead);
                if (obj is BlockReference r && PlanReader.ReadPairXData(r) is { } tag)
                    ids.Add(tag.Item1);
            }
            otr.Commit();
        }
        var matched = vm.Receivers.Where(b => ids.Contains(b.Model.Id)).ToList();
        if (matched.Count == 0)
        {
            Ask.Choice(EpCommandTexts.EP_CN_NoProject, EpCommandTexts.EP_CN_None, EpCommandTexts.EP_SP_Ok);
            return; // ← selection holds no project receivers
        }

        // 2) …then which circuit(s) — the same dialog, pre-filled; Apply changes the params.
        var params_ = new EpConnectionDialog(matched.Select(b => b.Model).ToList());
        if (ElrotiaPlugin.ShowAskDialog(params_) != true)
            return; // ← cancelled

        vm.PushUndoSnapshot();
        foreach (var rvm in matched)
            params_.Apply(rvm.Model);
        var gctIds = vm.EnsureSocketRcd(matched.Select(b => b.Model));
        vm.IsDirty = true;

        var n = 0;
        try
        {
            n = DrawingScale.Attach(db,
                vm.Receivers.Select(b => b.Model).ToList(),
                vm.Panels.Select(p => p.Model).ToList());
        }
        catch (System.Exception ex)
        {
            Dbg.Error(EpCommandTexts.EP_CN_AttachErr, ex);
        }

        // Let the plan status and the insert palette pick up the change.
        DocumentWatcher.RefreshPlanStatus(doc);
        PlanInsertPalette.RefreshOnDocumentChange(doc);

        ed.SetImpliedSelection(Array.Empty<ObjectId>());
        var sym = PlanLinker.SymbolFor(matched[0].Model);
        ed.WriteMessage($"{EpCommandTexts.EP_CN_Done1}{matched.Count}{EpCommandTexts.EP_CN_Done2}{PlanLinker.Text(matched[0].Model.Connection)}{EpCommandTexts.EP_CN_Done3}{PlanLinker.Text(sym)}{EpCommandTexts.EP_CN_Done4}{n}{EpCommandTexts.EP_CN_Done5}");
        if (gctIds.Count > 0)
            vm.StatusText = EpCommandTexts.EP_CN_GctEnsured + string.Join(EpCommandTexts.EP_CN_Sep, gctIds) + EpCommandTexts.EP_CN_GctWhere;
    }
}
