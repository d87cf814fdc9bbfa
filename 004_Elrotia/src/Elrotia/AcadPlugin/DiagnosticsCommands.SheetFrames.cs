/*
 * Runs EL_DIAG_P246, which prompts for a mode word and runs one sheet-frame diagnostic. The modes
 * dump the dynamic properties of the first scanned sheet block, set the ФОРМАТ attributes on known
 * sheet blocks to "№", list the six model-space entities reaching furthest right, or apply the A3
 * format to drawing frames. Any other input, including a cancelled prompt that yields an empty
 * string, builds synthetic laying-table rows and passes them to LayingCommands.Run twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Obvovio.Acad.Sheets;

namespace Elrotia.AcadPlugin;

public partial class DiagnosticsCommands
{
    [CommandMethod("EL_DIAG_P246")]
    public void DiagP246()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        var editor = doc.Editor;

        var mode = editor.GetString("\nEL_DIAG_P246 [attdump/fixupg/findtxt/stamps/unblock]: ");
        var sel = mode.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK
            ? mode.StringResult
            : "";

        if (sel == "attdump")
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            // Only the first block found by SheetDrawing.Scan is examined. Nothing is printed when
            // there is none or when it is not a dynamic block.
            var block = SheetDrawing.Scan(db).FirstOrDefault();
            if (block != null)
            {
                var br = tr.GetObject(block.Id, OpenMode.ForRead) as BlockReference;
                if (br != null && br.IsDynamicBlock)
                {
                    // GetAllowedValues may give null, so it is replaced by an empty array, and
                    // each allowed value is joined with '|'.
                    foreach (DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection)
                        editor.WriteMessage(
                            $"\n  DYN {p.PropertyName} = '{p.Value}' allowed=[{string.Join("|", p.GetAllowedValues()?.Select(v => v?.ToString()) ?? Array.Empty<string>())}");
                }
            }
            tr.Commit();
            editor.WriteMessage("\nattdump done");
            return;
        }

        if (sel == "fixupg")
        {
            int done = 0;
            // A full transaction is used because matching attributes are upgraded and rewritten.
            using var tr = db.TransactionManager.StartTransaction();
            foreach (var b in SheetDrawing.Scan(db).Where(SheetFrameBlock.IsKnownSheetBlock))
            {
                var br = tr.GetObject(b.Id, OpenMode.ForRead) as BlockReference;
                if (br == null) continue;
                foreach (ObjectId id in br.AttributeCollection)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not AttributeReference ar) continue;
                    // The tag comparison ignores case. Every matching attribute on every known
                    // sheet block is rewritten and counted.
                    if (!string.Equals(ar.Tag, "ФОРМАТ", StringComparison.OrdinalIgnoreCase)) continue;
                    ar.UpgradeOpen();
                    ar.TextString = "№";
                    done++;
                }
            }
            tr.Commit();
            editor.WriteMessage($"\nЗаменено атрибутов: {done}");
            return;
        }

        if (sel == "findtxt")
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var hits = new List<(double x, string info)>();
            foreach (ObjectId id in ms)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
                // Reading GeometricExtents can throw for some entities, and those are skipped
                // silently.
                try
                {
                    var ext = ent.GeometricExtents;
                    var cx = ext.MaxPoint.X;
                    // For a dynamic block, the name comes from DynamicBlockTableRecord, so the
                    // definition name is shown instead of the block's own record.
                    var label = ent is BlockReference brr2
                        ? ((BlockTableRecord)tr.GetObject(brr2.IsDynamicBlock ? brr2.DynamicBlockTableRecord : brr2.BlockTableRecord, OpenMode.ForRead)).Name
                        : "";
                    var txt = ent is MText mt ? $"MT w={mt.Width:F0} '{mt.Text}'" :
                              ent is DBText dt ? $" '{dt.TextString}'" : "";
                    hits.Add((cx, $"{ent.GetType().Name}|{label}|L={ent.Layer}|[{ext.MinPoint.X:F0},{ext.MinPoint.Y:F0}]-[{ext.MaxPoint.X:F0},{ext.MaxPoint.Y:F0}]|{txt}"));
                }
                catch { }
            }
            tr.Commit();
            // Entities are sorted by the X of their right edge, largest first, and only the top
            // six are printed.
            foreach (var h in hits.OrderByDescending(h => h.x).Take(6))
                editor.WriteMessage($"\n  RIGHT {h.info}");
            editor.WriteMessage("\nfindtxt done");
            return;
        }

        if (sel == "snaptest")
        {
            // First throws when no format is named "A3".
            var format = Obvovio.Core.Sheets.SheetFormats.All.First((Obvovio.Core.Sheets.SheetFormat f) => f.Name == "A3");
            var pass = 0;
            using var tr = db.TransactionManager.StartTransaction();
            foreach (var b in SheetDrawing.Scan(db).Where(SheetFrameBlock.IsDrawingFrame))
            {
                // Frames are opened for write directly, and a frame is counted only when SetFormat
                // returns true.
                var br = tr.GetObject(b.Id, OpenMode.ForWrite) as BlockReference;
                if (br != null && SheetFrameBlock.SetFormat(br, format))
                {
                    pass++;
                }
            }
            tr.Commit();
            editor.WriteMessage($"\nsnaptest: применено к рамкам: {pass}");
            return;
        }

        var groups = new List<Row>();
        var rows = new List<ConduitRow>();
        // Six groups are built, each with a total row and nine cable rows, giving 60 rows. Each
        // group also gets a conduit total row with a long note and eight conduit rows, giving 54
        // rows. Separately, 40 group rows are generated.
        for (int g = 0; g < 6; g++)
        {
            groups.Add(new Row { Method = $"G{g + 1}", Key = "", Length = $"{100 + g}м", Share = "?", Total = true });
            for (int r = 0; r < 9; r++)
            {
                groups.Add(new Row { Cable = $"rowv{1.5 + r}", Length = $"{10 + r}м" });
            }

            rows.Add(new ConduitRow { Size = $"TR{16 + 4 * g}G{g}", Length = "", Total = true, Note = "длинный текст, который не помещается в ячейке конкорда и должен переноситься или обрезаться аккуратно" });
            for (int r = 0; r < 8; r++)
            {
                rows.Add(new ConduitRow { Size = "PR20", Method = "C", Length = "12м", Cables = "3*2.5", Fill = "70%" });
            }
        }
        var allGroups = Enumerable.Range(1, 40).Select(g => new GroupRow { Number = g, CableMark = $"G{g}", Length = $"{g * 10}м" }).ToList();

        const string ln = "123";
        // The same data is passed to LayingCommands.Run twice, with the second argument 0 and then
        // 2.
        LayingCommands.Run(doc, 0, ln, "main", groups, allGroups, rows, "■ MainNetwork ■");
        LayingCommands.Run(doc, 2, ln, "main", groups, allGroups, rows, "■ MainNetwork ■");
    }
}
