/*
 * Runs a command on exactly one preselected object. If the object is a leader, the command follows
 * its XData link to the referenced block and reads that block instead. The block's XData then
 * gives either a panel id or a receiver id. Outside the core console, the command selects that
 * panel or receiver in the palette. It shows the palette for the whole document when no id was
 * found or the selection did not succeed.
 */
using AcadPropertyBridge;
using App.Transactions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Свойства объекта: по выбранному блоку открывает щит или приёмник в палитре.
/// </summary>
public class ObjectPropsCommands
{
    [CommandMethod("EL_PROPS", CommandFlags.UsePickSet)]
    public void Props()
    {
        Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;

        Editor ed = doc.Editor;
        PromptSelectionResult sel = ed.SelectImplied();
        // Only the implied selection is read, which the UsePickSet flag allows. An empty pick set,
        // a cancelled one or more than one object prints the hint and stops.
        if (sel.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK || sel.Value.Count != 1)
        {
            ed.WriteMessage(ElrotiaStrings.Pick1Object);
            return;
        }

        int? panelId = null, receiverId = null;
        using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            DBObject obj = tr.GetObject(sel.Value.GetObjectIds()[0], OpenMode.ForRead);
            // Выноска — берём блок, на который она ссылается.
            if (LeaderLayout.IsLeader(obj) && LeaderLayout.ReadXDataLink(obj) is { } key
                && doc.Database.TryGetObjectId(new Autodesk.AutoCAD.DatabaseServices.Handle(key.Item1), out ObjectId head)
                && !head.IsErased)
                obj = tr.GetObject(head, OpenMode.ForRead);

            // At this point obj is either the picked object or the block the leader links to. Any
            // object that is not a block reference leaves both ids null.
            if (obj is BlockReference block)
            {
                (int, int)? pos = PlanReader.ReadPairXData(block);
                // When pair XData exists, the object is treated as a panel and only the pair's
                // first item is used. Otherwise the single int, which may be null, becomes the
                // receiver id.
                if (pos is { } assignment) panelId = assignment.Item1;
                else receiverId = PlanReader.ReadIntXData(block);
            }
            tr.Commit();
        }

        // Under the core console the command ends after reading, with no palette call.
        if (ElrotiaPlugin.CoreConsole) return;
        // The fallback runs in two cases: when neither id was read, and when SelectReceiverOrPanel
        // returns false.
        if ((panelId is null && receiverId is null) || !ObvovioPalette.SelectReceiverOrPanel(panelId, receiverId))
            ObvovioPalette.ShowForDocument(doc);
    }
}
