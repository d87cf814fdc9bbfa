/*
 * Builds a Word short-circuit calculation report from a ScCalcDocument with the Open XML SDK.
 * Export writes the body top to bottom: the title, the source and method lists, and a summary
 * table of currents per point with optional notes. In detailed mode it then adds one numbered
 * section per calculation point, with its impedance table, formulas, conclusion and notes. Table,
 * Grid and Row build fixed-layout bordered tables, and every piece of text goes through P, which
 * sets font, size, spacing and alignment. Numbers are formatted with the ru-RU culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Elrotia.Domain.Calc.ShortCircuit;
using Resources.Text;

namespace Elrotia.Excel
{
    public static class ScWordExporter
    {
        /// <summary>
        /// Font fills all four RunFonts slots in P, so Cyrillic and other scripts use it too;
        /// MathFont is passed only for formula lines.
        /// </summary>
        private const string Font = "Times New Roman";
        private const string MathFont = "Cambria Math";
        private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        public static void Export(ScCalcDocument doc, string path, bool detailed)
        {
            // Disposing the package at the end of the using block finishes writing the file, so
            // the Save call must stay inside the block.
            using (var wd = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                var main = wd.AddMainDocumentPart();
                main.Document = new Document(new Body());
                var body = main.Document.Body;

                // Font sizes are in half-points, so 28 gives 14 pt; spacing values are in
                // twentieths of a point, so after: 120 is 6 pt.
                body.Append(P(doc.Title, 28, bold: true, align: true, after: 120)); // заголовок
                body.Append(P(detailed ? "ПОДРОБНЫЙ РАСЧЕТ ТОКОВ короткого замыкания" : "РАСЧЕТ ТОКОВ короткого замыкания", 22, italic: true, align: true, after: 240));
                body.Append(H("Источник данных для расчета (применен для расчета):", 26));
                foreach (var s in doc.Source) body.Append(P("— " + s, 22, after: 60));
                body.Append(H("Методика расчета:", 26));
                foreach (var m in doc.Method) body.Append(P("— " + m, 22, after: 60));
                body.Append(H("ИСХОДНЫЕ ДАННЫЕ", 26));
                body.Append(Table(doc.Brief));
                // The notes caption is written only when there is at least one note, so an empty
                // list leaves no orphan heading.
                if (doc.Notes.Count > 0)
                {
                    body.Append(P("Примечания:", 22, bold: true, before: 120, after: 60));
                    foreach (var n in doc.Notes) body.Append(P("— " + n, 20, after: 60));
                }

                // Per-point sections need both detailed mode and at least one point; otherwise the
                // report ends after the summary table and notes.
                if (detailed && doc.Points.Count > 0)
                {
                    body.Append(H("Обоснование токов в точках", 26));
                    body.Append(P("(формулы приведены для точек на шинах распределительного устройства; для точки на кабеле и отпайке показан состав сопротивлений цепи)", 20, italic: true, after: 60));
                    // Headings are numbered from 1 in the order of doc.Points, for example "1. …",
                    // "2. …".
                    int i = 0;
                    foreach (var p in doc.Points)
                    {
                        i++;
                        body.Append(H($"{i}. {Cap(p.Title)}", 24));
                        body.Append(Table(p));
                        // An indent of 360 twentieths of a point sets formula lines a quarter inch
                        // in from the text.
                        foreach (var f in p.Formulas) body.Append(P(f, 21, indent: 360, after: 60, font: MathFont));
                        // Conclusion must not be null; an empty one is skipped.
                        if (p.Conclusion.Length > 0) body.Append(P(p.Conclusion, 22, bold: true, before: 80, after: 60));
                        foreach (var n in p.Notes) body.Append(P(n, 18, italic: true, after: 60, color: StringDecoder.DecodedString115()));
                    }
                }

                // Appended last, so its page size and margins apply to the whole body. Margins are
                // in twentieths of a point: 1134 is 2 cm and 1701 is 3 cm.
                body.Append(new SectionProperties(
                    new PageSize { Width = 11906U, Height = 16838U }, // A4 портрет
                    new PageMargin { Top = 1134, Bottom = 1134, Left = 1701U, Right = 850U, Header = 709U, Footer = 709U }));
                main.Document.Save();
            }
        }

        /// <summary>
        /// The summary table's six columns total 9500 dxa. Depth indents the point name by three
        /// spaces per level, with negative depths treated as 0, so Depth 2 gives six spaces. The
        /// last column shows Check, or Note when Check is empty.
        /// </summary>
        private static Table Table(IReadOnlyList<ScRow> rows)
        {
            int[] widths = { 3300, 1000, 900, 1000, 1000, 2300 };
            var t = Grid(widths);
            t.Append(Row(true, StringDecoder.DecodedString116(), StringDecoder.DecodedString117(), StringDecoder.DecodedString118(), StringDecoder.DecodedString119(), StringDecoder.DecodedString120(), StringDecoder.DecodedString121()));
            foreach (var r in rows)
            {
                var check = r.Check.Length > 0 ? r.Check : r.Note;
                t.Append(Row(false, new string(' ', Math.Max(0, r.Depth) * 3) + r.Point, Num(r.Ik3Max), Num(r.Iud), Num(r.Ik1Max), Num(r.Ik1Min), check));
            }
            return t;
        }

        /// <summary>
        /// Each element row joins Data and Basis with a separator and gives positive- and
        /// zero-sequence R and X; a null Z0 prints U1's placeholder. Two bold rows close the table
        /// with the point's maximum and minimum totals.
        /// </summary>
        private static Table Table(ScCalcPoint p)
        {
            int[] widths = { 1500, 4100, 800, 800, 800, 800 };
            var t = Grid(widths);
            t.Append(Row(true, StringDecoder.DecodedString122(), StringDecoder.DecodedString123(), "R1, мОм", "X1, мОм", "R0, мОм", "X0, мОм"));
            foreach (var e in p.Elements)
                t.Append(Row(false, e.Name, e.Data + StringDecoder.DecodedString128() + e.Basis, U1(e.Z1.R), U1(e.Z1.X), U1(e.Z0?.R), U1(e.Z0?.X)));
            t.Append(Row(true, StringDecoder.DecodedString129(), StringDecoder.DecodedString130(), U1(p.Z1Max.R), U1(p.Z1Max.X), U1(p.Z0Max?.R), U1(p.Z0Max?.X)));
            t.Append(Row(true, StringDecoder.DecodedString131(), StringDecoder.DecodedString132(), U1(p.Z1Min.R), U1(p.Z1Min.X), U1(p.Z0Min?.R), U1(p.Z0Min?.X)));
            return t;
        }

        private static Table Grid(int[] widths)
        {
            // Border Size is in eighths of a point, so 4 draws a half-point line on every edge and
            // inner divider.
            OpenXmlElement[] Borders = {
                new TopBorder{Val=BorderValues.Single,Size=4}, new BottomBorder{Val=BorderValues.Single,Size=4},
                new LeftBorder{Val=BorderValues.Single,Size=4}, new RightBorder{Val=BorderValues.Single,Size=4},
                new InsideHorizontalBorder{Val=BorderValues.Single,Size=4}, new InsideVerticalBorder{Val=BorderValues.Single,Size=4} };
            var t = new Table(
                new TableProperties(
                    new TableBorders(Borders),
                    new TableWidth { Type = TableWidthUnitValues.Dxa, Width = widths.Sum().ToString() },
                    new TableLayout { Type = TableLayoutValues.Fixed },
                    new TableCellMarginDefault(
                        new TopMargin { Width = StringDecoder.DecodedString133(), Type = TableWidthUnitValues.Dxa },
                        new BottomMargin { Width = StringDecoder.DecodedString133(), Type = TableWidthUnitValues.Dxa },
                        new TableCellLeftMargin { Width = 60, Type = TableWidthValues.Dxa },
                        new TableCellRightMargin { Width = 60, Type = TableWidthValues.Dxa })),
                new TableGrid(widths.Select(w => new GridColumn { Width = w.ToString() }).ToArray()));
            return t;
        }

        private static TableRow Row(bool header, params string[] cells)
        {
            var row = new TableRow();
            // CantSplit keeps a header row from breaking across pages.
            if (header)
                row.Append(new TableRowProperties(new CantSplit()));
            for (int i = 0; i < cells.Length; i++)
            {
                var cell = new TableCell(new TableCellProperties(new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }));
                if (header)
                    cell.GetFirstChild<TableCellProperties>().Append(new Shading { Val = ShadingPatternValues.Clear, Fill = StringDecoder.DecodedString134(), Color = StringDecoder.DecodedString135() });
                // Cells after the first that are at most 12 characters with no space are centered,
                // like numbers; "12,35" is centered but a phrase with a space is not.
                bool rightAlign = i > 0 && cells[i].Length <= 12 && !cells[i].Contains(' ');
                // Each '\n'-separated line becomes its own paragraph. In data cells, lines other
                // than the first get the color value, but a later line whose text equals the first
                // line does not.
                foreach (var line in cells[i].Split('\n'))
                    cell.Append(P(line, 18, bold: header, align: header || rightAlign, after: 0, color: !header && line != cells[i].Split('\n')[0] ? StringDecoder.DecodedString115() : null));
                row.Append(cell);
            }
            return row;
        }

        /// <summary>
        /// KeepNext keeps a heading on the same page as the paragraph that follows it.
        /// </summary>
        private static Paragraph H(string s, int size = 26) => P(s, size, bold: true, before: 240, after: 120, keepNext: true);

        private static Paragraph P(string s, int size = 22, bool bold = false, bool italic = false, bool align = false,
                                   int before = 0, int after = 60, int indent = 0, string font = Font, string color = null, bool keepNext = false)
        {
            var rp = new RunProperties(new RunFonts { Ascii = font, HighAnsi = font, ComplexScript = font, EastAsia = font }, new FontSize { Val = size.ToString() });
            if (bold) rp.Append(new Bold());
            if (italic) rp.Append(new Italic());
            if (color != null) rp.Append(new Color { Val = color });
            var pp = new ParagraphProperties(new SpacingBetweenLines { Before = before.ToString(), After = after.ToString() });
            if (keepNext) pp.Append(new KeepNext());
            if (align) pp.Append(new Justification { Val = JustificationValues.Center });
            if (indent > 0) pp.Append(new Indentation { Left = indent.ToString() });
            // Preserve keeps leading spaces, which the Depth indentation in the summary table
            // relies on.
            return new Paragraph(pp, new Run(rp, new Text(s) { Space = SpaceProcessingModeValues.Preserve }));
        }


        /// <summary>
        /// Null and infinite values print a placeholder; NaN is not caught and goes to the format
        /// string.
        /// </summary>
        private static string Num(double? v) => v == null || double.IsInfinity(v.Value) ? StringDecoder.DecodedString19() : v.Value.ToString(StringDecoder.DecodedString136(), Ru);
        /// <summary>
        /// The format switches at an absolute value of 100, so 99.9 and 100.0 use different
        /// patterns; infinity is not checked here.
        /// </summary>
        private static string U1(double? v) => v == null ? StringDecoder.DecodedString19() : v.Value.ToString(Math.Abs(v.Value) >= 100 ? StringDecoder.DecodedString138() : StringDecoder.DecodedString137(), Ru);
        /// <summary>
        /// The first character is uppercased by Russian rules and an empty string is returned
        /// unchanged; a null string throws.
        /// </summary>
        private static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0], Ru) + s.Substring(1);
    }
}
