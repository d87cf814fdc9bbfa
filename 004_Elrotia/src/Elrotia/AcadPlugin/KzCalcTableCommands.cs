/*
 * Two AutoCAD commands put short-circuit current results into the drawing as a table. Each command
 * exports the diagram to a temp file, loads the project and builds an ScCalcDocument: a brief one
 * for the whole network, or a detailed one for the active panel. BlockInserter then inserts or
 * replaces a tagged block whose content comes from a DrawTable callback. The two calc-specific
 * DrawTable overloads turn the document into rows of (cells, background, merge) and pass them to
 * the general overload. The general overload builds and styles an AutoCAD Table in model space
 * inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcadPropertyBridge;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Models;
using Resources;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Таблицы результатов расчёта токов КЗ в чертеже: краткая по сети и поэлементная по щиту.
/// </summary>
public class KzCalcTableCommands
{
    private const string Layer = "EL_РАСЧЁТ_КАБЕЛЕЙ";
    private const double TextH = 250.0;
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo(StringTable.StringAt333());

    /// <summary>
    /// Builds the calc for the whole network: detail flag false, no panel id. The block tag uses
    /// index 0, so running the command again replaces the earlier brief table. The message reports
    /// the row count and whether a block was replaced.
    /// </summary>
    [CommandMethod("EL_KZ_NET")]
    public void Brief()
    {
        Document doc = AcadApp.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        string mesh = ProjectService.ExportDiagramToTemp(ed);
        // A null path from the export ends the command before any project is loaded or anything is
        // drawn.
        if (mesh is null) return;
        Project project = ProjectService.LoadProject(mesh);
        ScCalcDocument calc = ScCalcReport.Build(project.Name, project.Panels, project.Supply, project.Design, false, null);
        var outcome = BlockInserter.InsertOrReplace(doc, BlockInserter.Tag(StringTable.BriefHostKey(), 0), StringTable.BriefHostTitle(),
            () => DrawTable(doc, calc, Point3d.Origin), false, null, null, null, 0);
        ed.WriteMessage($"{StringTable.BriefDonePrefix()}{calc.Brief.Count}{(outcome.Replaced ? StringTable.CachedString489() : StringTable.StringAt23())}{StringTable.CachedString380()}");
    }

    /// <summary>
    /// The tag is keyed by panel.Id, so each panel keeps its own detailed table, and a rerun
    /// replaces only that panel's block.
    /// </summary>
    [CommandMethod("EL_KZ_CALC")]
    public void Detailed()
    {
        Document doc = AcadApp.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        string mesh = ProjectService.ExportDiagramToTemp(ed);
        if (mesh is null) return;
        Project project = ProjectService.LoadProject(mesh);
        Panel panel = ProjectService.FindActivePanel(project);
        if (panel is null)
        {
            ed.WriteMessage(StringTable.GetString786());
            return;
        }
        ScCalcDocument calc = ScCalcReport.Build(project.Name, project.Panels, project.Supply, project.Design,
            true, panel.Id);
        // A panel with no calculation points gets a message and no table, so an empty block is
        // never inserted.
        if (calc.Points.Count == 0)
        {
            ed.WriteMessage(StringTable.DetailNoDataPrefix() + panel.Name + StringTable.DetailNoDataSuffix());
            return;
        }
        var outcome = BlockInserter.InsertOrReplace(doc, BlockInserter.Tag(StringTable.DetailHostKey(), panel.Id), StringTable.DetailHostTitle() + panel.Name,
            () => DrawTable(doc, calc, panel.Name, Point3d.Origin), false, null, null, null, 0);
        ed.WriteMessage($"{StringTable.DetailDonePrefix()}{panel.Name}{StringTable.DetailDoneMiddle()}{calc.Points.Count}{(outcome.Replaced ? StringTable.CachedString489() : StringTable.StringAt23())}{StringTable.CachedString380()}");
    }

    /// <summary>
    /// Each brief row becomes six cells. The point name is indented three spaces per depth level,
    /// with negative depth clamped to zero, so depth 2 gives six spaces. The last cell shows Check
    /// when it is non-empty and Note otherwise. A null color means the general overload leaves the
    /// background unset.
    /// </summary>
    private static void DrawTable(Document doc, ScCalcDocument calc, Point3d at)
    {
        List<(string[] Cells, Color Bg, bool Merge)> data = [];
        foreach (ScRow r in calc.Brief)
        {
            data.Add((
                [
                    new string(' ', Math.Max(0, r.Depth) * 3) + r.Point,
                    Cell(r.Ik3Max),
                    Cell(r.Iud),
                    Cell(r.Ik1Max),
                    Cell(r.Ik1Min),
                    r.Check.Length > 0 ? r.Check : r.Note,
                ],
                r.Check.StartsWith(StringTable.BriefFailMarker()) ? Color.FromRgb(0xF6, 0xD2, 0xD2) : null!,
                false));
        }
        // Notes and the method line follow the data as full-width merged rows. The method line
        // joins only items two to four of calc.Method.
        foreach (string note in calc.Notes) data.Add(([note], null!, true));
        data.Add(([StringTable.MethodPrefix() + string.Join(StringTable.StringAt46(), calc.Method.Skip(1).Take(3))], null!, true));
        DrawTable(doc, BriefHead, BriefW, calc.Title, at, data);
    }

    /// <summary>
    /// For each point this emits a merged title row, a copy of the column header, one row per
    /// element, the maximum and minimum sum rows, and then the formulas, conclusion and notes as
    /// merged rows. The header goes in as data and head is null, because it repeats once per point.
    /// </summary>
    private static void DrawTable(Document doc, ScCalcDocument calc, string locationTitle, Point3d at)
    {
        List<(string[] Cells, Color Bg, bool Merge)> data = [];
        foreach (var point in calc.Points)
        {
            data.Add(([Capitalize(point.Title)], Color.FromRgb(0xE1, 0xE8, 0xF4), true));
            data.Add((DetHead, Color.FromRgb(0xF0, 0xF3, 0xF8), false));
            foreach (var el in point.Elements)
                data.Add((
                    [
                        el.Name,
                        el.Data + StringTable.GetString1111() + el.Basis,
                        Impedance((double?)el.Z1.R), Impedance((double?)el.Z1.X),
                        Impedance((double?)el.Z0?.R), Impedance((double?)el.Z0?.X),
                    ],
                    null!, false));
            // A missing zero-sequence impedance (null Z0Max or Z0Min) reaches Impedance as null
            // and shows the placeholder text.
            data.Add((
                [
                    StringTable.SumRowTitle(),
                    StringTable.StringAt23(),
                    Impedance((double?)point.Z1Max.R), Impedance((double?)point.Z1Max.X),
                    Impedance((double?)point.Z0Max?.R), Impedance((double?)point.Z0Max?.X),
                ],
                Color.FromRgb(0xF8, 0xF8, 0xF8), false));
            data.Add((
                [
                    StringTable.MinRowTitle(),
                    StringTable.MinRowBasis(),
                    Impedance((double?)point.Z1Min.R), Impedance((double?)point.Z1Min.X),
                    Impedance((double?)point.Z0Min?.R), Impedance((double?)point.Z0Min?.X),
                ],
                Color.FromRgb(0xF8, 0xF8, 0xF8), false));
            foreach (string f in point.Formulas) data.Add(([f], null!, true));
            // The conclusion is tinted red when it contains the fail marker and green otherwise.
            // An empty conclusion adds no row.
            if (point.Conclusion.Length > 0)
                data.Add(([point.Conclusion],
                    point.Conclusion.Contains(StringTable.DetailFailMarker()) ? Color.FromRgb(0xF6, 0xD2, 0xD2) : Color.FromRgb(0xD6, 0xF0, 0xDD), true));
            if (point.Notes.Count > 0) data.Add(([string.Join(StringTable.CachedString518(), point.Notes)], null!, true));
        }
        DrawTable(doc, null, DetW, calc.Title + StringTable.SiteTitleInfix() + locationTitle + StringTable.SiteTitleSuffix(), at, data);
    }

    /// <summary>Чертёж таблицы: заголовок и первые 2 столбца - по левому краю.</summary>
    private static void DrawTable(Document doc, string[]? head, double[] widths, string title, Point3d at,
        List<(string[] Cells, Color Bg, bool Merge)> data)
    {
        // Row 0 holds the title. Row 1 holds the header when head is given, and data row i goes to
        // table row first + i. For example, a brief table with 5 data rows has first = 2 and 7
        // rows in total.
        Database db = doc.Database;
        using Transaction tr = db.TransactionManager.StartTransaction();
        DrawingStandard.EnsureLayer(tr, db, StringTable.GetString796());
        ObjectId textStyle = DrawingStandard.EnsureTextStyle(tr, db);
        ObjectId tableStyle = DrawingStandard.EnsureTableStyle(tr, db, textStyle);

        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        int cols = widths.Length;
        int first = head is null ? 1 : 2;
        int rows = first + data.Count;
        var table = new Table();
        table.SetDatabaseDefaults(db);
        table.TableStyle = tableStyle;
        table.SetSize(rows, cols);
        table.Position = at;
        for (int c = 0; c < cols; c++) table.Columns[c].Width = widths[c];
        for (int r = 0; r < rows; r++)
        {
            // The title row is taller (650) than every other row (520).
            table.Rows[r].Height = r == 0 ? 650.0 : 520.0;
            for (int c = 0; c < cols; c++)
            {
                Cell cell = table.Cells[r, c];
                cell.TextHeight = TextH;
                cell.TextStyleId = textStyle;
                // The first two columns and the title and header rows are left-aligned. Value
                // columns in data rows are centered.
                cell.Alignment = (c <= 1 || r < first) ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
            }
        }
        for (int r = 0; r < rows; r++)
        {
            // Clears any merges left from defaults before the chosen merges are applied. The
            // exception is swallowed when a row has nothing to unmerge.
            try { table.UnmergeCells(CellRange.Create(table, r, 0, r, cols - 1)); } catch { /* уже без слияний */ }
        }
        try { table.MergeCells(CellRange.Create(table, 0, 0, 0, cols - 1)); } catch { }
        table.Cells[0, 0].TextString = title;
        if (head is not null)
            for (int c = 0; c < cols; c++) table.Cells[1, c].TextString = head[c];
        for (int i = 0; i < data.Count; i++)
        {
            int r = first + i;
            var (cells, bg, merge) = data[i];
            // A merged row uses only cells[0]. The background is set on the merged cell alone.
            if (merge)
            {
                try { table.MergeCells(CellRange.Create(table, r, 0, r, cols - 1)); } catch { }
                table.Cells[r, 0].TextString = cells[0];
                table.Cells[r, 0].Alignment = CellAlignment.MiddleLeft;
                if (bg is not null) table.Cells[r, 0].BackgroundColor = bg;
            }
            else
            {
                // Extra cells beyond the column count are ignored, and a short array leaves the
                // remaining cells empty.
                for (int c = 0; c < cols && c < cells.Length; c++)
                {
                    table.Cells[r, c].TextString = cells[c];
                    if (bg is not null) table.Cells[r, c].BackgroundColor = bg;
                }
            }
        }
        // The table must be in model space and registered with the transaction before
        // RecomputeTableBlock runs and before it is reopened to set its layer.
        space.AppendEntity(table);
        tr.AddNewlyCreatedDBObject(table, true);
        table.RecomputeTableBlock(true);
        ((Entity)tr.GetObject(table.ObjectId, OpenMode.ForWrite)).Layer = StringTable.GetString796();
        // Merged rows are passed as absolute table indices, and first - 1 is passed as the header
        // row count. For example, a merged data row at index 3 with first = 2 is table row 5.
        TableSheetLayout.WriteLayoutXData(tr, db, table, 100.0, 1, first - 1, 0,
            data.Select((row, index) => (row, index)).Where(p => p.row.Merge).Select(p => first + p.index),
            StringTable.StringAt23());
        // If any earlier step throws, the using block disposes the transaction without a commit,
        // so no table is added.
        tr.Commit();
    }

    /// <summary>
    /// Null or infinite values show the placeholder. Any other value is formatted with the fixed
    /// format string in the Ru culture.
    /// </summary>
    private static string Cell(double? d) =>
        d is double v && !double.IsInfinity(v) ? v.ToString(StringTable.CachedString505(), Ru) : StringTable.GetString799();
    /// <summary>
    /// Values with an absolute size of 100 or more use a different format string from smaller ones.
    /// For example, -150 takes the first format and 12.3 takes the second.
    /// </summary>
    private static string Impedance(double? d) =>
        d is double v ? v.ToString(Math.Abs(v) >= 100 ? StringTable.CachedString507() : StringTable.CachedString509(), Ru) : StringTable.GetString799();

    /// <summary>Первая буква - в верхнем регистре.</summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0], Ru) + s[1..];

    /// <summary>Столбцы краткой таблицы: пункт, Iкз3 max, Iуд, Iкз1 max, Iкз1 min, примечание.</summary>
    private static readonly string[] BriefHead = [StringTable.ColPoint(), StringTable.ColIk3Max(), StringTable.ColIud(), StringTable.ColIk1Max(), StringTable.ColIk1Min(),
                                                   StringTable.ColComment()];
    /// <summary>
    /// Six widths to match the six BriefHead columns. The general overload takes the column count
    /// from the widths array, so brief rows must also have six cells.
    /// </summary>
    private static readonly double[] BriefW = [6000.0, 1700.0, 1500.0, 1700.0, 1700.0, 9000.0];

    /// <summary>Столбцы поэлементной таблицы.</summary>
    private static readonly string[] DetHead = [StringTable.ColChainLink(), StringTable.ColDataAndBasis(), StringTable.ColR1(), StringTable.ColX1(),
                                                StringTable.ColR0(), StringTable.ColX0()];
    /// <summary>
    /// Six widths to match DetHead and the six cells of each element and sum row.
    /// </summary>
    private static readonly double[] DetW = [3200.0, 12500.0, 1500.0, 1500.0, 1500.0, 1500.0];
}
