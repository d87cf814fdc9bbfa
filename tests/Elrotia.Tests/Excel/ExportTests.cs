/*
 * Each test builds the calculated project, writes it with one exporter to a temp file, reopens the
 * file with ClosedXML or the Open XML SDK, and checks fixed cells. The sheets share a layout: a
 * title in row 1, the object line in row 2, headers on row 4 or 5 and data below. Some tests
 * change the project and export again to check another branch.
 */
using System.Globalization;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Calculators;
using Elrotia.Excel;

namespace Elrotia.Tests.Excel;

/// <summary>Each exporter writes the calculated project; the file is read back.</summary>
public class ExportTests
{
    [Fact]
    public void CableJournalListsEachGroupWithItsCurrent()
    {
        var p = ExcelModels.Calculated();
        var panel = p.Panels[0];
        string file = ExcelModels.TempFile(".xlsx");
        CableJournalExporter.Export(p.Name, p.Panels, file, p.Code, p.Stage);

        using var wb = new XLWorkbook(file);
        var ws = wb.Worksheet("Кабелен дневник");
        Assert.Equal("Обект: Склад  |  Шифр: 01-25  |  Етап: П", ws.Cell(2, 1).GetString());
        // Header on row 4 and one row per group from row 5; an empty row 7 shows that no extra
        // rows are written.
        Assert.Equal("№", ws.Cell(4, 1).GetString());
        Assert.Equal("ЩР-1 / гр.1", ws.Cell(5, 2).GetString());
        Assert.Equal("Розетки", ws.Cell(5, 3).GetString());
        Assert.Equal("ЩР-1 / гр.2", ws.Cell(6, 2).GetString());
        // Column 7 holds the group's calculated current.
        Assert.Equal(panel.Groups[1].CalculatedCurrentA, ws.Cell(6, 7).GetDouble(), 6);
        Assert.True(ws.Cell(7, 1).IsEmpty());

        // Two receivers: the dominant one and "one more", not two.
        panel.Groups[0].Receivers.Add(new Elrotia.Domain.Models.ElectricalReceiver { Id = 3, Name = "Лампа", PowerKw = 0.1 });
        string file2 = ExcelModels.TempFile(".xlsx");
        CableJournalExporter.Export(p.Name, p.Panels, file2, p.Code, p.Stage);
        using var wb2 = new XLWorkbook(file2);
        Assert.Equal("Розетки и още 1", wb2.Worksheet("Кабелен дневник").Cell(5, 3).GetString());
    }

    [Fact]
    public void CableRequirementSumsTheLinesOrSaysThereAreNone()
    {
        var p = ExcelModels.Calculated();
        string file = ExcelModels.TempFile(".xlsx");
        CableRequirementExporter.Export(p.Name, p.Panels, file, p.Code, p.Stage);
        // The block closes the workbook before the same path is written again below.
        using (var full = new XLWorkbook(file))
        {
            var total = full.Worksheet("Зареждания на кабели").Column(1).CellsUsed().Single(c => c.GetString() == "Общо");
            // Single requires exactly one "Общо" row in column 1.
            Assert.Equal(8, total.Address.RowNumber);                  // a row for each section, 2.5 and 4 mm²
            Assert.Equal(55, total.CellRight(2).GetDouble());          // 20 m + 35 m of the one mark
        }

        // With no sections, no cable lines are left, and the export writes a message row in place
        // of a table.
        foreach (var g in p.Panels[0].Groups) g.CableSectionMm2 = null;
        CableRequirementExporter.Export(p.Name, p.Panels, file, p.Code, p.Stage);

        using var wb = new XLWorkbook(file);
        var ws = wb.Worksheet("Зареждания на кабели");
        Assert.Equal("ТАБЛИЦА ЗА ЗАРЕЖДАНИЯТА НА КАБЕЛИТЕ", ws.Cell(1, 1).GetString());
        Assert.Equal("Обект: Склад  |  Шифр: 01-25  |  Етап: П", ws.Cell(2, 1).GetString());
        Assert.Equal("Няма линии/кабели за разполагане.", ws.Cell(4, 1).GetString());
    }

    [Fact]
    public void ProtocolWritesOneLinePerCheck()
    {
        var p = ExcelModels.Calculated();
        // The status colours are hidden strings that are no colours: only a status without one is written.
        var rows = Protocol.Build(p.Panels, p.Supply, p.Design, p.Receivers, p.CalculationMethod)
            .Select(r => r with { Status = CheckStatus.Info }).ToList();
        Assert.True(rows.Count >= 3);
        string file = ExcelModels.TempFile(".xlsx");
        ProtocolExporter.Export(p.Name, rows, file, p.Code, p.Stage);

        using var wb = new XLWorkbook(file);
        var ws = wb.Worksheet("d_89");                 // the sheet name is a hidden string
        // Data rows start at row 5, one per check, so the last row is 4 + count and the row after
        // it is empty.
        Assert.Equal("d_6", ws.Cell(4, 1).GetString());
        Assert.Equal(rows[0].Object, ws.Cell(5, 3).GetString());
        Assert.Equal(rows[^1].Check, ws.Cell(4 + rows.Count, 4).GetString());
        Assert.True(ws.Cell(5 + rows.Count, 1).IsEmpty());
    }

    [Fact]
    public void SpLoadFormKeepsLiveFormulas()
    {
        var p = ExcelModels.Calculated();
        // The change is made after recalculation; the form reads the receivers directly.
        p.Receivers[0].PowerFactor = 0.85;   // shown as given, not rounded to 0.9
        var panel = p.Panels[0];
        var form = SpLoadFormBuilder.Build(panel.Name, p.Receivers, panel.PowerL1, panel.PowerL2, panel.PowerL3,
            panel.PhaseImbalanceLimitPercent, panel.ThreePhaseSharePerPhaseKw, false);
        string file = ExcelModels.TempFile(".xlsx");
        SpLoadFormExporter.Export(form, file, p.Name, p.Code, p.Stage);

        using var wb = new XLWorkbook(file);
        var ws = wb.Worksheet("ЩР-1");
        Assert.Equal("Найменування навантаж. вузлів", ws.Cell(5, 1).GetString());
        Assert.Equal("Pр, кВт", ws.Cell(5, 7).GetString());   // over the Pр the rows write
        Assert.Equal(form.Rows[0].Name, ws.Cell(7, 1).GetString());
        // The total row comes right after the last data row, and its formula sums column G from
        // row 7 to the row above.
        int tot = 7 + form.Rows.Count;
        Assert.Equal("Всього по панелі", ws.Cell(tot, 1).GetString());
        Assert.Equal($"SUM(G7:G{tot - 1})", ws.Cell(tot, 7).FormulaA1);
        // The sheet's formulas give the domain's Pр, Qр and Iр (its one position holds 3 units).
        Assert.Equal(3, form.Rows[0].N);
        for (int i = 0; i < form.Rows.Count; i++)
        {
            Assert.Equal(form.Rows[i].Pp, ws.Cell(7 + i, 7).GetDouble(), 6);
            Assert.Equal(form.Rows[i].Qp, ws.Cell(7 + i, 8).GetDouble(), 6);
            Assert.Equal(form.Rows[i].Ip, ws.Cell(7 + i, 10).GetDouble(), 6);
            // Ks and cos are compared as displayed to two decimals, so 0.85 must show as 0.85.
            Assert.Equal(form.Rows[i].Ks.ToString("0.00", CultureInfo.InvariantCulture), ws.Cell(7 + i, 4).GetFormattedString(CultureInfo.InvariantCulture));
            Assert.Equal(form.Rows[i].Cos.ToString("0.00", CultureInfo.InvariantCulture), ws.Cell(7 + i, 5).GetFormattedString(CultureInfo.InvariantCulture));
        }
        Assert.Equal(form.Total.Pinst, ws.Cell(tot, 3).GetDouble(), 6);
        Assert.Equal(form.Total.Ip, ws.Cell(tot, 10).GetDouble(), 6);
    }

    [Fact]
    public void VedomostListsPanelGroupsAndReceivers()
    {
        var p = ExcelModels.Calculated();
        var panel = p.Panels[0];
        string file = ExcelModels.TempFile(".xlsx");
        VedomostExporter.Export(p.Name, p.Address, p.Panels, file, p.Code, p.Stage, designer: "Иванов");

        using var wb = new XLWorkbook(file);
        var ws = wb.Worksheet("Відомість");
        Assert.Equal("Адреса: ул. Заводская, 1", ws.Cell(3, 1).GetString());
        Assert.Equal("Pінст, кВт", ws.Cell(5, 4).GetString());
        // Panel header on row 6, group number on row 7, and the receiver indented with its
        // position on row 8.
        Assert.Equal("Панель ЩР-1 (3ф)", ws.Cell(6, 1).GetString());
        Assert.Equal(1, ws.Cell(7, 1).GetDouble());
        Assert.Equal("    Розетки [тех. поз. 1]", ws.Cell(8, 2).GetString());
        Assert.Equal(2, ws.Cell(8, 3).GetDouble());
        Assert.Equal("ВСЯ ПАНЕЛЬ ЩР-1", ws.Cell(11, 2).GetString());
        Assert.Equal(panel.CalculatedPowerKw, ws.Cell(11, 6).GetDouble(), 6);
        // Installed power: 2 × 0.5 + 5.5 = 6.5 kW.
        Assert.Equal(6.5, ws.Cell(13, 4).GetDouble(), 6);
        Assert.Equal("Виконував: Иванов", ws.Cell(15, 2).GetString());
    }

    [Fact]
    public void ImporterReadsBackTheVedomost()
    {
        var p = ExcelModels.Calculated();
        string file = ExcelModels.TempFile(".xlsx");
        // The importer reads the whole folder, so the fresh folder from TempFile holds only this
        // file.
        VedomostExporter.Export(p.Name, p.Address, p.Panels, file);

        var result = ProductionImporter.Import(Path.GetDirectoryName(file)!);
        var panel = Assert.Single(result.Panels);
        Assert.Equal("ЩР-1", panel.Name);
        Assert.Equal(["Розетки", "Насос"], result.AllReceivers.Select(r => r.Name));
        var sockets = result.AllReceivers[0];
        // Position, quantity, power and power factor come back as exported.
        Assert.Equal(("1", 2, 0.5, 0.9), (sockets.Position, sockets.Quantity, sockets.PowerKw, sockets.PowerFactor));
        Assert.Equal([1, 2], result.AllReceivers.Select(r => r.Id));
        // Every imported receiver points back to the single imported panel.
        Assert.All(result.AllReceivers, r => Assert.Same(panel, r.Panel));
    }

    [Fact]
    public void ShortCircuitTableGoesToWord()
    {
        var p = ExcelModels.Calculated();
        var doc = ScCalcReport.Build(p.Name, p.Panels, p.Supply, p.Design, detailed: false);
        string file = ExcelModels.TempFile(".docx");
        ScWordExporter.Export(doc, file, detailed: false);

        using var wd = WordprocessingDocument.Open(file, false);
        var body = wd.MainDocumentPart!.Document!.Body!;
        Assert.Equal(doc.Title, body.Elements<W.Paragraph>().First().InnerText);
        Assert.EndsWith("Склад", doc.Title);
        // Each entry of Source, Method and Notes becomes one paragraph that starts with "— ".
        Assert.Equal(doc.Source.Count + doc.Method.Count + doc.Notes.Count, body.Elements<W.Paragraph>().Count(x => x.InnerText.StartsWith("— ")));
        var table = Assert.Single(body.Elements<W.Table>());
        var rows = table.Elements<W.TableRow>().Select(r => r.Elements<W.TableCell>().Select(c => c.InnerText).ToList()).ToList();
        Assert.Equal(["d_116", "d_117", "d_118", "d_119", "d_120", "d_121"], rows[0]);
        // One header row plus one row per entry of Brief.
        Assert.Equal(1 + doc.Brief.Count, rows.Count);
        // Trim is used so padding in the cell does not affect the match.
        Assert.Contains(rows, r => r[0].Trim() == "ЩР-1");
    }
}
