/*
 * Writes a list of check rows to a one-sheet Excel workbook at the given path. The sheet has a
 * merged title in row 1 and a merged info line in row 2. Row 3 is left blank, row 4 holds styled
 * headers, and each CheckRow fills one row from row 5 down. A grid border, fixed column widths,
 * frozen top rows and an autofilter are then applied before saving.
 */
using System;
using System.Collections.Generic;
using Elrotia.Domain.Calculators;
using ClosedXML.Excel;
using Resources.Text;

namespace Elrotia.Excel
{
    public static class ProtocolExporter
    {
        public static void Export(string projectName, IReadOnlyList<CheckRow> rows, string xlsxPath,
            string code = null, string stage = null)
        {
            // Disposing the workbook after SaveAs releases its in-memory contents.
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add(StringDecoder.DecodedString89());
                var headers = new[] { StringDecoder.DecodedString6(), StringDecoder.DecodedString90(), StringDecoder.DecodedString91(), StringDecoder.DecodedString92(), StringDecoder.DecodedString93(), StringDecoder.DecodedString94(), StringDecoder.DecodedString95(), StringDecoder.DecodedString96(), StringDecoder.DecodedString14() };
                // c is 9, and the widths array must keep the same length, because the width loop
                // indexes it by header position.
                int c = headers.Length;

                ws.Cell(1, 1).Value = StringDecoder.DecodedString97();
                ws.Range(1, 1, 1, c).Merge().Style.Font.SetBold().Font.SetFontSize(13).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

                // The info line always holds the project name and the summary; code and stage are
                // added only when they are not null or whitespace.
                var parts = new List<string> { StringDecoder.DecodedString2() + projectName };
                if (!string.IsNullOrWhiteSpace(code)) { parts.Add(StringDecoder.DecodedString3() + code); }
                if (!string.IsNullOrWhiteSpace(stage)) { parts.Add(StringDecoder.DecodedString4() + stage); }
                parts.Add(StringDecoder.DecodedString98() + Protocol.Summary(rows));
                ws.Cell(2, 1).Value = string.Join(StringDecoder.DecodedString5(), parts);
                ws.Range(2, 1, 2, c).Merge().Style.Alignment.SetWrapText(true);

                int row = 4;
                for (int i = 0; i < c; i++)
                {
                    var cell = ws.Cell(row, i + 1);
                    cell.Value = headers[i];
                    cell.Style.Font.SetBold()
                        .Fill.SetBackgroundColor(XLColor.SteelBlue)
                        .Font.SetFontColor(XLColor.White)
                        .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                        .Alignment.SetWrapText(true);
                }
                row++;
                // first is 5, the row of the first check; the header row is first - 1.
                int first = row;

                foreach (var r in rows)
                {
                    ws.Cell(row, 1).Value = r.Order;
                    ws.Cell(row, 2).Value = r.Level;
                    ws.Cell(row, 3).Value = r.Object;
                    ws.Cell(row, 4).Value = r.Check;
                    ws.Cell(row, 5).Value = r.Value;
                    ws.Cell(row, 6).Value = r.Requirement;
                    ws.Cell(row, 7).Value = CheckRow.StatusText(r.Status);
                    ws.Cell(row, 8).Value = r.Norm;
                    ws.Cell(row, 9).Value = r.Note;

                    // Only the status column is bold and filled; a status outside the four cases
                    // keeps the default fill.
                    var st = ws.Cell(row, 7).Style; st.Font.SetBold();
                    switch (r.Status)
                    {
                        case CheckStatus.Pass: st.Fill.SetBackgroundColor(XLColor.FromHtml(StringDecoder.DecodedString99())); break;
                        case CheckStatus.Watch: st.Fill.SetBackgroundColor(XLColor.FromHtml(StringDecoder.DecodedString100())); break;
                        case CheckStatus.Reject: st.Fill.SetBackgroundColor(XLColor.FromHtml(StringDecoder.DecodedString101())); break;
                        case CheckStatus.Required: st.Fill.SetBackgroundColor(XLColor.FromHtml(StringDecoder.DecodedString102())); break;
                    }
                    row++;
                }

                // With no rows, row is 5 and row - 1 is 4, so Max lifts the end to 5 and the
                // bordered range still spans the header and one empty row.
                ws.Range(first - 1, 1, System.Math.Max(first, row - 1), c).Style
                  .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                  .Border.SetInsideBorder(XLBorderStyleValues.Thin)
                  .Alignment.SetVertical(XLAlignmentVerticalValues.Top)
                  .Alignment.SetWrapText(true);

                double[] widths = { 5, 16, 22, 26, 34, 28, 16, 26, 40 };
                for (int i = 0; i < c; i++) { ws.Column(i + 1).Width = widths[i]; }

                // Freezing four rows keeps the title, info line, blank row and headers visible
                // while scrolling.
                ws.SheetView.FreezeRows(4);
                // The filter range starts at the header row and, like the border range, reaches at
                // least row 5 when the list is empty.
                ws.Range(4, 1, System.Math.Max(5, row - 1), c).SetAutoFilter();

                wb.SaveAs(xlsxPath);
            }
        }
    }
}
