/*
 * Draws a model-space table that sums up a mixed panel: a merged title row, a header row, then
 * rows for the reference method, the linear method, the coincidence factor, the total and a
 * closing free-text line from the node. Render opens its own transaction, ensures the loads layer,
 * text style and table style, and fills the cells with ru-RU number formats. It then appends the
 * table, rebuilds its block and commits, returning the table's overall width so a caller can place
 * what follows.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elrotia.Domain.Calculators;

namespace Elrotia.AcadPlugin;

/// <summary>Итог смешанного щита: нагрузки справочного и линейного методов, коэффициент совмещения и сумма.</summary>
internal static class MixedPanelBlock
{
    /// <summary>
    /// Column widths in drawing units; their sum, 11600, is the width Render returns.
    /// </summary>
    private static readonly double[] ColW = [6000, 1500, 1500, 1300, 1300];
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Таблица итога от точки <paramref name="at"/>; возвращает её ширину.</summary>
    public static double Render(Document doc, string panelName, HierarchicalLoads.MixedNode mx, Point3d at)
    {
        Database db = doc.Database;
        using Transaction tr = db.TransactionManager.StartTransaction();
        DrawingStandard.EnsureLayer(tr, db, DrawingStandard.LayerLoads);
        ObjectId textStyle = DrawingStandard.EnsureTextStyle(tr, db);
        // Rows with a null load get only their name; the coincidence factor shows as 1 when the
        // node has none.
        var rows = new (string Name, PanelLoadResult? Load)[]
        {
            ("Справочный метод (Кс)", mx.Kc), ("Линейный метод (РТМ)", mx.Rtm),
            ("Коэффициент совмещения " + (mx.Coincidence ?? 1.0).ToString("0.##", Ru), null), ("Итого", mx.Total), (mx.Line, null),
        };
        var table = new Table();
        table.SetDatabaseDefaults(db);
        table.TableStyle = DrawingStandard.EnsureTableStyle(tr, db, textStyle);
        // Two rows more than the data: row 0 holds the title, row 1 the headers, and data row i
        // lands in table row i + 2.
        table.SetSize(rows.Length + 2, ColW.Length);
        table.Position = at;
        for (int c = 0; c < ColW.Length; c++) table.Columns[c].Width = ColW[c];
        for (int r = 0; r < rows.Length + 2; r++)
        {
            table.Rows[r].Height = 520;
            for (int c = 0; c < ColW.Length; c++)
            {
                table.Cells[r, c].TextHeight = 250;
                table.Cells[r, c].TextStyleId = textStyle;
                // Only the first column of the data rows is left-aligned; the title and headers
                // are centred.
                table.Cells[r, c].Alignment = r >= 2 && c == 0 ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
            }
        }
        // A failed merge is ignored, and the title then stays in its first cell only.
        try { table.MergeCells(CellRange.Create(table, 0, 0, 0, ColW.Length - 1)); } catch { }
        // The last table row (row 6 for five data rows) holds mx.Line, so it is merged across all
        // five columns.
        try { table.MergeCells(CellRange.Create(table, rows.Length + 1, 0, rows.Length + 1, ColW.Length - 1)); } catch { }
        table.Cells[0, 0].TextString = $"Итог смешанного щита — {panelName}";
        string[] head = ["Метод", "Pу, кВт", "Pр, кВт", "cosφ", "Iр, А"];
        for (int c = 0; c < head.Length; c++) table.Cells[1, c].TextString = head[c];
        for (int i = 0; i < rows.Length; i++)
        {
            table.Cells[i + 2, 0].TextString = rows[i].Name;
            // The factor row and the line row have no load, so their numeric cells stay empty.
            if (rows[i].Load is not { } p) continue;
            table.Cells[i + 2, 1].TextString = p.InstalledKw.ToString("0.00", Ru);
            table.Cells[i + 2, 2].TextString = p.CalculatedKw.ToString("0.00", Ru);
            table.Cells[i + 2, 3].TextString = p.PowerFactor.ToString("0.00", Ru);
            // Current shows up to two decimals (for example 12.5 becomes "12,5"), while the other
            // values always show two.
            table.Cells[i + 2, 4].TextString = p.CurrentA.ToString("0.##", Ru);
        }
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        table.Layer = DrawingStandard.LayerLoads;
        ms.AppendEntity(table);
        tr.AddNewlyCreatedDBObject(table, true);
        // Rebuilt after the table is added to the database, so its block matches the cell contents
        // and sizes set above.
        table.RecomputeTableBlock(true);
        tr.Commit();
        return ColW.Sum();
    }
}
