using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using AcadPropertyBridge;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Calculators;

namespace Elrotia.AcadPlugin;

/// <summary>
/// The table "calculation of current loads by cable" that the cable section window of the palette
/// hands over as a JSON file (environment variable ELROTIA_CABLECALC), drawn into the drawing.
/// </summary>
public class CableCalcTableCommands
{
    private const double TextH = 250;
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private static readonly string[] Head = { "№ линии", "P, кВт", "cos φ", "I, А", "Сеть", "Условия прокладки", "L, м", "Кабель", "Iтабл, А", "K", "Iдоп, А", "ΔU, В", "ΔU, %" };
    private static readonly double[] ColW = { 1500, 1200, 1000, 1200, 1500, 3000, 1000, 3500, 1200, 900, 1200, 1100, 1100 };

    [CommandMethod("EL_CABLE_TABLE")]
    [CommandMethod("EL_CABLECALC")] // the name the cable section window sends inside AutoCAD
    public void CableCalc()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        string? path = Environment.GetEnvironmentVariable("ELROTIA_CABLECALC");
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            doc.Editor.WriteMessage("\nEL_CABLE_TABLE: нет файла таблицы (ELROTIA_CABLECALC).");
            return;
        }
        var table = JsonSerializer.Deserialize<CableCalcTable>(File.ReadAllText(path)) ?? new CableCalcTable();
        var result = BlockInserter.ReplaceGroupLayout(doc, BlockInserter.BuildKey("EL_CABLECALC", 0), table.Title, () => Draw(doc.Database, table, Point3d.Origin));
        doc.Editor.WriteMessage($"\nТаблица «{table.Title}»: строк {table.Rows.Count}{(result.Replaced ? ", прежняя заменена" : "")}.");
    }

    private static string N(double? v, string format) => v is { } x ? x.ToString(format, Ru) : "—";

    private static void Draw(Database db, CableCalcTable table, Point3d at)
    {
        using var tr = db.TransactionManager.StartTransaction();
        DrawingStandard.EnsureLayer(tr, db, DrawingStandard.LayerCableCalc);
        ObjectId style = DrawingStandard.EnsureTextStyle(tr, db);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        int cols = Head.Length, n = table.Rows.Count, foot = 2 + n;
        var t = new Table();
        t.SetDatabaseDefaults(db);
        t.TableStyle = DrawingStandard.EnsureTableStyle(tr, db, style);
        t.SetSize(foot + 1, cols);
        t.Position = at;
        for (int c = 0; c < cols; c++) t.Columns[c].Width = ColW[c];
        for (int r = 0; r <= foot; r++)
        {
            t.Rows[r].Height = r == 1 ? 900 : r == foot ? 1100 : 600;
            for (int c = 0; c < cols; c++) { t.Cells[r, c].TextHeight = TextH; t.Cells[r, c].TextStyleId = style; t.Cells[r, c].Alignment = CellAlignment.MiddleCenter; }
        }
        t.MergeCells(CellRange.Create(t, 0, 0, 0, cols - 1));
        t.Cells[0, 0].TextString = table.Title;
        for (int c = 0; c < cols; c++) t.Cells[1, c].TextString = Head[c];
        for (int i = 0; i < n; i++)
        {
            var x = table.Rows[i];
            string[] v = { x.Line, N(x.PowerKw, "0.##"), N(x.Cos, "0.00"), N(x.CurrentA, "0.#"), x.Network, x.Conditions, N(x.LengthM, "0.#"),
                x.Cable, N(x.TableA, "0.#"), N(x.K, "0.##"), N(x.AllowedA, "0.#"), N(x.DuVolts, "0.##"), N(x.DuPercent, "0.##") };
            for (int c = 0; c < cols; c++) t.Cells[2 + i, c].TextString = v[c];
        }
        t.MergeCells(CellRange.Create(t, foot, 0, foot, cols - 1));
        t.Cells[foot, 0].TextString = table.Footnote;
        t.Cells[foot, 0].Alignment = CellAlignment.MiddleLeft;
        t.Layer = DrawingStandard.LayerCableCalc;
        ms.AppendEntity(t);
        tr.AddNewlyCreatedDBObject(t, true);
        t.RecomputeTableBlock(true);
        TableSheetLayout.WriteLayoutXData(tr, db, t, 100, 1, 2, 1, null, "");
        tr.Commit();
    }
}
