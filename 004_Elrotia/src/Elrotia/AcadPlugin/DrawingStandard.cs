/*
 * Applies the plugin's electrical drawing standard to an AutoCAD database. It imports template
 * blocks, creates the layers listed in Layers, ensures the text, table and dimension styles, and
 * moves texts onto the shared text style. Each command takes the active document and either calls
 * Apply or runs its own transaction, then reports counts in the editor or in a choice dialog.
 * UnifyTexts walks three sets of objects and counts each text, MText, leader and table cell it
 * changes: blocks chosen by name prefix (excluding those nested in sheet frames), model space, and
 * paper layouts in full mode. BuildStyleReport collects style names and style-override counts for
 * the console output of the restyle command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcadPropertyBridge;
using App.Transactions;
using Elrotia.Domain.Sheets;
using Elrotia.WPF;
using Elrotia.WPF.Views;
using Resources;
using Obvovio.Acad.Drawing;
using Obvovio.Acad.Sheets;
using Table = Autodesk.AutoCAD.DatabaseServices.Table;

namespace Elrotia.AcadPlugin;

public class DrawingStandard
{
    public const string LayerScheme = "EL_СХЕМА";
    public const string LayerLoads = "EL_НАГРУЗКИ";
    public const string LayerCableCalc = "EL_РАСЧЁТ_КАБЕЛЕЙ";
    public const string LayerSpec = "EL_СПЕЦИФИКАЦИЯ";
    public const string LayerPlan = "EL_ПЛАН";
    public const string LayerRoutes = "EL_ТРАССЫ";
    public const string LayerLeaders = "EL_ВЫНОСКИ";
    public const string LayerRouteLabels = "EL_ТРАССЫ_ПОДПИСИ";
    public const string LayerRouteMarks = "EL_ТРАССЫ_ЗНАКИ";
    public const string LayerBoxLabels = "EL_ВЫНОСКИ_КОРОБКИ";
    public const string LayerTrays = "EL_ЛОТКИ";
    public const string LayerTrayMarks = "EL_ЛОТКИ_ЗНАКИ";
    public const string LayerFrames = "EL_РАМКИ";
    public const string LayerService = "EL_СЛУЖЕБНЫЙ";
    /// <summary>
    /// Heights below are in drawing units, and Apply switches the drawing's insertion units to
    /// millimetres.
    /// </summary>
    public const string TextStyleName = "OBVOVIO";
    public const string LegacyTextStyleName = "EL_GOST";
    public const string TextFont = "ISOCPEUR";
    public const string TableStyleName = "OBVOVIO";
    public const string LegacyTableStyleName = "EL_Table";
    public const string DimStyleName = "OBVOVIO";
    public const double TextHeight = 250d;
    public const double DimTickSize = 250d;
    public const double TableTextHeight = 250d;
    public const string NumberFormat = "%lu2%pr2%ds44";

    /// <summary>
    /// Layer definitions used by Apply and EnsureLayer: name, ACI colour index, lineweight, plot
    /// flag and description. All fourteen entries are plottable except the last, which uses colour
    /// 8.
    /// </summary>
    public static readonly LayerDef[] Layers =
    {
        new(StringTable.Nd(), 7, LineWeight.ByLineWeightDefault, true, StringTable.NE()),
        new(StringTable.Ne(), 7, LineWeight.ByLineWeightDefault, true, StringTable.NF()),
        new(StringTable.GetString796(), 7, LineWeight.ByLineWeightDefault, true, StringTable.Nf()),
        new(StringTable.NG(), 7, LineWeight.ByLineWeightDefault, true, StringTable.Ng()),
        new(StringTable.NH(), 7, LineWeight.ByLineWeightDefault, true, StringTable.Nh()),
        new(StringTable.GetString839(), 7, LineWeight.LineWeight040, true, StringTable.NI()),
        new(StringTable.Ni(), 7, LineWeight.ByLineWeightDefault, true, StringTable.NJ()),
        new(StringTable.Nj(), 3, LineWeight.ByLineWeightDefault, true, StringTable.NK()),
        new(StringTable.Nk(), 7, LineWeight.LineWeight018, true, StringTable.NL()),
        new(StringTable.GetString978(), 7, LineWeight.ByLineWeightDefault, true, StringTable.Nl()),
        new(StringTable.NM(), 30, LineWeight.LineWeight050, true, StringTable.Nm()),
        new(StringTable.NN(), 7, LineWeight.ByLineWeightDefault, true, StringTable.Nn()),
        new(StringTable.NO(), 7, LineWeight.ByLineWeightDefault, true, StringTable.No()),
        new(StringTable.GetString1084(), 8, LineWeight.ByLineWeightDefault, false, StringTable.NP()),
    };

    /// <summary>
    /// Template block names to import: the scheme blocks plus one extra name, with Distinct so the
    /// extra one is not requested twice if it is already a scheme block.
    /// </summary>
    public static readonly string[] Blocks = SchemeMapping.SchemeBlocks.Concat(new[] { StringTable.MW() }).Distinct().ToArray();

    /// <summary>
    /// Applies the standard to the active drawing and reports how many layers were added out of all
    /// fourteen, and how many block records the import added.
    /// </summary>
    [CommandMethod("EL_STANDARD")]
    public void StandardCommand()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var r = Apply(doc.Database);
        doc.Editor.WriteMessage($"ГОСТ 21.614/21.619: подключено слоёв электрика {r.LayersAdded} из {Layers.Length}, шаблонных блоков {r.BlocksImported}.");
    }

    /// <summary>
    /// Saves the current drawing with the standard applied. The target path comes from the
    /// EL_STANDARD_TEMPLATE_PATH environment variable, or from a prompt when that variable is unset
    /// or blank.
    /// </summary>
    [CommandMethod("EL_MAKETEMPLATE")]
    public void MakeTemplateCommand()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        string? path = Environment.GetEnvironmentVariable("EL_STANDARD_TEMPLATE_PATH");
        if (string.IsNullOrWhiteSpace(path))
        {
            var ps = ed.GetString("\nКуда сохранить как DWT: ");
            if (ps.Status != PromptStatus.OK) return;
            // Surrounding double quotes are trimmed so that a path pasted with quotes can still be
            // used.
            path = ps.StringResult.Trim('"');
        }
        // Apply runs before SaveAs, so the saved file already contains the layers, styles and
        // imported blocks.
        var r = Apply(doc.Database);
        doc.Database.SaveAs(path!, DwgVersion.Newest);
        ed.WriteMessage($"\nЧертёж как шаблон сохранён: {path!}. По ГОСТ 21.614/21.619: слоёв {r.LayersAdded}, шаблонных блоков {r.BlocksImported}.");
    }

    /// <summary>
    /// Moves every text in the drawing onto the shared style, including layouts and tables, and
    /// forces the standard text and dimension styles to be current even if they already existed.
    /// </summary>
    [CommandMethod("EL_TEXT_RESTYLE", CommandFlags.Modal)]
    public void TextRestyleCommand()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        int n;
        (int tables, int cells) tcount;
        try
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // makeCurrent is false here because the current styles are set unconditionally a
                // few lines below, unlike in Apply.
                ObjectId styleId = EnsureStyles(tr, db, makeCurrent: false);
                // all: true widens the pass to model-space tables, every model-space entity
                // regardless of layer, paper layouts, and stripping of inline MText fonts; tcount
                // receives the table and cell totals.
                n = UnifyTexts(tr, db, modelSpace: true, all: true, out tcount);
                db.Textstyle = styleId; db.Textsize = TextHeight;
                var dimId = EnsureDimStyle(tr, db, styleId);
                db.Dimstyle = dimId;
                // SetDimstyleData copies the record's settings into the database's current
                // dimension variables, so new dimensions use them and not just the style name.
                db.SetDimstyleData((DimStyleTableRecord)tr.GetObject(dimId, OpenMode.ForRead));
                tr.Commit();
            }
        }
        catch (System.Exception ex)
        {
            // On any failure the transaction is disposed without Commit, so nothing from this run
            // is kept, and the command stops before regenerating.
            Dbg.Error(StringTable.StringAt203(), ex);
            Ask.Choice(StringTable.StringAt203(), "\nНе удалось перевести подписи." + ex.Message, new[] { StringTable.mN() });
            return;
        }
        doc.Editor.Regen();
        // Under the core console no dialog can be shown, so the counts and the style report go to
        // the command line instead.
        if (ElrotiaPlugin.CoreConsole)
        {
            doc.Editor.WriteMessage($"\nEL_TEXT_RESTYLE: переведено текстов {n}; верстальных таблиц {tcount.tables}, текстов в них {tcount.cells}; стиль {StyleReport(db)}.");
            return;
        }
        string separator = StringTable.StringAt196();
        string counts;
        // Builds the summary only when something changed. For example, n = 0 with 2 tables and 9
        // cells gives the "no texts" phrase followed by the table count and the cell count.
        if (n != 0 || tcount.tables != 0)
        {
            string text = n > 0 ? $"переведено текстов: {n}{separator}" : "текстов на других стилях не найдено";
            string tables = tcount.tables > 0 ? $"верстальных таблиц: {tcount.tables}, текстов в них {tcount.cells}{separator}" : StringTable.StringAt23();
            counts = text + tables;
        }
        else
        {
            counts = StringTable.mR();
        }
        string format = StringTable.StringAt335();
        string message = counts + StringTable.mr() + "Единый шрифт " + TextFont + " и высота подписей " + TextHeight.ToString(format)
            + StringTable.mT() + TableTextHeight.ToString(format) + separator;
        Ask.Choice(StringTable.StringAt203(), message, new[] { StringTable.mN() });
    }

    /// <summary>
    /// Imports template blocks, adds missing layers, ensures styles and restyles texts on the
    /// plugin's own layers and blocks. It returns the number of layers added and block records
    /// gained.
    /// </summary>
    public static ApplyResult Apply(Database db)
    {
        // Imported is the change in the total block record count. For example, 120 records before
        // and 127 after gives 7, which also includes any nested definitions brought in by the
        // import.
        int before = BlockCount(db);
        new BlockLibrary(PathResolver.LibraryDwg).EnsureImported(db, Blocks);
        int imported = BlockCount(db) - before;

        int added = 0;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var l in Layers)
            {
                if (EnsureLayer(tr, db, l.Name)) added++;
            }

            EnsureStyles(tr, db, makeCurrent: true);
            // all: false limits restyling to the selected blocks and to model-space entities on
            // prefixed layers; tables and layouts are left untouched.
            UnifyTexts(tr, db, modelSpace: true, all: false);
            tr.Commit();
        }
        // Units and lineweight display are database properties set outside the transaction, after
        // the commit.
        db.Insunits = UnitsValue.Millimeters;
        db.LineWeightDisplay = true;
        return new ApplyResult(added, imported);
    }

    /// <summary>
    /// Adds a layer only when no layer with that name exists and returns true in that case.
    /// Existing layers keep their colour and weight. A name that is not in Layers gets a bare
    /// record with default properties.
    /// </summary>
    public static bool EnsureLayer(Transaction tr, Database db, string name)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (lt.Has(name)) return false;

        var def = Layers.FirstOrDefault(l => l.Name == name);
        // The table is opened for write only when a layer is actually added, so a call that finds
        // the layer never upgrades it.
        if (!lt.IsWriteEnabled) lt.UpgradeOpen();
        var rec = new LayerTableRecord { Name = name };
        if (def is not null)
        {
            rec.Color = Color.FromColorIndex(ColorMethod.ByAci, def.Color);
            rec.LineWeight = def.Weight;
            rec.IsPlottable = def.Plot;
        }
        lt.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, add: true);
        // The description is assigned only after the record has been added to the table and
        // registered with the transaction.
        if (def is not null) rec.Description = def.Description;
        return true;
    }

    public static ObjectId EnsureTextStyle(Transaction tr, Database db) =>
        DrawingStyle.EnsureTextStyle(tr, db, new[] { StringTable.mt() });

    public static ObjectId EnsureDimStyle(Transaction tr, Database db, ObjectId textStyle) =>
        DrawingStyle.EnsureDimStyle(tr, db, textStyle, new DimSpec { TextHeight = TextHeight, TickSize = DimTickSize }, new[] { StringTable.mt() });

    /// <summary>
    /// Ensures the text, table and dimension styles and returns the text style id. With
    /// makeCurrent, a style becomes current only if it did not exist before this call, so a drawing
    /// that already had the style keeps its current settings.
    /// </summary>
    public static ObjectId EnsureStyles(Transaction tr, Database db, bool makeCurrent = false)
    {
        // Existence is checked before the Ensure calls, because afterwards the style would always
        // be present.
        bool hadTextStyle = ((TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead)).Has(StringTable.StringAt43());
        bool hadDimStyle = ((DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead)).Has(StringTable.StringAt43());
        var textStyle = EnsureTextStyle(tr, db);
        EnsureTableStyle(tr, db, textStyle);
        var dimStyle = EnsureDimStyle(tr, db, textStyle);
        if (makeCurrent && !hadTextStyle)
        {
            db.Textstyle = textStyle;
            db.Textsize = TextHeight;
        }
        if (makeCurrent && !hadDimStyle)
        {
            db.Dimstyle = dimStyle;
            db.SetDimstyleData((DimStyleTableRecord)tr.GetObject(dimStyle, OpenMode.ForRead));
        }
        return textStyle;
    }

    /// <summary>
    /// Selects block names with one of three prefixes, the third compared case-sensitively, and
    /// rejects names with a fourth prefix even when one of the first three matches.
    /// </summary>
    private static bool IsStandardBlock(string name) =>
        (name.StartsWith(StringTable.StringAt43(), StringComparison.OrdinalIgnoreCase)
         || name.StartsWith(StringTable.mU(), StringComparison.OrdinalIgnoreCase)
         || name.StartsWith(StringTable.mu(), StringComparison.Ordinal))
        && !name.StartsWith(StringTable.mV(), StringComparison.OrdinalIgnoreCase);

    public static int UnifyTexts(Transaction tr, Database db, bool modelSpace = true, bool all = false) =>
        UnifyTexts(tr, db, modelSpace, all, out _);

    /// <summary>
    /// Returns the number of DBText, MText and MLeader objects changed; tables are counted only in
    /// the tables tuple. The tuple stays (0, 0) unless both modelSpace and all are true, because
    /// the earlier returns skip its assignment.
    /// </summary>
    public static int UnifyTexts(Transaction tr, Database db, bool modelSpace, bool all, out (int, int) tables)
    {
        var style = EnsureTextStyle(tr, db);
        int n = 0;
        int tableCount = 0;
        int cellCount = 0;
        tables = (0, 0);

        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Blocks reachable from sheet frame blocks are excluded, so frame contents keep their own
        // text styles.
        var frameBlocks = SheetFrameBlockIds(tr, bt);
        var ownBlocks = new HashSet<ObjectId>();
        foreach (ObjectId id in bt)
        {
            var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (!btr.IsLayout && !btr.IsFromExternalReference && !btr.IsAnonymous && IsStandardBlock(btr.Name) && !frameBlocks.Contains(id))
            {
                ownBlocks.Add(id);
                // Anonymous blocks derived from a matching definition are added too, so the
                // definitions behind dynamic block instances are restyled as well.
                foreach (ObjectId anonId in btr.GetAnonymousBlockIds()) ownBlocks.Add(anonId);
            }
        }
        foreach (var blockId in ownBlocks)
        {
            foreach (ObjectId entId in (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead))
                Restyle(tr.GetObject(entId, OpenMode.ForRead));
        }
        // With modelSpace false, only the block definitions selected above are restyled.
        if (!modelSpace) return n;

        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            var obj = tr.GetObject(id, OpenMode.ForRead);
            if (obj is Table table)
            {
                if (all) RestyleTable(table);
            }
            else if (obj is BlockReference br)
            {
                // && binds tighter than ||, so a reference qualifies when its own record is
                // selected, or when it is dynamic and its base definition is selected. Only its
                // attributes are restyled, because the definition was handled above.
                if (ownBlocks.Contains(br.BlockTableRecord) || br.IsDynamicBlock && ownBlocks.Contains(br.DynamicBlockTableRecord))
                {
                    foreach (ObjectId attId in br.AttributeCollection)
                        Restyle(tr.GetObject(attId, OpenMode.ForRead));
                }
            }
            else if (obj is Entity ent)
            {
                // Without all, only entities on layers with the plugin prefix are touched, and
                // model-space tables are skipped entirely.
                if (all || ent.Layer.StartsWith(StringTable.mU(), StringComparison.OrdinalIgnoreCase))
                    Restyle(obj);
            }
        }
        if (!all) return n;

        foreach (ObjectId id in bt)
        {
            var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Model space was already handled above, so this pass covers only paper layouts.
            // There, block references are skipped and their attributes are left alone.
            if (!btr.IsLayout || id == ms.ObjectId) continue;
            foreach (ObjectId entId in btr)
            {
                var obj = tr.GetObject(entId, OpenMode.ForRead);
                if (obj is Table table) RestyleTable(table);
                else if (obj is not BlockReference) Restyle(obj);
            }
        }
        tables = (tableCount, cellCount);
        return n;

        // Each object arrives opened for read and is upgraded only when it changes, so unchanged
        // objects are never opened for write. An exception on one object is swallowed, which lets
        // the walk go on with the remaining objects.
        void Restyle(DBObject obj)
        {
            try
            {
                switch (obj)
                {
                    case DBText text:
                        if (text.TextStyleId != style)
                        {
                            text.UpgradeOpen();
                            text.TextStyleId = style;
                            n++;
                        }
                        break;
                    case MText mtext:
                        // In full mode, MText that already uses the style is still rewritten when
                        // MTextFont.Has reports on its contents; its contents are then replaced by
                        // what MTextFont.Strip returns.
                        if (mtext.TextStyleId != style || all && MTextFont.Has(mtext.Contents))
                        {
                            mtext.UpgradeOpen();
                            mtext.TextStyleId = style;
                            if (all && MTextFont.Has(mtext.Contents))
                                mtext.Contents = MTextFont.Strip(mtext.Contents);
                            n++;
                        }
                        break;
                    case MLeader leader:
                        // Only leaders whose content is MText carry a text style worth changing;
                        // block-content leaders are ignored.
                        if (leader.ContentType == ContentType.MTextContent && leader.TextStyleId != style)
                        {
                            leader.UpgradeOpen();
                            leader.TextStyleId = style;
                            n++;
                        }
                        break;
                }
            }
            catch
            {
            }
        }

        // Restyles the cells of a table whose layer is not locked and counts the cells it changed.
        // Failures are swallowed per cell, so one bad cell does not stop the rest of the table.
        void RestyleTable(Table table)
        {
            if (((LayerTableRecord)tr.GetObject(table.LayerId, OpenMode.ForRead)).IsLocked) return;
            int changed = 0;
            for (int row = 0; row < table.Rows.Count; row++)
            {
                for (int col = 0; col < table.Columns.Count; col++)
                {
                    try
                    {
                        var cell = table.Cells[row, col];
                        bool touched = false;
                        // A cell without its own style override yields no ObjectId and is left as
                        // it is; its contents are still checked below.
                        if (cell.TextStyleId is ObjectId cellStyle && cellStyle != style)
                        {
                            if (!table.IsWriteEnabled) table.UpgradeOpen();
                            cell.TextStyleId = style;
                            touched = true;
                        }
                        for (int i = 0; i < cell.Contents.Count; i++)
                        {
                            var content = cell.Contents[i];
                            if (content.TextStyleId != style)
                            {
                                if (!table.IsWriteEnabled) table.UpgradeOpen();
                                content.TextStyleId = style;
                                touched = true;
                            }
                            // Formula contents are left untouched even when they contain inline
                            // font codes, so the formula text is not rewritten.
                            if (!content.HasFormula && MTextFont.Has(content.TextString))
                            {
                                if (!table.IsWriteEnabled) table.UpgradeOpen();
                                content.TextString = MTextFont.Strip(content.TextString);
                                touched = true;
                            }
                        }
                        if (touched) changed++;
                    }
                    catch
                    {
                    }
                }
            }
            // The table block is rebuilt only if some cell changed. A table with 3 changed cells
            // adds 1 to tableCount and 3 to cellCount.
            if (changed == 0) return;
            try
            {
                table.RecomputeTableBlock(true);
            }
            catch
            {
            }
            tableCount++;
            cellCount += changed;
        }
    }

    /// <summary>
    /// Collects the ids of sheet frame blocks and of every block they reference, directly or
    /// through nesting, together with their anonymous variants, using an explicit stack.
    /// </summary>
    private static HashSet<ObjectId> SheetFrameBlockIds(Transaction tr, BlockTable bt)
    {
        var result = new HashSet<ObjectId>();
        var pending = new Stack<ObjectId>();
        foreach (ObjectId id in bt)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is BlockTableRecord btr && !btr.IsAnonymous && SheetFrameBlock.IsOwn(btr.Name))
                pending.Push(id);
        }
        while (pending.Count > 0)
        {
            var id = pending.Pop();
            // An id already in the result is skipped, which stops repeated and circular references
            // from being walked again.
            if (!result.Add(id)) continue;
            var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            foreach (ObjectId anonId in btr.GetAnonymousBlockIds()) pending.Push(anonId);
            foreach (ObjectId entId in btr)
            {
                if (tr.GetObject(entId, OpenMode.ForRead) is BlockReference br)
                {
                    pending.Push(br.BlockTableRecord);
                    if (br.IsDynamicBlock) pending.Push(br.DynamicBlockTableRecord);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Ensures the table style and returns its id. The row heights, alignment and vertical margin
    /// are set only when neither of the two checked names existed and the resulting style has the
    /// expected name, so existing styles are never reconfigured.
    /// </summary>
    public static ObjectId EnsureTableStyle(Transaction tr, Database db, ObjectId textStyle)
    {
        var dict = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
        bool existed = dict.Contains(StringTable.StringAt43()) || dict.Contains(StringTable.mv());
        var id = DrawingStyle.EnsureTableStyle(db, textStyle, 90d, new[] { StringTable.mv() });
        if (existed || id.IsNull) return id;
        if (tr.GetObject(id, OpenMode.ForRead) is not TableStyle ts || ts.Name != StringTable.StringAt43()) return id;

        ts.UpgradeOpen();
        ts.VerticalCellMargin = 60d;
        foreach (var rowType in new[] { RowType.TitleRow, RowType.HeaderRow, RowType.DataRow })
        {
            ts.SetTextHeight(TableTextHeight, (int)rowType);
            ts.SetAlignment(CellAlignment.MiddleCenter, (int)rowType);
        }
        return id;
    }

    /// <summary>
    /// Writes a formula into a cell and marks the cell and each of its contents as a unitless
    /// double with the shared data format. Failures while setting the type are ignored, so the
    /// formula text stays set even if the typing fails.
    /// </summary>
    public static void SetFormula(Cell cell, string formula)
    {
        cell.TextString = formula;
        try
        {
            cell.DataType = new DataTypeParameter(DataType.Double, UnitType.Unitless);
        }
        catch
        {
        }
        cell.DataFormat = StringTable.mW();
        try
        {
            foreach (CellContent content in cell.Contents)
            {
                content.DataType = new DataTypeParameter(DataType.Double, UnitType.Unitless);
                content.DataFormat = StringTable.mW();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Never throws. On failure it returns the exception type, its message and the first
    /// stack-trace line instead of the report.
    /// </summary>
    private static string StyleReport(Database db)
    {
        try
        {
            return BuildStyleReport(db);
        }
        catch (System.Exception ex)
        {
            return string.Concat(
                StringTable.mw(),
                ex.GetType().Name,
                StringTable.GetString1111(),
                ex.Message,
                StringTable.StringAt46(),
                ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
        }
    }

    /// <summary>
    /// Builds a one-line diagnostic containing the names of all text, dimension and table styles,
    /// the key settings of the standard table and dimension styles, and override counts for
    /// entities on the plugin's layers.
    /// </summary>
    private static string BuildStyleReport(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        using var scope = TransactionScopes.CreateCommitScope(tr);
        string format = StringTable.StringAt335();
        string separator = StringTable.StringAt216();
        string styleName = StringTable.StringAt43();

        // SymbolNames is lazy, so ToList is needed here to read the names while the transaction is
        // still open.
        var textStyles = SymbolNames(tr, (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead)).ToList();
        var dimStyles = SymbolNames(tr, (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead)).ToList();
        var dict = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
        var tableStyles = new List<string>();
        foreach (DBDictionaryEntry entry in dict) tableStyles.Add(entry.Key);

        string tableInfo = StringTable.CachedString515();
        if (dict.Contains(styleName) && tr.GetObject(dict.GetAt(styleName), OpenMode.ForRead) is TableStyle tableStyle)
        {
            // The table style counts as valid only when the text style of each of the three row
            // types resolves to a live, non-erased object; a throwing lookup counts as invalid.
            bool valid = new[] { RowType.TitleRow, RowType.HeaderRow, RowType.DataRow }.All(rowType =>
            {
                try
                {
                    var id = tableStyle.TextStyle(rowType);
                    return id.IsValid && !id.IsErased;
                }
                catch
                {
                    return false;
                }
            });
            tableInfo = (valid ? StringTable.mx() : StringTable.mX())
                + StringTable.mY() + tableStyle.HorizontalCellMargin.ToString(format)
                + StringTable.Lx() + tableStyle.VerticalCellMargin.ToString(format)
                + StringTable.kv() + tableStyle.TextHeight(RowType.DataRow).ToString(format)
                + separator + tableStyle.Alignment(RowType.DataRow);
        }

        string dimInfo = StringTable.StringAt23();
        var dimTable = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
        if (dimTable.Has(styleName) && tr.GetObject(dimTable[styleName], OpenMode.ForRead) is DimStyleTableRecord dim)
        {
            dimInfo = StringTable.my() + dim.Dimtxt.ToString(format)
                + StringTable.mZ() + dim.Dimtsz.ToString(format)
                + StringTable.mz() + dim.Dimdec
                + StringTable.StringAt364();
        }

        int onOwnLayers = 0;
        int overridden = 0;
        var samples = new List<string>();
        foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
        {
            // IsLayout holds for model space as well as paper layouts, so entities from both are
            // counted.
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockTableRecord btr || !btr.IsLayout) continue;
            foreach (ObjectId entId in btr)
            {
                if (tr.GetObject(entId, OpenMode.ForRead) is not Entity ent) continue;
                if (!ent.Layer.StartsWith(StringTable.mU(), StringComparison.OrdinalIgnoreCase) && ent.Layer != StringTable.CachedString615()) continue;
                onOwnLayers++;
                // An entity counts as overridden if its colour, linetype or lineweight is not
                // ByLayer. Only the first five such entities are kept as samples.
                if (!ent.Color.IsByLayer || ent.LinetypeId != db.ByLayerLinetype || ent.LineWeight != LineWeight.ByLayer)
                {
                    overridden++;
                    if (samples.Count < 5) samples.Add(ent.GetType().Name + StringTable.NA() + ent.Layer);
                }
            }
        }
        tr.Commit();

        return StringTable.Na() + string.Join(separator, textStyles)
            + StringTable.NB() + string.Join(separator, dimStyles)
            + StringTable.CachedString475() + dimInfo
            + StringTable.Nb() + string.Join(separator, tableStyles)
            + StringTable.NC() + tableInfo
            + StringTable.CachedString518()
            + StringTable.Nc() + onOwnLayers
            + StringTable.ND() + overridden
            + (samples.Count > 0 ? StringTable.CachedString703() + string.Join(separator, samples) + StringTable.StringAt364() : StringTable.StringAt23());
    }

    /// <summary>
    /// Counts the block table records, including layouts and anonymous blocks; Apply compares two
    /// such counts.
    /// </summary>
    private static int BlockCount(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        using (TransactionScopes.CreateCommitScope(tr))
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            int count = 0;
            foreach (ObjectId id in bt) count++;
            return count;
        }
    }

    /// <summary>
    /// The names are read through the given transaction when the sequence is enumerated, so callers
    /// must enumerate it before that transaction ends.
    /// </summary>
    internal static IEnumerable<string> SymbolNames(Transaction tr, SymbolTable table) =>
        table.Cast<ObjectId>().Select(id => ((SymbolTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name);

    /// <summary>
    /// Color is an ACI index passed to Color.FromColorIndex; Plot sets the layer's IsPlottable
    /// flag.
    /// </summary>
    public sealed record LayerDef(string Name, short Color, LineWeight Weight, bool Plot, string Description);

    public readonly record struct ApplyResult(int LayersAdded, int BlocksImported);
}
