/*
 * These diagnostic commands print drawing contents to the command line and run an optional
 * sheet-placement scenario driven by environment variables. EL_TABLES_DUMP prints each model-space
 * table row by row. When EL_TABLES_EXPLODE is "1", it also replaces each table with its exploded
 * entities. EL_SHEETS_SCENARIO may call SheetLayouts.FromModel, and it may insert a generated
 * title block with filled attributes and pass that reference to SheetFrameBlock.Replace.
 * EL_BLOCKDUMP lists each block reference with its definition, dynamic properties, attributes and
 * entity-type counts. AddTagAttribute adds an EL_SHEET_TITLE_MT attribute definition styled after
 * the existing EL_SHEET_NAME one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Obvovio.Acad.Sheets;

namespace Elrotia.AcadPlugin;

public partial class DiagnosticsCommands
{
    [CommandMethod("EL_TABLES_DUMP")]
    public void TablesDump()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        Editor ed = doc.Editor;
        // Only the exact value "1" enables exploding; an unset or different value leaves every
        // table in place.
        bool doExplode = System.Environment.GetEnvironmentVariable("EL_TABLES_EXPLODE") == "1";
        using Transaction tr = db.TransactionManager.StartTransaction();
        // Model space is opened for write because exploded entities may be appended to it inside
        // the loop.
        var ms = (BlockTableRecord)tr.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        int idx = 0;
        // The ids are copied to a list first, so appending exploded entities does not change the
        // collection being enumerated.
        foreach (ObjectId id in ms.Cast<ObjectId>().ToList())
        {
            var t = tr.GetObject(id, OpenMode.ForRead) as Table;
            if (t == null) continue;
            // idx counts tables only, so "TABLE #1" is the first table found, not the first
            // entity.
            idx++;
            ed.WriteMessage($"\n=== TABLE #{idx}  layer=[{t.Layer}]  rows={t.Rows.Count}  cols={t.Columns.Count}  insert=({t.Position.X:F1},{t.Position.Y:F1})");
            for (int r = 0; r < t.Rows.Count; r++)
            {
                var cells = new List<string>();
                for (int c = 0; c < t.Columns.Count; c++)
                {
                    string txt;
                    // Line breaks become " / " so each row prints on one line, and null text
                    // becomes empty; any exception from a cell prints "<ERR>" instead of aborting
                    // the dump.
                    try { txt = (t.Cells[r, c].GetTextString(FormatOption.None) ?? "").Replace("\n", " / ").Replace("\r", ""); }
                    catch { txt = "<ERR>"; }
                    cells.Add(txt.Trim());
                }
                ed.WriteMessage($"\n  TABLE#{idx}  R{r}: " + string.Join(" | ", cells));
            }

            // EXPLODE variant: pull the table's rendered content into the drawing and erase the table.
            if (doExplode)
            {
                var col = new DBObjectCollection();
                // Explode fills col with new entities that are not yet in the database, so each
                // must be appended and registered with the transaction to persist.
                t.Explode(col);
                foreach (DBObject db0 in col)
                {
                    // Exploded objects that are not entities are not added to the drawing.
                    if (db0 is Entity e)
                    {
                        ms.AppendEntity(e);
                        tr.AddNewlyCreatedDBObject(e, true);
                    }
                }
                // The table was opened for read, so it must be upgraded before Erase can run.
                t.UpgradeOpen();
                t.Erase();
            }
        }
        // Without Commit, disposing the transaction would roll back the appended entities and the
        // erased tables.
        tr.Commit();
        ed.WriteMessage($"\nTotal TABLE entities: {idx}");
    }

    [CommandMethod("EL_SHEETS_SCENARIO")]
    public void SheetsScenario()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        Editor ed = doc.Editor;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Parses a comma-separated list in invariant culture, so "10.5, 20" gives [10.5, 20]; a
        // malformed number throws and ends the command.
        double[] Floats(string s) => s.Split(',').Select(x => double.Parse(x.Trim(), inv)).ToArray();
        // EL_SHEET_PLACE has the form "x1,y1,x2,y2|kind"; when unset, spec is [""], so the
        // FromModel step is skipped.
        string[] spec = (System.Environment.GetEnvironmentVariable("EL_SHEET_PLACE") ?? "")
            .Split('|');
        // FromModel(): one way "model click -> sheet placement" (Obvovio.Acad.Sheets)
        if (spec[0].Length > 0)
        {
            // At least four numbers are needed; fewer cause an index exception on f[2] or f[3].
            double[] f = Floats(spec[0]);
            var fm = SheetLayouts.FromModel(db,
                new Autodesk.AutoCAD.Geometry.Point3d(f[0], f[1], 0),
                new Autodesk.AutoCAD.Geometry.Point3d(f[2], f[3], 0),
                spec.Length > 1 ? spec[1] : Elrotia.Domain.Sheets.SheetNotes.KindLighting);
            // The layout name is shown only on success, and the report text is appended in both
            // cases.
            ed.WriteMessage("\n[FromModel] " + (fm.Ok ? "ok - layout " + fm.Layout : "") + fm.Report);
        }

        // EL_SHEET_INSERT holds the insertion point as "x,y"; when it is empty, the whole insert
        // step is skipped.
        string insSpec = System.Environment.GetEnvironmentVariable("EL_SHEET_INSERT") ?? "";
        if (insSpec.Length > 0)
        {
            // block insert pipeline on demand: a stand in title block with attributes
            double[] f = Floats(insSpec);
            // The paper scale is applied uniformly to X, Y and Z of the inserted reference.
            double scale = AcadPropertyBridge.DrawingScale.PaperScale(db);
            ObjectId br;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                ObjectId def;
                // An existing EL-SCENARIO-TITLE definition is reused as-is, so later runs do not
                // rebuild or alter its contents.
                if (bt.Has("EL-SCENARIO-TITLE"))
                {
                    def = bt["EL-SCENARIO-TITLE"];
                }
                else
                {
                    // A new definition gets a closed 420 by 297 rectangle plus two attribute
                    // definitions, EL_SHEET_NO at (300,20) and EL_SHEET_NAME at (300,10).
                    var recd = new BlockTableRecord { Name = "EL-SCENARIO-TITLE" };
                    def = bt.Add(recd);
                    tr.AddNewlyCreatedDBObject(recd, true);
                    var frame = new Polyline();
                    frame.AddVertexAt(0, new Autodesk.AutoCAD.Geometry.Point2d(0, 0), 0, 0, 0);
                    frame.AddVertexAt(1, new Autodesk.AutoCAD.Geometry.Point2d(420, 0), 0, 0, 0);
                    frame.AddVertexAt(2, new Autodesk.AutoCAD.Geometry.Point2d(420, 297), 0, 0, 0);
                    frame.AddVertexAt(3, new Autodesk.AutoCAD.Geometry.Point2d(0, 297), 0, 0, 0);
                    frame.Closed = true;
                    recd.AppendEntity(frame);
                    tr.AddNewlyCreatedDBObject(frame, true);
                    foreach (var pr in new[] { ("EL_SHEET_NO", 20.0), ("EL_SHEET_NAME", 10.0) })
                    {
                        var ad = new AttributeDefinition(
                            new Autodesk.AutoCAD.Geometry.Point3d(300, pr.Item2, 0),
                            "", pr.Item1, pr.Item1, db.Textstyle) { Height = 3.5 };
                        recd.AppendEntity(ad);
                        tr.AddNewlyCreatedDBObject(ad, true);
                    }
                }
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var bref = new BlockReference(new Autodesk.AutoCAD.Geometry.Point3d(f[0], f[1], 0), def)
                    {
                        ScaleFactors = new Autodesk.AutoCAD.Geometry.Scale3d(scale)
                    };
                ms.AppendEntity(bref);
                tr.AddNewlyCreatedDBObject(bref, true);
                // The definition's attribute definitions are walked to create matching attribute
                // references, positioned through the reference's block transform.
                foreach (ObjectId aid in (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead))
                {
                    if (tr.GetObject(aid, OpenMode.ForRead) is AttributeDefinition d)
                    {
                        var attr = new AttributeReference();
                        attr.SetAttributeFromBlock(d, bref.BlockTransform);
                        // EL_SHEET_NAME gets "LIGHTING PLAN"; every other tag, here EL_SHEET_NO,
                        // gets "KZ-001".
                        attr.TextString = d.Tag == "EL_SHEET_NAME" ? "LIGHTING PLAN" : "KZ-001";
                        bref.AttributeCollection.AppendAttribute(attr);
                        tr.AddNewlyCreatedDBObject(attr, true);
                    }
                }
                // The id is kept so the reference can be passed on after this transaction has
                // committed.
                br = bref.ObjectId;
                tr.Commit();
            }

            // frame detect by title
            string title = SheetFrameBlock.GuessTitle(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("EL_SHEET_NO", "KZ-001"),
                new KeyValuePair<string, string>("EL_SHEET_NAME", "LIGHTING PLAN") });
            // Replace receives the inserted reference and the title guessed from the same two
            // attribute values written above.
            var rep = SheetFrameBlock.Replace(db, br, title);
            // IsErased is read after Replace to report whether the inserted reference was erased.
            ed.WriteMessage($"\n[FrameBlock] name detected: {title}{rep.Report}, erased old: {(br.IsErased ? "yes" : "no")}");
        }

        ed.WriteMessage("\nDONE");
    }

    [CommandMethod("EL_BLOCKDUMP")]
    public void BlockDump()
    {
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        Editor ed = doc.Editor;
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        using var _u = App.Transactions.TransactionScopes.CreateCommitScope(tr);
        var ms = (BlockTableRecord)tr.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        // INSUNITS is printed first, so the positions and extents below can be read in drawing
        // units.
        ed.WriteMessage($"\nINSUNITS = {db.Insunits}");
        foreach (ObjectId id in ms)
        {
            var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
            if (br == null) continue;
            // A dynamic block reference points at an anonymous definition, so
            // DynamicBlockTableRecord is used to report the original block's name and contents.
            var def = (BlockTableRecord)tr.GetObject(
                br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord,
                OpenMode.ForRead);
            string ext = "";
            // GeometricExtents can throw for some references; the extents text is then omitted and
            // the listing continues.
            try
            {
                Extents3d ex = br.GeometricExtents;
                ext = $" extents=({ex.MinPoint.X:F0},{ex.MinPoint.Y:F0})-({ex.MaxPoint.X:F0},{ex.MaxPoint.Y:F0})";
            }
            catch { }
            // Only the X scale is printed, and rotation is converted from radians to degrees, so
            // π/2 shows as 90.0.
            ed.WriteMessage($"\nREF def={def.Name} pos=({br.Position.X:F0},{br.Position.Y:F0}) scale={br.ScaleFactors.X:F2} rot={br.Rotation * 180 / Math.PI:F1} layer={br.Layer} dyn={br.IsDynamicBlock}{ext}");
            if (br.IsDynamicBlock)
            {
                foreach (DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection)
                {
                    // The allowed-values list is appended only when it is non-empty.
                    object[] allowed = p.GetAllowedValues();
                    ed.WriteMessage($"\n   DYN prop={p.PropertyName} readonly={p.ReadOnly} unit={p.UnitsType} value={p.Value}" +
                        (allowed != null && allowed.Length > 0 ? " allowed=[" + string.Join(",", allowed.Select(o => o?.ToString())) + "]" : ""));
                }
            }
            foreach (ObjectId aid in br.AttributeCollection)
            {
                var att = tr.GetObject(aid, OpenMode.ForRead) as AttributeReference;
                if (att == null) continue;
                string mt = "";
                if (att.IsMTextAttribute)
                {
                    using MText m = att.MTextAttribute;
                    mt = $" MTEXT.Contents=[{m?.Contents}] MTEXT.Text=[{m?.Text}]";
                }
                // The attribute's text style is looked up to print both its name and its font
                // file.
                ed.WriteMessage($"\n   ATTR tag={att.Tag} text=[{att.TextString}] hasFields={att.HasFields} style={((TextStyleTableRecord)tr.GetObject(att.TextStyleId, OpenMode.ForRead)).Name}({((TextStyleTableRecord)tr.GetObject(att.TextStyleId, OpenMode.ForRead)).FileName}){mt}");
            }
            // block-level type histogram + a few raw geometries
            var hist = new Dictionary<string, int>();
            // Counts are keyed by the DXF class name read from each ObjectId without opening the
            // entity, giving output such as "LINE=4, TEXT=2".
            foreach (ObjectId eid in def)
            {
                string tn = eid.ObjectClass.DxfName;
                hist[tn] = hist.TryGetValue(tn, out int c) ? c + 1 : 1;
            }
            ed.WriteMessage("\n   DEFENTS " + string.Join(", ", hist.Select(k => k.Key + "=" + k.Value)));
            // A second pass opens each definition entity but prints only lines, with their
            // endpoints and visibility.
            foreach (ObjectId eid in def)
            {
                if (tr.GetObject(eid, OpenMode.ForRead) is Line ln)
                    ed.WriteMessage($"\n   LINE ({ln.StartPoint.X:F0},{ln.StartPoint.Y:F0})-({ln.EndPoint.X:F0},{ln.EndPoint.Y:F0}) vis={ln.Visible}");
            }
        }
        tr.Commit();
        ed.WriteMessage("\nDONE");
    }

    private static void AddTagAttribute(Document doc, string blockName)
    {
        Database db = doc.Database;
        using Transaction tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // bt[blockName] throws if the block does not exist; the definition is opened for write so
        // a new attribute definition can be appended.
        var def = (BlockTableRecord)tr.GetObject(bt[blockName], OpenMode.ForWrite);

        AttributeDefinition? title = null;
        // The scan stops early if EL_SHEET_TITLE_MT already exists; if EL_SHEET_NAME appears more
        // than once, the last match is used as the style source.
        foreach (ObjectId aid in def)
        {
            if (tr.GetObject(aid, OpenMode.ForRead) is AttributeDefinition d)
            {
                if (d.Tag == "EL_SHEET_TITLE_MT")
                {
                    doc.Editor.WriteMessage("\nEL_SHEET_TITLE_MT already present — nothing to do.");
                    // Returning without Commit leaves the drawing unchanged, since nothing was
                    // modified.
                    return;
                }
                if (d.Tag == "EL_SHEET_NAME") title = d;
            }
        }
        if (title == null)
        {
            doc.Editor.WriteMessage("\nERROR: ATTDEF EL_SHEET_NAME not found.");
            return;
        }

        // The new definition copies height, text style, layer, color, width factor and oblique
        // angle from EL_SHEET_NAME, so both attributes render alike.
        var newDef = new AttributeDefinition
        {
            Tag = "EL_SHEET_TITLE_MT",
            Prompt = "Name of Drawing (MTEXT)",
            TextString = "",
            Height = title.Height,
            TextStyleId = title.TextStyleId
        };
        newDef.Layer = title.Layer;
        newDef.Color = title.Color;
        newDef.WidthFactor = title.WidthFactor;
        newDef.Oblique = title.Oblique;
        newDef.LockPositionInBlock = false;
        // With MiddleLeft justification the text is placed by AlignmentPoint, here x = 2500 in
        // block units, rather than by Position.
        newDef.Justify = AttachmentPoint.MiddleLeft;
        newDef.AlignmentPoint = new Autodesk.AutoCAD.Geometry.Point3d(2500, 0, 0);
        def.AppendEntity(newDef);
        tr.AddNewlyCreatedDBObject(newDef, true);
        // AdjustAlignment recomputes the position from the alignment point; if it throws, the
        // definition is still committed.
        try { newDef.AdjustAlignment(db); } catch { }

        tr.Commit();
        doc.Editor.WriteMessage($"\nEL_SHEET_TITLE_MT added at middle-left, h={title.Height:F1}.");
    }
}
