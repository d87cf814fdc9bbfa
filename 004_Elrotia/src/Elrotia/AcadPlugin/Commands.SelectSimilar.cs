/*
 * Two AutoCAD commands replace the current selection with model-space objects related to the block
 * references the user picks. Execute first collects the first value of the tag pair read from each
 * picked block reference. Position mode keeps just those ids. Group mode takes a plan snapshot and
 * widens them to every receiver in any group containing one of them, and also matches curves
 * tagged with those groups. A second transaction scans model space for matches, and a message
 * reports the block and wire counts.
 */
using System.Collections.Generic;
using System.Linq;
using AcadPropertyBridge;
using App.Transactions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Models;
using Resources2 = Resources;

namespace Elrotia.AcadPlugin
{
    public class SelectSimilarCommands
    {
        [CommandMethod("EL_SEL_GROUP", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public void SelectGroup() => Execute(byGroup: true);

        [CommandMethod("EL_SEL_POS", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public void SelectPosition() => Execute(byGroup: false);

        private static void Execute(bool byGroup)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // An existing pick set is used when there is one; otherwise the user is prompted, and
            // a cancelled prompt ends the command.
            PromptSelectionResult sel = ed.SelectImplied();
            if (sel.Status != PromptStatus.OK)
                sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = Resources2.StringTable.SelectFirstBlock() });
            if (sel.Status != PromptStatus.OK) return;

            // A set, so picking several blocks with the same tag adds it once; entities that are
            // not tagged block references add nothing.
            HashSet<int> rids = new HashSet<int>();
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            using (TransactionScopes.CreateCommitScope(tr))
            {
                foreach (ObjectId id in sel.Value.GetObjectIds())
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is BlockReference br)
                    {
                        var tags = PlanReader.ReadPairXData(br);
                        if (tags != null) rids.Add(tags.Value.Item1);
                    }
                }
                tr.Commit();
            }
            // With no tagged block picked, the command stops here and skips the model-space scan.
            if (rids.Count == 0)
            {
                ed.WriteMessage(Resources2.StringTable.SelectFirst());
                return;
            }

            // In position mode this stays the picked ids and groupWires stays empty, so only block
            // references can match.
            HashSet<int> circuits = rids;
            HashSet<int> groupWires = new HashSet<int>();
            string label = Resources2.StringTable.BlocksFound() + rids.Count;

            if (byGroup)
            {
                // A null snapshot ends the command without a message.
                var panels = PlanSnapshot.Capture(ed);
                if (panels == null) return;
                var matched = panels.Panels
                    .SelectMany(p => p.Groups)
                    .Where(g => g.Receivers.Any(r => rids.Contains(r.Id)))
                    .ToList();
                if (matched.Count == 0)
                {
                    ed.WriteMessage(Resources2.StringTable.NoReceiversFound());
                    return;
                }
                // For example, picking the block tagged 5, in a group whose receivers are 5, 6 and
                // 7, selects the blocks tagged 5, 6 and 7 and the curves tagged with that group's
                // id.
                groupWires   = new HashSet<int>(matched.Select(g => g.Id));
                circuits     = new HashSet<int>(matched.SelectMany(g => g.Receivers.Select(r => r.Id)));
                label        = string.Join(Resources2.StringTable.StringAt216(), matched.Select(g => Resources2.StringTable.Group() + g.GroupNumber));
            }

            var toSelect = new List<ObjectId>();
            int wireCount = 0;

            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            using (TransactionScopes.CreateCommitScope(tr))
            {
                var mSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in mSpace)
                {
                    var obj = tr.GetObject(id, OpenMode.ForRead);
                    if (obj is BlockReference br)
                    {
                        var tags = PlanReader.ReadPairXData(br);
                        if (tags != null && circuits.Contains(tags.Value.Item1))
                        {
                            toSelect.Add(id);
                            // Skipping the curve check keeps a matched block from also being
                            // counted as a wire.
                            continue;
                        }
                    }
                    // A curve matches when any id read from it belongs to a matched group, and
                    // only in group mode.
                    if (byGroup && obj is Curve curve
                        && RouteCommands.ReadBoxIds(curve).Any(t => groupWires.Contains(t)))
                    {
                        toSelect.Add(id);
                        wireCount++;
                    }
                }
                tr.Commit();
            }

            ed.SetImpliedSelection(toSelect.ToArray());
            // The block count is the total minus the wires, and the wire part of the message is
            // added only when at least one wire matched.
            ed.WriteMessage(Resources2.StringTable.Selected() + label + Resources2.StringTable.Parentheses1() + (toSelect.Count - wireCount)
                + (wireCount > 0 ? Resources2.StringTable.Parentheses2() + wireCount : Resources2.StringTable.StringAt23()) + Resources2.StringTable.CachedString380());
        }
    }
}
