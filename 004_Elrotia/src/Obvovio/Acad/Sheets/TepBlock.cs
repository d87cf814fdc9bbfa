/*
 * Draws a table of indicators with a centred title above it, and holds the data that table shows.
 * TepData.From turns raw string rows into column headings and rows of name, values and unit.
 * TepBlock.Render lays these out as an AutoCAD Table with a header row. MeasureMm runs Render
 * through PlacedContent.Measure to learn the drawn height, which Render hands back through the
 * static _lastMm field, so the two calls must not run concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;

namespace Obvovio.Acad.Sheets;

/// <summary>Таблица показателей с заголовком над ней.</summary>
public static class TepBlock
{
    /// <summary>
    /// Millimetres before scaling: name column 70, value columns at most 25 each, unit column 25,
    /// header row 15, data rows 8.
    /// </summary>
    private const double NameW = 70, InputW = 25, UnitW = 25, HeadH = 15, RowH = 8, TextH = 2.5, TitleH = 3.5;
    public const double CaptionH = 7;

    /// <summary>
    /// Высота блока — не константа: таблица растёт с числом строк. 
    /// Считается через Render, не меньше шапки с заголовком и строк по RowH.
    /// </summary>
    public static double MeasureMm(Document doc, TepData table)
    {
        // Reset first so a Render that fails before writing the field leaves 0 and the minimum
        // below applies.
        _lastMm = 0;
        PlacedContent.Measure(doc.Database, () => Render(doc, table));
        // Never less than header, caption band and rows; e.g. 3 rows give 15 + 7 + 3 × 8 = 46 mm
        // even if the drawn table is shorter.
        return Math.Max(_lastMm, HeadH + CaptionH + RowH * table.Rows.Count);
    }
    // Render сам пишет высоту в это поле
    private static double _lastMm;

    public static void Render(Document doc, TepData table, Point3d? at = null)
    {
        var db = doc.Database;
        double k = SheetHost.GetUnitsPerMm(db);
        using var tr = db.TransactionManager.StartTransaction();
        var style = SheetHost.GetTextStyle(tr, db);
        string layer = SheetHost.Layer;
        var tableStyle = SheetHost.GetTableStyle(tr, db, style);

        var ms = (BlockTableRecord)tr.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

        // Columns are name, one per heading, then unit. Value columns share 90 mm but stay at most
        // 25 mm: 2 headings give 25 each, 5 give 18, so from 4 headings up the table is 70 + 90 +
        // 25 = 185 mm wide.
        int cols = table.Columns.Count + 2;
        var widths = new double[cols];
        double w = Math.Min(InputW, 90.0 / Math.Max(1, table.Columns.Count));
        widths[0] = NameW;
        for (int i = 0; i < table.Columns.Count; i++) widths[1 + i] = w;
        widths[cols - 1] = UnitW;

        // With a point, that point is the top of the caption band and the table starts CaptionH
        // below it; the title's bottom sits 3 mm above the table, centred on the summed widths.
        double x = at?.X ?? 0;
        double y = at.HasValue ? at.Value.Y - CaptionH * k : 0;

        // заголовок над таблицей
        var title = new MText
        {
            Contents = StringTable.GetString754(),
            TextHeight = TitleH * k,
            TextStyleId = style,
            Location = new Point3d(x + widths.Sum() * k / 2, y + 3 * k, 0),
            Attachment = AttachmentPoint.BottomCenter
        };
        if (layer.Length > 0) title.Layer = layer;
        ms.AppendEntity(title);
        tr.AddNewlyCreatedDBObject(title, true);

        var t = new Table();
        t.SetDatabaseDefaults(db);
        t.TableStyle = tableStyle;
        // One extra row for the header; the following try undoes any merge across the first row
        // and ignores it if unmerging throws.
        t.SetSize(table.Rows.Count + 1, cols);
        // первая строка не должна быть объединённой
        try { t.UnmergeCells(CellRange.Create(t, 0, 0, 0, cols - 1)); } catch { }
        t.Position = new Point3d(x, y, 0);

        for (int j = 0; j < cols; j++) t.Columns[j].Width = widths[j] * k;
        t.Rows[0].Height = HeadH * k;
        for (int r = 1; r <= table.Rows.Count; r++) t.Rows[r].Height = RowH * k;

        for (int r = 0; r <= table.Rows.Count; r++)
        {
            for (int j = 0; j < cols; j++)
            {
                var cell = t.Cells[r, j];
                cell.TextHeight = TextH * k;
                cell.TextStyleId = style;
                // Header cells and all value and unit cells are centred; only the name column of
                // data rows is left-aligned.
                cell.Alignment = (r == 0 || j != 0) ? CellAlignment.MiddleCenter : CellAlignment.MiddleLeft;
                // Header texts come from StringTable, value headings being a fixed prefix joined
                // to the column name; data cells take the row's name, the value at j - 1, and the
                // unit last.
                string val = r == 0
                    ? (j == 0 ? StringTable.GetString757() : j == cols - 1 ? StringTable.GetString756() : StringTable.GetString755() + table.Columns[j - 1])
                    : (j == 0 ? table.Rows[r - 1].Item1
                        : j == cols - 1 ? table.Rows[r - 1].Item3
                        : table.Rows[r - 1].Item2[j - 1]);
                // Empty strings are not written, so those cells keep what the table style gives
                // them.
                if (val.Length > 0) cell.TextString = val;
            }
        }

        ms.AppendEntity(t);
        tr.AddNewlyCreatedDBObject(t, true);
        // The table block is recomputed after it joins the database, so the Height read below
        // reflects its content.
        t.RecomputeTableBlock(true);
        if (layer.Length > 0) t.Layer = layer;
        // Drawing units divided by k plus the caption band; if reading Height throws, 0 makes
        // MeasureMm use its minimum.
        try { _lastMm = CaptionH + t.Height / k; } catch { _lastMm = 0; }
        tr.Commit();
    }
}

/// <summary>Данные таблицы показателей.</summary>
public sealed class TepData
{
    /// <summary>[0] — заголовки столбцов, далее по строке на запись: имя, единица, значения.</summary>
    public static TepData From(List<string[]> raw)
    {
        // Returns null for no input or an empty heading row.
        if (raw == null || raw.Count == 0 || raw[0].Length == 0) return null;
        var t = new TepData();
        t.Columns.AddRange(raw[0]);
        // Rows with fewer than two cells are skipped. Cell 0 is the name, cell 1 the unit, cells
        // 2.. the values; missing values are padded, e.g. 3 headings and row [A, u, 1] give values
        // [1, pad, pad].
        foreach (var r in raw.Skip(1))
            if (r.Length >= 2) t.Rows.Add((r[0], Enumerable.Range(0, t.Columns.Count).Select(i => 2 + i < r.Length ? r[2 + i] : StringTable.StringAt23()).ToArray(), r[1]));
        return t;
    }

    public List<string> Columns { get; } = new();
    public List<(string Welder, string[] Values, string Spend)> Rows { get; } = new();
}
