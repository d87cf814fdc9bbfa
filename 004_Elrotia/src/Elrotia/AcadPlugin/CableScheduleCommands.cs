/*
 * Draws cable schedules for the active panel of the current drawing's project as AutoCAD tables: a
 * need table with one length column per cable mark, and a journal with one row per cable. Each
 * command exports the diagram to a temporary file, loads the project, finds the active panel and
 * passes it to ApplySchedule. ApplySchedule hands a render callback to
 * BlockInserter.ReplaceGroupLayout and reports the result in the editor. Both renderers turn
 * domain rows into string arrays and call DrawTable, which builds a single model-space Table in
 * one transaction and returns its total width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AcadPropertyBridge;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Resources;

namespace Elrotia.AcadPlugin;

public class CableScheduleCommands
{
    /// <summary>
    /// Culture used for every number formatted into the table cells.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru =
        System.Globalization.CultureInfo.GetCultureInfo(StringTable.StringAt333());

    private const string Layer = "EL_РАСЧЁТ_КАБЕЛЕЙ";
    /// <summary>
    /// Text height and row heights, in drawing units: title row, each header row, each data row and
    /// the merged note row.
    /// </summary>
    private const double TextH = 250;
    private const double HTitle = 600;
    private const double HHead = 900;
    private const double HData = 520;
    private const double HNote = 900;
    /// <summary>
    /// Width of the cores column and of each mark column in the need table; three marks give 4000 +
    /// 3 × 2600 = 11800.
    /// </summary>
    private const double NeedFirstW = 4000;
    private const double NeedMarkW = 2600;

    [CommandMethod("EL_CABLE_NEED")]
    public void CableNeed() => WithPickedPanel((doc, panel) => ApplyNeedSchedule(doc, panel, null));

    [CommandMethod("EL_CABLE_JOURNAL")]
    public void CableJournal() => WithPickedPanel((doc, panel) => ApplyJournalSchedule(doc, panel, null));

    /// <summary>
    /// Builds the need table from this one panel, with the panel name appended to the title.
    /// </summary>
    public static CableNeedTable NeedOf(Panel p) =>
        CableSchedules.Need(
            new[] { p },
            StringTable.GetString816() + p.Name);

    /// <summary>
    /// Shared setup for both commands; the action runs only when an export path and an active panel
    /// were both found.
    /// </summary>
    private static void WithPickedPanel(Action<Document, Panel> action)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var editor = doc.Editor;
        var path = ProjectService.ExportDiagramToTemp(editor);
        // A null export path ends the command without any message.
        if (path == null)
            return;
        var panel = ProjectService.FindActivePanel(ProjectService.LoadProject(path));
        if (panel is null)
        {
            editor.WriteMessage(StringTable.GetString786());
            return;
        }

        action(doc, panel);
    }

    internal static void ApplyNeedSchedule(Document doc, Panel panel, string? newMode)
    {
        ApplySchedule(doc, panel, StringTable.GetString817(), StringTable.GetString818(),
            (d, p) => RenderNeed(d, NeedOf(p), Point3d.Origin), newMode);
    }

    internal static void ApplyJournalSchedule(Document doc, Panel panel, string? newMode)
    {
        ApplySchedule(doc, panel, StringTable.GetString819(), StringTable.GetString820(),
            (d, p) => RenderJournal(d, p, Point3d.Origin), newMode);
    }

    /// <summary>
    /// The group key comes from the schedule kind and the panel Id, and the caption and panel name
    /// make up the group's label. The render callback draws at the origin, and its returned width
    /// is not used here.
    /// </summary>
    private static void ApplySchedule(Document doc, Panel panel, string kind, string caption,
        Action<Document, Panel> render, string? newMode)
    {
        BlockInserter.InsertionResult result = default;
        result = BlockInserter.ReplaceGroupLayout(doc, BlockInserter.BuildKey(kind, panel.Id),
            StringTable.GetString821() + caption + StringTable.GetString822() + panel.Name,
            () => render(doc, panel), false, null, null, newMode, default);
        var editor = doc.Editor;
        // Chooses the message suffix by whether ReplaceGroupLayout reports that an existing group
        // was replaced.
        var replaced = result.Replaced ? StringTable.GetString825() : StringTable.StringAt23();
        editor.WriteMessage(StringTable.GetString823() + panel.Name + StringTable.GetString824() + caption
            + replaced + StringTable.CachedString380());
    }

    public static double RenderNeed(Document doc, CableNeedTable t, Point3d at)
    {
        // With no marks, a single placeholder mark keeps at least one length column, so the table
        // always has at least two columns.
        var marks = t.Marks.Count == 0 ? new[] { StringTable.GetString799() } : t.Marks.ToArray();
        var widths = new[] { NeedFirstW }.Concat(from m in marks select NeedMarkW).ToArray();
        // With no rows, one placeholder row is added with one empty-value cell per mark. Otherwise
        // each row is the cores text followed by one formatted length per mark, and a null length
        // shows the empty-value string.
        var rows = t.Rows.Count == 0
            ? new List<string[]> { new[] { StringTable.GetString826() }.Concat(from m in marks select StringTable.StringAt23()).ToArray() }
            : (from row in t.Rows
               select new[] { row.CoresText }
                   .Concat(from len in row.LengthsM
                           select len.HasValue ? len.Value.ToString(StringTable.StringAt335(), Ru) : StringTable.StringAt23())
                   .ToArray()).ToList();
        // Two header rows; only column 0 of the data rows is left-aligned.
        return DrawTable(doc, t.Title,
            widths, rows, t.Footnote, at, new[] { 0 }, 2,
            tbl =>
            {
                var count = widths.Length;
                // These two rows are set shorter than the HHead height that DrawTable gave them.
                tbl.Rows[1].Height = 450;
                tbl.Rows[2].Height = 450;
                // Column 0 spans both header rows. If the merge throws, drawing goes on with the
                // cells left unmerged.
                try
                {
                    tbl.MergeCells(CellRange.Create(tbl, 1, 0, 2, 0));
                }
                catch
                {
                }

                tbl.Cells[1, 0].TextString = StringTable.aSk();
                if (count > 1)
                {
                    // Row 1 spans all mark columns as a group heading, and row 2 holds one mark
                    // name per column.
                    try
                    {
                        tbl.MergeCells(CellRange.Create(tbl, 1, 1, 1, count - 1));
                    }
                    catch
                    {
                    }

                    tbl.Cells[1, 1].TextString = StringTable.GetString833();
                    for (var i = 1; i < count; i++)
                        tbl.Cells[2, i].TextString = marks[i - 1];
                }
            });
    }

    public static double RenderJournal(Document doc, Panel p, Point3d at)
    {
        // Each journal entry becomes nine cells, matching JournalW and JournalHead. A missing
        // length or voltage drop shows a placeholder, and the current is always formatted.
        var rows = Elrotia.Domain.Calculators.CableSchedules.Journal(p).Select(r => new[]
        {
            r.Designation, r.From, r.To, r.Mark, r.CoresText,
            r.LengthM?.ToString(StringTable.CachedString507(), Ru) ?? StringTable.GetString799(), r.Installation,
            r.CurrentA.ToString(StringTable.GetString800(), Ru), r.DuPercent?.ToString(StringTable.GetString794(), Ru) ?? StringTable.GetString799()
        }).ToList();
        // An empty journal still gets one placeholder row, so the data area is never empty.
        if (rows.Count == 0)
            rows.Add(new[] { StringTable.StringAt23(), StringTable.StringAt23(), StringTable.GetString827(), StringTable.StringAt23(), StringTable.StringAt23(), StringTable.StringAt23(), StringTable.StringAt23(), StringTable.StringAt23(), StringTable.StringAt23() });
        var note = StringTable.GetString828();
        // One header row; columns 1 and 2 of the data rows are left-aligned.
        return DrawTable(doc, StringTable.GetString829() + p.Name, JournalW, rows, note, at, new[] { 1, 2 }, 1,
            tbl => { for (var i = 0; i < JournalHead.Length; i++) tbl.Cells[1, i].TextString = JournalHead[i]; });
    }

    private static readonly double[] JournalW =
        { 1500, 2600, 5200, 2800, 2400, 1300, 2600, 1200, 1200 };

    private static readonly string[] JournalHead = { StringTable.GetString830(),
        StringTable.GetString831(), StringTable.GetString832(), StringTable.GetString833(), StringTable.GetString834(),
        StringTable.GetString835(), StringTable.GetString836(), StringTable.GetString805(), StringTable.GetString814() };

    internal static double DrawTable(Document doc, string title, double[] widths,
        IReadOnlyList<string[]> rows, string note, Point3d at, int[] leftColumns, int headRows, Action<Table> fillHead)
    {
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        DrawingStandard.EnsureLayer(tr, db, StringTable.GetString796());
        var textStyle = DrawingStandard.EnsureTextStyle(tr, db);
        var tableStyle = DrawingStandard.EnsureTableStyle(tr, db, textStyle);
        var space = (BlockTableRecord)tr.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var cols = widths.Length;
        var table = new Table();
        table.SetDatabaseDefaults(db);
        table.TableStyle = tableStyle;
        // Row 0 is the title, then headRows header rows, then the data, then the note row. For
        // headRows = 2 and 3 data rows, firstData = 3 and footRow = 6, which gives a 7-row table.
        var firstData = 1 + headRows;
        var footRow = firstData + rows.Count;

        table.SetSize(footRow + 1, cols);
        table.Position = at;
        for (var col = 0; col < cols; col++)
        {
            table.Columns[col].Width = widths[col];
        }

        table.Rows[0].Height = HTitle;
        for (var row = 1; row < firstData; row++)
        {
            table.Rows[row].Height = HHead;
        }

        for (var row = firstData; row < footRow; row++)
        {
            table.Rows[row].Height = HData;
        }

        try
        {
            table.MergeCells(CellRange.Create(table, 0, 0, 0, cols - 1));
        }
        catch
        {
        }

        table.Cells[0, 0].TextString = title;

        table.Rows[footRow].Height = HNote;
        // Sets height, style and alignment on every cell before the caller fills the header, so
        // fillHead can still change header cells.
        for (var row = 0; row < table.Rows.Count; row++)
        {
            for (var col = 0; col < cols; col++)
            {
                var cell = table.Cells[row, col];
                cell.TextHeight = TextH;
                cell.TextStyleId = textStyle;
                cell.Alignment = row >= firstData && row < footRow && leftColumns.Contains(col)
                    ? CellAlignment.MiddleLeft
                    : CellAlignment.MiddleCenter;
            }
        }

        fillHead(table);
        // Copies as many cells as both the column count and the row length allow: shorter rows
        // leave trailing cells empty, and extra values are dropped.
        for (var row = 0; row < rows.Count; row++)
            for (var col = 0; col < cols && col < rows[row].Length; col++)
                table.Cells[firstData + row, col].TextString = rows[row][col];

        // The note row spans all columns. Its text is left-aligned after the merge, overriding the
        // centred default.
        try
        {
            table.MergeCells(CellRange.Create(table, footRow, 0, footRow, cols - 1));
        }
        catch
        {
        }

        table.Cells[footRow, 0].TextString = note;
        table.Cells[footRow, 0].Alignment = CellAlignment.MiddleLeft;

        // The table is added to model space before its block is recomputed and its layer set.
        // Disposing the transaction without reaching Commit discards all of it.
        space.AppendEntity(table);
        tr.AddNewlyCreatedDBObject(table, true);
        table.RecomputeTableBlock(true);
        table.Layer = StringTable.GetString796();
        // Passes headRows to the layout data, so header rows are described by the same count used
        // to build the table.
        TableSheetLayout.WriteLayoutXData(tr, db, table, 100, 1, headRows, 1, null, StringTable.StringAt23());
        tr.Commit();
        // The sum of the column widths, e.g. 18800 for the journal widths.
        return widths.Sum();
    }
}
