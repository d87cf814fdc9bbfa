/*
 * Builds a short-circuit check table for the active panel as an AutoCAD table and reports the
 * result in the command line. KzTable exports the diagram to a temporary file, loads the project,
 * finds the active panel, and builds the network and the rows for that panel's bus. It hands Draw
 * to BlockInserter as the delegate that creates the table. Draw works in its own transaction and
 * fills a title row, a header row, one row per group and a merged footnote row.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadPropertyBridge;
using Resources;
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;

namespace Elrotia.AcadPlugin;

/// <summary>Таблица расчёта К3 ЩСН/ЩР: AutoCAD Table на слое чертежа (основание
/// DrawingStandard, без выбора точки вставки) + вывод в чат.</summary>
public class ShortCircuitTableCommands
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo(StringTable.StringAt333());
    private static readonly string[] Head =
        [StringTable.HeaderGroup(), StringTable.HeaderBreaker(), StringTable.GetString809(), StringTable.HeaderPath(),
            StringTable.HeaderIk(), StringTable.HeaderRequired(), StringTable.HeaderLmax(), StringTable.HeaderVerdict()];
    /// <summary>
    /// One width per Head entry; Draw indexes both arrays with the same column counter, so a new
    /// column must be added to both.
    /// </summary>
    private static readonly double[] ColW = [900, 2000, 4400, 1700, 1300, 1500, 1200, 2200];
    private const string Layer = "EL_РАСЧЁТ_КАБЕЛЕЙ";
    private const double TextH = 250.0;

    // The WPF palette is only touched here, so the core console never loads WPF.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void AskSupply()
    {
        try { PaletteCommands.EnsureMainView().AskSupplyIfMissing(StringTable.KzTableSupplyContext()); }
        catch (System.Exception x) { Elrotia.WPF.Dbg.Error(StringTable.KzTableSupplyError(), x); }
    }

    [CommandMethod("EL_KZTABLE")]
    public void KzTable()
    {
        // The supply prompt is skipped when running in the core console.
        if (!ElrotiaPlugin.CoreConsole) AskSupply();

        var doc = Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        string? path = ProjectService.ExportDiagramToTemp(ed);
        if (path == null) return;
        var project = ProjectService.LoadProject(path);
        var panel = ProjectService.FindActivePanel(project);
        if (panel == null) { ed.WriteMessage(StringTable.GetString786()); return; }

        var net = ScNetwork.Build(project.Panels, project.Supply, null);
        var bus = net.Bus(panel);
        var rows = ShortCircuitTable.Build(panel, bus);
        // With no rows the command stops before anything is drawn, so no table is inserted or
        // replaced.
        if (rows.Count == 0) { ed.WriteMessage(StringTable.GetString787() + panel.Name + StringTable.GetString788()); return; }
        string foot = ShortCircuitTable.FootnoteFor(rows, bus, project.Design.Kud,
            project.Design.Ik3VoltageV);

        var where = StringTable.ShortCircuitTableKind();
        // BlockInserter gets a lookup for an existing table of this kind bound to panel.Id, plus
        // the Draw delegate; its Replaced flag feeds the final message.
        BlockInserter.InsertionResult ti = BlockInserter.For(doc, BlockInserter.Find(where, panel.Id),
            StringTable.ShortCircuitTableTitlePrefix() + panel.Name,
            () => Draw(doc, panel, rows, foot, Point3d.Origin), false);

        // g1 counts groups with Ok == false, which are then listed by number; g2 counts groups
        // whose Ok is null, which are reported only as a count.
        int g1 = rows.Count(r => r.Ok == false), g2 = rows.Count(r => r.Ok is null);
        ed.WriteMessage(StringTable.KzTablePlacedPrefix() + panel.Name + StringTable.GetString792() + rows.Count +
            (g1 > 0 ? StringTable.FailedGroupsPrefix() +
                string.Join(StringTable.StringAt216(), rows.Where(r => r.Ok == false)
                    .Select(r => StringTable.GroupNumberPrefix() + r.GroupNumber)) : StringTable.AllGroupsPassed()) +
            (g2 > 0 ? StringTable.UncheckedGroupsPrefix() + g2 : StringTable.StringAt23()) +
            (ti.Replaced ? StringTable.CachedString489() : StringTable.StringAt23()) + StringTable.CachedString380());
    }

    private static void Draw(Autodesk.AutoCAD.ApplicationServices.Document doc, Panel panel, List<ShortCircuitRow> rows,
        string foot, Point3d where)
    {
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        DrawingStandard.EnsureLayer(tr, db, StringTable.GetString796());
        ObjectId styleId = DrawingStandard.EnsureTextStyle(tr, db);
        ObjectId tableStyleId = DrawingStandard.EnsureTableStyle(tr, db, styleId);
        var ms = (BlockTableRecord)tr.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

        int cols = Head.Length, n = rows.Count;
        // Row 0 is the title, row 1 the header, rows 2..n+1 the groups, then one footnote row; for
        // 3 groups footRow is 5 and totalRows is 6.
        int footRow = 2 + n, totalRows = 2 + n + 1;
        var t = new Table();
        t.SetDatabaseDefaults(db);
        t.TableStyle = tableStyleId;
        t.SetSize(totalRows, cols);
        t.Position = where;
        for (int c = 0; c < cols; c++) t.Columns[c].Width = ColW[c];
        t.Rows[0].Height = 600;
        t.Rows[1].Height = 900;
        for (int r = 2; r < 2 + n; r++) t.Rows[r].Height = 520;
        // A footnote longer than 400 characters gets the taller 1700 row instead of 1100.
        t.Rows[footRow].Height = foot.Length > 400 ? 1700 : 1100;

        for (int r = 0; r < totalRows; r++)
            for (int c = 0; c < cols; c++)
            {
                Cell cell = t.Cells[r, c];
                cell.TextHeight = TextH;
                cell.TextStyleId = styleId;
                // Only group rows left-align the breaker and cable columns; the footnote is
                // switched to left after its merge.
                cell.Alignment = r >= 2 && r < 2 + n && (c == 1 || c == 2)
                    ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
            }

        // If the merge throws, the title still goes into cell [0,0] and the rest of the row stays
        // empty.
        try { t.MergeCells(CellRange.Create(t, 0, 0, 0, cols - 1)); } catch { /* недоступно — одна ячейка */ }
        t.Cells[0, 0].TextString = ShortCircuitTable.Title(panel);
        for (int c = 0; c < cols; c++) t.Cells[1, c].TextString = Head[c];

        for (int i = 0; i < n; i++)
        {
            var x = rows[i];
            string[] v =
            [
                x.GroupNumber.ToString(),
                x.Breaker,
                x.Cable,
                x.PathM?.ToString(StringTable.GetString800(), Ru) ?? StringTable.GetString799(),
                x.IkA?.ToString(StringTable.StringAt335(), Ru) ?? StringTable.GetString799(),
                x.RequiredA?.ToString(StringTable.StringAt335(), Ru) ?? StringTable.GetString799(),
                x.LmaxM?.ToString(StringTable.StringAt335(), Ru) ?? StringTable.GetString799(),
                x.Ok switch { true => x.ByGost ? StringTable.VerdictOkByGost() : StringTable.VerdictOk(), false => StringTable.VerdictFailed(), _ => StringTable.VerdictUnchecked() },
            ];
            // v must hold exactly cols entries, one per header.
            for (int c = 0; c < cols; c++) t.Cells[2 + i, c].TextString = v[c];
        }

        try { t.MergeCells(CellRange.Create(t, footRow, 0, footRow, cols - 1)); } catch { }
        t.Cells[footRow, 0].TextString = foot;
        t.Cells[footRow, 0].Alignment = CellAlignment.MiddleLeft;

        ms.AppendEntity(t);
        tr.AddNewlyCreatedDBObject(t, true);
        // The table is appended and registered with the transaction before its block is recomputed
        // and its layer assigned.
        t.RecomputeTableBlock(true);
        ((Entity)tr.GetObject(t.ObjectId, OpenMode.ForWrite)).Layer = StringTable.GetString796();
        TableSheetLayout.WriteLayoutXData(tr, db, t, 100, 1, 1, 1, null, StringTable.StringAt23());
        // Nothing reaches the drawing without Commit; an exception earlier disposes the
        // transaction and discards the table.
        tr.Commit();
    }
}
