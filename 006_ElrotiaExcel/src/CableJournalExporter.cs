/*
 * Builds a one-sheet xlsx cable journal from a list of panels: a merged title row, a subtitle row,
 * a styled header at row 4, then one data row for each group that has receivers. Panels are taken
 * in input order, and the groups within each panel by group number. Export drives the whole sheet
 * and calls GroupDesignation and CableStr to fill two text columns of each row. Length, current
 * and voltage drop are written as numbers, so the later number format applies to them. The row
 * counter r is shared by every step, so the header must be written before the data, and the
 * styling treats r - 1 as the last data row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Excel
{
    /// <summary>
    /// «Кабелен дневник»: един ред за всяка група с потребители от всяко табло.
    /// <para><b>DISCLAIMER:</b> Индикативно проследяване; не замества проекта.</para>
    /// </summary>
    public static class CableJournalExporter
    {
        /// <summary>
        /// Sets the width of the title, subtitle and table ranges; it has to match the nine header
        /// entries, because merges and borders span columns 1..ColCount while the header loop uses
        /// header.Length.
        /// </summary>
        private const int ColCount = 9; // № | Табло | Обозначение | Кабел | Начин | Дължина Е | I | U s | Бележка

        /// <summary>Записва xlsx файла в xlsxPath.</summary>
        public static void Export(string projectName,
                                  IReadOnlyList<Panel> panels,
                                  string xlsxPath,
                                  string? code = null,
                                  string? stage = null)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Кабелен дневник");

            ws.Cell(1, 1).Value = "КАБЕЛЕН ДНЕВНИК";
            ws.Range(1, 1, 1, ColCount).Merge()
              .Style.Font.SetBold().Font.SetFontSize(13)
              .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

            var sub = new List<string> { "Обект: " + projectName };
            if (!string.IsNullOrWhiteSpace(code)) sub.Add("Шифр: " + code);
            if (!string.IsNullOrWhiteSpace(stage)) sub.Add("Етап: " + stage);
            // Code and stage are added only when they are not blank, e.g. a code with no stage
            // gives two parts and one separator.
            ws.Cell(2, 1).Value = string.Join("  |  ", sub);
            ws.Range(2, 1, 2, ColCount).Merge();

            int r = 4;
            var header = new[] { "№", "Табло", "Обозначение", "Кабел", "Начин на полагане",
                                 "Дължина Е, m", "I, A", "U s, %", "Бележка" };
            for (int i = 0; i < header.Length; i++)
            {
                var c = ws.Cell(r, i + 1);
                c.Value = header[i];
                c.Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.SteelBlue)
                 .Font.SetFontColor(XLColor.White).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                 .Alignment.SetWrapText(true);
            }
            r++;

            // Data starts at row 5; dataStart is kept so the formatting step and FreezeRows know
            // where the header ends.
            int dataStart = r;
            int idx = 1;
            foreach (var panel in panels)
            {
                foreach (var g in panel.Groups.OrderBy(x => x.GroupNumber))
                {
                    if (g.Receivers.Count == 0) continue; // без потребители → не е ред от кабелния дневник
                    // idx counts only the rows actually written, so skipped empty groups leave no
                    // gaps in the numbering in column 1.
                    ws.Cell(r, 1).Value = idx++;
                    ws.Cell(r, 2).Value = $"{panel.Name} / гр.{g.GroupNumber}";
                    ws.Cell(r, 3).Value = GroupDesignation(g);
                    ws.Cell(r, 4).Value = CableStr(g);
                    ws.Cell(r, 5).Value = CableSchedules.InstallationText(g);
                    // Length and voltage drop are nullable; when they are null the cell stays
                    // empty instead of showing 0.
                    if (GroupLineCalculator.CableLengthTotal(g) is { } L) ws.Cell(r, 6).Value = L;
                    ws.Cell(r, 7).Value = g.CalculatedCurrentA;
                    if (g.VoltageDropPercent is { } u) ws.Cell(r, 8).Value = u;
                    r++;
                }
            }

            // Формат на числа + рамка за таблицата.
            if (r > dataStart)
            {
                // This runs only when at least one row was written; otherwise r - 1 would be row
                // 4, above dataStart.
                ws.Range(dataStart, 6, r - 1, 6).Style.NumberFormat.Format = "0.0";
                ws.Range(dataStart, 7, r - 1, 7).Style.NumberFormat.Format = "0.0";
                ws.Range(dataStart, 8, r - 1, 8).Style.NumberFormat.Format = "0.0";
                // The borders start at row 4, so they enclose the header together with the data.
                ws.Range(4, 1, r - 1, ColCount).Style
                  .Border.OutsideBorder = XLBorderStyleValues.Thin;
                ws.Range(4, 1, r - 1, ColCount).Style.Border.InsideBorder = XLBorderStyleValues.Hair;
            }

            ws.Column(1).Width = 5;
            ws.Column(2).Width = 18;
            ws.Column(3).Width = 34;
            ws.Column(4).Width = 20;
            ws.Column(5).Width = 18;
            for (int c = 6; c <= 8; c++) ws.Column(c).Width = 9;
            ws.Column(9).Width = 16;
            // Freezes rows 1 to 4, so the title, subtitle and header stay visible while scrolling.
            ws.SheetView.FreezeRows(dataStart - 1);

            wb.SaveAs(xlsxPath);
        }

        /// <summary>Обозначение на линията: описание, иначе един потребител или доминантният от няколко.</summary>
        private static string GroupDesignation(PanelGroup g)
        {
            if (!string.IsNullOrWhiteSpace(g.Description)) return g.Description!;
            if (g.Receivers.Count == 1) return g.Receivers[0].Name;
            // The group must have receivers, because First throws on an empty list; Export already
            // skips such groups. On equal power the earlier receiver in the list is kept, since
            // the sort is stable. For example, three receivers give the strongest one's name
            // followed by a count of 2.
            var dom = g.Receivers.OrderByDescending(x => x.TotalPowerKw).First();
            return $"{dom.Name} и още {g.Receivers.Count - 1}";
        }

        private static string CableStr(PanelGroup g)
        {
            // Without a cross-section the cell shows a dash.
            if (g.CableSectionMm2 is null) return "—";
            // The core count follows the breaker poles: 3 or more poles give 5 cores, fewer give
            // 3. For example, a 2-pole group with 2.5 mm² passes 3 cores and the text "2.5 mm²" to
            // Label.
            int cores = g.BreakerPoles >= 3 ? 5 : 3;
            return CableCatalog.Label(g.CableType, cores, $"{g.CableSectionMm2} mm²", g.CableParallel);
        }
    }
}
