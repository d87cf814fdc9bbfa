/*
 * Writes a one-sheet xlsx cable requirement table from the rows, marks and footnote returned by
 * CableSchedules.Need. Each table row becomes a sheet row and each mark a column of lengths in
 * metres, with a per-row total column on the right and a totals row below. When there are no rows,
 * the sheet gets only the title, the subtitle and a message, and it is saved early. Otherwise a
 * two-row header starts at row 4, the data starts at row 6, the totals row follows, and the
 * footnote sits two rows below that. Row and column sums are added up as cells are written, so the
 * totals are plain values rather than formulas.
 */
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;

namespace Elrotia.Excel
{
    /// <summary>
    /// Таблица за зарежданията на кабелите: редове = редовете на таблицата на потребностите,
    /// колони = уникални маркировки, клетка = дължина в m, колона и ред „Общо".
    /// <para><b>DISCLAIMER:</b> Индикативна таблица; не замества проекта.</para>
    /// </summary>
    public static class CableRequirementExporter
    {
        public static void Export(string projectName,
                                  IReadOnlyList<Panel> panels,
                                  string xlsxPath,
                                  string? code = null,
                                  string? stage = null)
        {
            // Need builds, from all panels, the rows, the ordered mark list and the footnote used
            // below.
            var table = CableSchedules.Need(panels, "Таблица за зарежданията на кабелите");

            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Зареждания на кабели");

            ws.Cell(1, 1).Value = "ТАБЛИЦА ЗА ЗАРЕЖДАНИЯТА НА КАБЕЛИТЕ";
            var sub = new List<string> { "Обект: " + projectName };
            if (!string.IsNullOrWhiteSpace(code)) sub.Add("Шифр: " + code);
            if (!string.IsNullOrWhiteSpace(stage)) sub.Add("Етап: " + stage);
            ws.Cell(2, 1).Value = string.Join("  |  ", sub);

            // With no rows there are no mark columns, so the merges span a fixed four columns; the
            // file is still saved, so the caller always gets an output.
            if (table.Rows.Count == 0)
            {
                ws.Cell(4, 1).Value = "Няма линии/кабели за разполагане.";
                ws.Range(1, 1, 1, 4).Merge().Style.Font.SetBold().Font.SetFontSize(13);
                ws.Range(2, 1, 2, 4).Merge();
                ws.Columns().AdjustToContents();
                wb.SaveAs(xlsxPath);
                return;
            }

            var marks = table.Marks;
            // The width depends on the number of marks, e.g. three marks give lastCol = 5: line
            // text in column 1, marks in columns 2..4, totals in column 5.
            int lastCol = 1 + marks.Count + 1; // линия | маркировки… | Общо

            // --- Заглавие (1-ви ред) и обект (2-ри ред) ---
            ws.Range(1, 1, 1, lastCol).Merge().Style.Font.SetBold().Font.SetFontSize(13)
              .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Range(2, 1, 2, lastCol).Merge();

            // --- Заглавия на колоните: линия / [обхват Кабелен дневник → маркировки] / Общо ---
            int r = 4;
            // The line and total headers are merged over rows 4 and 5, so they sit beside the
            // two-level mark header.
            ws.Range(r, 1, r + 1, 1).Merge().SetValue("ЛИНИЯ")
              .Style.Font.SetBold().Alignment.SetVertical(XLAlignmentVerticalValues.Center)
              .Alignment.SetWrapText(true).Fill.SetBackgroundColor(XLColor.SteelBlue)
              .Font.SetFontColor(XLColor.White);
            ws.Range(r, 2, r, 1 + marks.Count).Merge().SetValue("КАБЕЛЕН ДНЕВНИК")
              .Style.Font.SetBold().Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
              .Fill.SetBackgroundColor(XLColor.SteelBlue).Font.SetFontColor(XLColor.White);
            // The \n splits the header into two lines, which shows because wrap text is on.
            ws.Range(r, lastCol, r + 1, lastCol).Merge().SetValue("ОБЩО\nЕ, m")
              .Style.Font.SetBold().Alignment.SetVertical(XLAlignmentVerticalValues.Center)
              .Alignment.SetWrapText(true).Fill.SetBackgroundColor(XLColor.SteelBlue)
              .Font.SetFontColor(XLColor.White);

            // 2-ри ред: маркировки NYM-J 5x1,5 | NYM-J 5x2,5 | ...
            for (int i = 0; i < marks.Count; i++)
            {
                var c = ws.Cell(r + 1, 2 + i);
                c.Value = marks[i];
                c.Style.Font.SetBold().Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                 .Fill.SetBackgroundColor(XLColor.SteelBlue).Font.SetFontColor(XLColor.White);
            }

            int dataStart = r + 2; // след двата реда заглавия
            int row = dataStart;

            // Клетка = дължина по ред и маркировка; сборове по ред и по колона.
            var colSum = new double[marks.Count];
            foreach (var tr in table.Rows)
            {
                ws.Cell(row, 1).Value = tr.CoresText;
                double rowSum = 0;
                for (int i = 0; i < marks.Count; i++)
                {
                    // LengthsM is indexed in the same order as Marks. A null entry leaves the cell
                    // blank and adds nothing to either sum.
                    if (tr.LengthsM[i] is { } m)
                    {
                        ws.Cell(row, 2 + i).Value = m;
                        rowSum += m;
                        colSum[i] += m;
                    }
                }
                // The row total is written even when it is zero; e.g. lengths 12.0 and 8.5 under
                // two marks give 20.5.
                ws.Cell(row, lastCol).Value = rowSum;
                row++;
            }

            // Ред „Общо" (сбор по колони + общо долу вдясно).
            ws.Cell(row, 1).Value = "Общо";
            ws.Cell(row, 1).Style.Font.SetBold();
            double grand = 0;
            for (int i = 0; i < marks.Count; i++)
            {
                // A zero column total leaves its cell blank, while the grand total in lastCol is
                // always written.
                if (colSum[i] > 0) ws.Cell(row, 2 + i).Value = colSum[i];
                grand += colSum[i];
            }
            ws.Cell(row, lastCol).Value = grand;
            ws.Range(row, 1, row, lastCol).Style.Font.SetBold()
              .Fill.SetBackgroundColor(XLColor.LightYellow);

            // Формат на числовите клетки + рамка за таблицата.
            ws.Range(dataStart, 2, row, lastCol).Style.NumberFormat.Format = "0.0";
            // The borders start at row 4 so they take in both header rows.
            ws.Range(4, 1, row, lastCol).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Range(4, 1, row, lastCol).Style.Border.InsideBorder = XLBorderStyleValues.Hair;

            ws.Column(1).Width = 20;
            for (int i = 2; i <= lastCol; i++) ws.Column(i).Width = 13;
            // Freezes rows 1 to 5: the title, the subtitle, the blank row and the two header rows.
            ws.SheetView.FreezeRows(dataStart - 1);

            // One blank row separates the totals from the footnote.
            int footRow = row + 2;
            ws.Cell(footRow, 1).Value = table.Footnote;
            ws.Range(footRow, 1, footRow, lastCol).Merge()
              .Style.Font.SetItalic().Font.SetFontSize(9);

            wb.SaveAs(xlsxPath);
        }
    }
}
