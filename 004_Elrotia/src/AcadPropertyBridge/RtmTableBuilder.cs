/*
 * Builds a load-calculation table in AutoCAD from an RtmFormResult and places it in model space at
 * the given point, all within one transaction. Rows are laid out top to bottom as a title, a
 * header, a column-number row, one row per result item, a total row and, if there is a note, a
 * note row. Many cells hold formulas assembled from StringTable fragments with 1-based row numbers
 * spliced in, so the row indices computed here must stay in step with those numbers. The layer,
 * text style and table style are ensured before the table is created; after it is appended, the
 * table is recomputed, moved to the layer and given layout xdata before commit.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Resources;

namespace AcadPropertyBridge
{
    internal static class RtmTableBuilder
    {
        /// <summary>
        /// The table is moved onto this layer after creation, and the layer is ensured first so the
        /// assignment can succeed.
        /// </summary>
        private const string Layer = "EL_НАГРУЗКИ";
        /// <summary>
        /// Default cell text height; the column-number row and the note cell use 200 instead.
        /// </summary>
        private const double TextH = 250.0;
        private const double HData = 520.0;          // строки с формулами
        private const double HHead = 1500.0;         // шапка
        private const double HNum = 420.0;
        private const double HTitle = 600.0;

        /// <summary>
        /// Sixteen header texts; the length of this array sets the column count, so ColW needs
        /// exactly as many entries because it is indexed by the same column loop.
        /// </summary>
        private static readonly string[] Head =
        {
            StringTable.RtmHead01(),
            StringTable.RtmHead02(),
            StringTable.RtmHead03(),
            StringTable.RtmHead04(),
            StringTable.RtmHead05(),
            StringTable.GetString804(),
            StringTable.RtmHead07(),
            StringTable.RtmHead08(),
            StringTable.RtmHead09(),
            StringTable.RtmHead10(),
            StringTable.RtmHead11(),
            StringTable.RtmHead12(),
            StringTable.RtmHead13(),
            StringTable.RtmHead14(),
            StringTable.RtmHead15(),
            StringTable.GetString805()
        };

        /// <summary>
        /// Column widths in drawing units; they sum to 27300, which is both Width and the basis of
        /// the note-row height estimate.
        /// </summary>
        private static readonly double[] ColW =
        {
            7000, 1100, 1400, 1600, 1100, 1200, 1200, 1500,
            1700, 1500, 1100, 1100, 1500, 1500, 1500, 1300
        };

        /// <summary>Общая ширина таблицы.</summary>
        public static double Width => ColW.Sum();

        /// <summary>
        /// result.NodeName is concatenated and then tested with EndsWith, so it must not be null;
        /// result.Rows may be empty.
        /// </summary>
        public static void BuildTable(Document doc, RtmFormResult result, Point3d origin)
        {
            Database db = doc.Database;
            using Transaction tr = db.TransactionManager.StartTransaction();
            DrawingStandard.EnsureLayer(tr, db, Layer);
            ObjectId styleId = DrawingStandard.EnsureTextStyle(tr, db);
            ObjectId tableStyleId = DrawingStandard.EnsureTableStyle(tr, db, styleId);
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

            int cols = Head.Length;
            int nRows = result.Rows.Count;
            bool hasNote = !string.IsNullOrEmpty(result.Note);
            // Example: 5 data rows plus a note gives 3 + 5 + 1 + 1 = 10 rows.
            int rows = 3 + nRows + 1 + (hasNote ? 1 : 0);   // 3 шапки + строки + итог (+примечание)

            var table = new Table();
            table.SetDatabaseDefaults(db);
            table.TableStyle = tableStyleId;
            table.SetSize(rows, cols);
            table.Position = origin;

            for (int c = 0; c < cols; c++) table.Columns[c].Width = ColW[c];
            table.Rows[0].Height = HTitle;
            table.Rows[1].Height = HHead;
            table.Rows[2].Height = HNum;
            for (int r = 3; r < rows; r++) table.Rows[r].Height = HData;

            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    Cell cell = table.Cells[r, c];
                    cell.TextHeight = r == 2 ? 200 : TextH;
                    cell.TextStyleId = styleId;
                    // Column 0 is left-aligned from the first data row down, covering item names,
                    // the total label and the note.
                    cell.Alignment = (r >= 3 && c == 0) ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
                }

            // A failed merge is ignored, leaving the title in cell 0,0 alone.
            try { table.MergeCells(CellRange.Create(table, 0, 0, 0, cols - 1)); } catch { }
            // The suffix depends on whether the result is a trunk line.
            table.Cells[0, 0].TextString = StringTable.RtmTitlePrefix() + result.NodeName
                + (result.TrunkLine ? StringTable.RtmTrunkSuffix() : StringTable.StringAt23());

            for (int c = 0; c < cols; c++)
            {
                table.Cells[1, c].TextString = Head[c];
                table.Cells[2, c].TextString = (c + 1).ToString();
            }

            int first = 3;                                            // первая строка данных
            for (int i = 0; i < nRows; i++)
            {
                // r is the zero-based table row and n its 1-based number used in the formulas; for
                // the first item r = 3 and n = 4.
                int r = first + i, n = r + 1;
                RtmFormRow row = result.Rows[i];

                table.Cells[r, 0].TextString = row.Name;
                table.Cells[r, 1].TextString = row.N.ToString();
                table.Cells[r, 2].TextString = FormatNumber(row.Pn1);
                DrawingStandard.SetFormula(table.Cells[r, 3],
                    $"{StringTable.RtmFormula01()}{n}{StringTable.RtmFormula02()}{n}");
                table.Cells[r, 4].TextString = FormatNumber(row.Ki);
                table.Cells[r, 5].TextString = FormatNumber(row.Cos);
                DrawingStandard.SetFormula(table.Cells[r, 6],
                    $"{StringTable.RtmFormula03()}{n}{StringTable.RtmFormula04()}");
                DrawingStandard.SetFormula(table.Cells[r, 7],
                    $"{StringTable.RtmFormula05()}{n}{StringTable.RtmFormula06()}{n}");
                DrawingStandard.SetFormula(table.Cells[r, 8],
                    $"{StringTable.RtmFormula07()}{n}{StringTable.RtmFormula08()}{n}");
                DrawingStandard.SetFormula(table.Cells[r, 9],
                    $"{StringTable.RtmFormula01()}{n}{StringTable.RtmFormula02()}{n}{StringTable.RtmFormula09()}");
            }

            // With 5 data rows, the total sits at index 8, numbered 9 in formulas.
            int total = first + nRows;                                // строка итога
            int totalNo = total + 1;                                  // её 1-based номер
            var tr2 = result.Total;
            // The label is chosen by an ordinal suffix check on the node name.
            table.Cells[total, 0].TextString = result.NodeName.EndsWith(StringTable.RtmTotalNodeSuffix(), StringComparison.Ordinal)
                ? StringTable.RtmTotalLabelAlt() : StringTable.RtmTotalLabel();
            // Produces 0 when there are no rows.
            table.Cells[total, 1].TextString = result.Rows.Sum(r => r.N).ToString();

            // With no data rows the range would be a = 4, b = 3, so the column sums and the
            // formulas derived from them are skipped.
            if (nRows > 0)
            {
                // For 5 data rows the summed range runs from 4 to 8.
                int a = first + 1, b = first + nRows;                 // 1-based диапазон строк данных
                DrawingStandard.SetFormula(table.Cells[total, 3],
                    $"{StringTable.RtmFormula10()}{a}{StringTable.RtmFormula11()}{b}{StringTable.StringAt364()}");
                DrawingStandard.SetFormula(table.Cells[total, 7],
                    $"{StringTable.RtmFormula12()}{a}{StringTable.RtmFormula13()}{b}{StringTable.StringAt364()}");
                DrawingStandard.SetFormula(table.Cells[total, 8],
                    $"{StringTable.RtmFormula14()}{a}{StringTable.RtmFormula15()}{b}{StringTable.StringAt364()}");
                DrawingStandard.SetFormula(table.Cells[total, 9],
                    $"{StringTable.RtmFormula16()}{a}{StringTable.RtmFormula17()}{b}{StringTable.StringAt364()}");
                // Cell 4 is left empty unless SumPn is positive; cells 5 and 6 likewise depend on
                // SumKiPn.
                if (tr2.SumPn > 0)
                {
                    DrawingStandard.SetFormula(table.Cells[total, 4],
                        $"{StringTable.RtmFormula07()}{totalNo}{StringTable.RtmFormula18()}{totalNo}");
                }
                if (tr2.SumKiPn > 0)
                {
                    DrawingStandard.SetFormula(table.Cells[total, 6],
                        $"{StringTable.RtmFormula19()}{totalNo}{StringTable.RtmFormula20()}{totalNo}");
                    DrawingStandard.SetFormula(table.Cells[total, 5],
                        $"{StringTable.RtmFormula21()}{totalNo}{StringTable.RtmFormula22()}");
                }
            }
            // Columns 10 to 13 hold fixed values taken from result.Total rather than formulas.
            table.Cells[total, 10].TextString = tr2.Neff.ToString(StringTable.StringAt335());
            table.Cells[total, 11].TextString = FormatNumber(tr2.Kr);
            table.Cells[total, 12].TextString = FormatNumber(tr2.Pp);
            table.Cells[total, 13].TextString = FormatNumber(tr2.Qp);
            DrawingStandard.SetFormula(table.Cells[total, 14],
                $"{StringTable.RtmFormula23()}{totalNo}{StringTable.RtmFormula24()}{totalNo}{StringTable.RtmFormula22()}");
            // Single-phase results use the phase voltage, formatted with the invariant culture,
            // while others use the line-voltage text.
            DrawingStandard.SetFormula(table.Cells[total, 15],
                result.SinglePhase
                    ? $"{StringTable.RtmFormula25()}{totalNo}{StringTable.RtmFormula27()}{Elrotia.Domain.Models.Mains.PhaseKv.ToString(CultureInfo.InvariantCulture)}"
                    : $"{StringTable.RtmFormula25()}{totalNo}{StringTable.RtmFormula26()}{Elrotia.Domain.Models.Mains.LineKvInvariant}{StringTable.StringAt364()}");

            if (hasNote)                                              // примечание-строка
            {
                // The note row is always the last row, directly below the total.
                int noteRow = total + 1;
                try { table.MergeCells(CellRange.Create(table, noteRow, 0, noteRow, cols - 1)); } catch { }
                table.Cells[noteRow, 0].Alignment = CellAlignment.MiddleLeft;
                table.Cells[noteRow, 0].TextHeight = 200;
                table.Cells[noteRow, 0].TextString = result.Note;
                // Roughly estimates characters per line from the total width: 27300 / 150 = 182.
                double cpl = ColW.Sum() / 150.0;
                // Example: a 400-character note needs ceil(400 / 182) = 3 lines, giving 3 × 250 ×
                // 0.8 × 1.7 + 160 = 1180, which exceeds HData.
                double needed = Math.Ceiling(result.Note.Length / cpl) * TextH * 0.8 * 1.7 + 160;
                table.Rows[noteRow].Height = Math.Max(HData, needed);
            }

            // The table must be in model space and registered with the transaction before
            // RecomputeTableBlock can rebuild its geometry from the final sizes and contents.
            ms.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);
            table.RecomputeTableBlock(true);
            ((Entity)tr.GetObject(table.ObjectId, OpenMode.ForWrite)).Layer = Layer;
            // The value passed differs only by whether a note row exists.
            TableSheetLayout.WriteLayoutXData(tr, db, table, 100.0, 1, 2, hasNote ? 2 : 1, null, StringTable.StringAt23());
            tr.Commit();
        }

        private static string FormatNumber(double v)
        {
            // Format and culture come from StringTable, so output does not depend on the current
            // thread culture.
            return v.ToString(StringTable.GetString794(), CultureInfo.GetCultureInfo(StringTable.StringAt333()));
        }
    }
}
