/*
 * Writes load calculation workbooks with ClosedXML. SpLoadFormExporter draws one form per
 * worksheet through Sheet, so one export gives one sheet and a many-form export gives one
 * workbook. For a row with installed power, the sheet stores the inputs and live formulas, so Pp,
 * Qp, Sp and Ip recompute when the inputs are edited. For a row without it, the calculated values
 * are written as plain numbers. VedomostExporter writes one summary sheet that moves a single row
 * cursor down through the header, each panel's groups and receivers, the panel totals, the grand
 * total and the optional signatures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Excel;

/// <summary>
/// Вигрузка форми розрахунку навантажень (ф.0) у XLSX — містить СІТКУ формул (Pn = N·Pінст;
/// Pp = Pn·Ks; Qp = Pp·tgφ; Sp = √(Pp²+Qp²); Ip = Sp/(√3·Uл)).
/// </summary>
public static class SpLoadFormExporter
{
    /// <summary>Одна форма — один аркуш (панель чи зона).</summary>
    public static void Export(SpLoadResult form, string xlsxPath,
        string? projectName = null, string? code = null, string? stage = null)
    {
        using var wb = new XLWorkbook();
        Sheet(wb, form, projectName, code, stage);
        wb.SaveAs(xlsxPath);
    }

    /// <summary>Кілька форм (панелі з формою + зони, або «Всі панелі проєкту») — кожна свій аркуш
    /// у ОДНІЙ книзі: для інженера — один файл, не папка.</summary>
    public static void ExportMany(IEnumerable<SpLoadResult> forms, string xlsxPath,
        string? projectName = null, string? code = null, string? stage = null)
    {
        using var wb = new XLWorkbook();
        // Collects every sheet name already handed out, so that two forms with the same node name
        // get distinct tabs instead of a duplicate-name failure.
        var used = new HashSet<string>();
        IXLWorksheet? first = null;
        foreach (var form in forms)
        {
            IXLWorksheet ws = Sheet(wb, form, projectName, code, stage, SheetName(form.NodeName, used));
            // Keeps only the first sheet created, so that it opens as the active tab.
            first ??= ws;
        }
        first?.SetTabActive();      // перший аркуш одразу на екрані
        wb.SaveAs(xlsxPath);
    }

    /// <summary>Один аркуш — друк однієї форми у наявну книгу.</summary>
    private static IXLWorksheet Sheet(XLWorkbook wb, SpLoadResult form, string? projectName, string? code,
        string? stage, string? sheetName = null)
    {
        // A single-form export passes no name, so the node name is cleaned here without any
        // duplicate check.
        var ws = wb.Worksheets.Add(sheetName ?? SheetName(form.NodeName));

        // Шапка.
        ws.Cell(1, 1).Value = "ФОРМА Ф.0 — РОЗРАХУНОК НАВАНТАЖЕНЬ (ДСТУ-Н Б А.2.4-2:2009)";
        ws.Range(1, 1, 1, 11).Merge().Style.Font.SetBold().Font.SetFontSize(12).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(projectName)) meta.Add("Проєкт: " + projectName);
        if (!string.IsNullOrWhiteSpace(code)) meta.Add("Шифр: " + code);
        ws.Cell(2, 1).Value = string.Join(", ", meta);
        ws.Range(2, 1, 2, 11).Merge();
        ws.Cell(3, 1).Value = form.NodeName;
        ws.Range(3, 1, 3, 11).Merge().Style.Font.SetBold();

        int headerRow = 5;
        for (int c = 0; c < Head.Length; c++)
        {
            var cell = ws.Cell(headerRow, c + 1);
            cell.Value = Head[c];
            cell.Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.SteelBlue)
                .Font.SetFontColor(XLColor.White).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                .Alignment.SetWrapText(true);
        }
        // №-рядок стовпців (1…11)
        for (int i = 0; i < 11; i++)
            ws.Cell(headerRow + 1, i + 1).Value = i + 1;
        ws.Row(headerRow + 1).Style.Font.SetItalic();

        // Data starts two rows below the column header, after the italic row of column numbers 1
        // to 11.
        int first = headerRow + 2;
        int count = form.Rows.Count;
        for (int i = 0; i < count; i++)
        {
            int r = first + i;
            SpLoadRow row = form.Rows[i];
            ws.Cell(r, 1).Value = row.Name;
            // A row with Pinst at or below zero leaves columns C to F empty, so it adds nothing to
            // the ΣPінст total, but its fixed Pp and Qp still feed the sums.
            if (row.Pinst <= 0)
            {
                // рядок без Pінст — Pp/Qp прописані значеннями, без формул
                if (row.N > 0) ws.Cell(r, 2).Value = row.N;
                ws.Cell(r, 7).Value = row.Pp;
                ws.Cell(r, 8).Value = row.Qp;
                ws.Cell(r, 11).Value = row.Source;
            }
            else
            {
                ws.Cell(r, 2).Value = row.N;
                ws.Cell(r, 3).Value = row.Pinst / row.N;             // one unit's Pinst: the row holds the position's total
                ws.Cell(r, 4).Value = row.Ks;
                ws.Cell(r, 5).Value = row.Cos;
                ws.Cell(r, 6).FormulaA1 = $"B{r}*C{r}";            // Pn = N·Pinst
                ws.Cell(r, 7).FormulaA1 = $"F{r}*D{r}";            // Pp = Pn·Ks
                // Converts cos φ to tan φ inside the cell: for cos 0.8, ACOS gives φ and TAN gives
                // 0.75, so a Pp of 4 gives a Qp of 3.
                ws.Cell(r, 8).FormulaA1 = $"G{r}*TAN(ACOS(E{r}))"; // Qp = Pp·tan φ
                ws.Cell(r, 9).FormulaA1 = $"SQRT(G{r}^2+H{r}^2)";
                ws.Cell(r, 10).FormulaA1 = $"I{r}/(SQRT(3)*{Elrotia.Domain.Models.Mains.LineKvInvariant})";
                ws.Cell(r, 11).Value = row.Source;
            }
        }

        // Сумарний рядок: суми, cosφ = ΣPp/Sp; струм — за максимальною фазою або формулою.
        int tot = first + count;
        // Node names ending in "(узагальнений)" are labelled as a group total, and all others as a
        // panel total.
        ws.Cell(tot, 1).Value = form.NodeName.EndsWith("(узагальнений)", StringComparison.Ordinal) ? "Всього по групі" : "Всього по панелі";
        ws.Cell(tot, 3).FormulaA1 = $"SUM(F{first}:F{first + count - 1})"; // ΣPінст = ΣPn
        ws.Cell(tot, 7).FormulaA1 = $"SUM(G{first}:G{first + count - 1})"; // ΣPp
        ws.Cell(tot, 8).FormulaA1 = $"SUM(H{first}:H{first + count - 1})"; // ΣQp
        ws.Cell(tot, 9).FormulaA1 = $"SQRT(G{tot}^2+H{tot}^2)";           // Sp = √(ΣP²+ΣQ²)
        // The weighted cos is ΣPp/Sp: ΣPp 8 and ΣQp 6 give Sp 10 and cos 0.8. A zero Sp leaves the
        // cell as empty text rather than a division error.
        ws.Cell(tot, 5).FormulaA1 = $"IF(I{tot}>0,G{tot}/I{tot},\"\")";            // зважений cos
        // When the current is taken by the maximum phase, Ip is a fixed value from form.Total, so
        // editing the rows does not change it. Otherwise it is a formula over the total Sp.
        if (form.Total.ByMaxPhase)
            ws.Cell(tot, 10).Value = form.Total.Ip; // струм за максимальною фазою
        else
            ws.Cell(tot, 10).FormulaA1 = $"I{tot}/(SQRT(3)*{Elrotia.Domain.Models.Mains.LineKvInvariant})"; // Ip = Sp/(√3·Uл)

        // These number formats run through the total row too, so the sums show the same precision
        // as the rows.
        var num = ws.Range(first, 3, tot, 3).Style.NumberFormat; num.Format = "0.0";  // Pінст
        ws.Range(first, 4, tot, 5).Style.NumberFormat.Format = "0.00";               // Ks, cosφ
        ws.Range(first, 6, tot, 9).Style.NumberFormat.Format = "0.0";                // Pn, Pp, Qp, Sp
        ws.Range(first, 10, tot, 10).Style.NumberFormat.Format = "0.000";            // Ip (А)
        void Band(int row)
        {
            ws.Range(row, 1, row, 11).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.LightYellow);
        }
        Band(tot);

        // The border frames the header, the number row, the data and the total, but not the notes
        // below.
        var tbl = ws.Range(headerRow, 1, tot, 11);
        tbl.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        tbl.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

        // Примітка перекосу фаз і пояснення сітки — нижче рамки.
        int noteRow = tot + 2;
        // The phase note is written only for the maximum-phase case. It turns dark red when the
        // imbalance exceeds the limit and stays grey when it is within it, and it pushes the grid
        // explanation down one row.
        if (form.Total.ByMaxPhase)
        {
            var tph = form.Total;
            ws.Cell(noteRow, 1).Value = "Нерівномірна розбивання групи за фазами: " +
                $"фази (сумарна П/К/Вт) L1={tph.L1}, L2={tph.L2}, L3={tph.L3}; за дієвими струмами " +
                $"L1={tph.IL1} А, L2={tph.IL2} А, L3={tph.IL3} А → перекіс {tph.Imbalance:F2} % " +
                (tph.ImbalanceExceeded ? $"(норма ±{tph.ImbalanceLimit} %)" :
                    $"(в межах норми ±{tph.ImbalanceLimit} % — ДСТУ 59012:2020)") +
                "; експлуатаційний струм панелі — за максимальною фазою (Ims за г. 76947).";
            ws.Range(noteRow, 1, noteRow, 11).Merge().Style.Font.SetItalic()
                .Font.SetFontColor(tph.ImbalanceExceeded ? XLColor.DarkRed : XLColor.DimGray);
            noteRow++;
        }
        ws.Cell(noteRow, 1).Value = "Сітка форми: П = N·Pінст, Pp = П·Кс, Qp = Pp·tanφ, Sp = √(Pp²+Qp²), " +
            "Ip = Sp/(√3·Uл) = дієвий струм лінії (ДСТУ Б А.2.4-2:2009 г. 71071).";
        ws.Range(noteRow, 1, noteRow, 11).Merge().Style.Font.SetItalic().Font.SetFontColor(XLColor.DimGray);

        ws.Column(1).Width = 40;
        ws.Column(1).Style.Alignment.WrapText = true;
        for (int c = 2; c <= 10; c++) ws.Column(c).Width = 10;
        ws.Column(11).Width = 16;
        return ws;
    }

    /// <summary>Символи «[]:*?/\» у назві аркуша Excel забороняє — заміна пробілом; обріз до
    /// 31 символу (гранична довжина).</summary>
    private static string SheetName(string name)
    {
        foreach (char bad in new[] { '[', ']', ':', '*', '?', '/', '\\' }) name = name.Replace(bad, ' ');
        name = name.Trim();
        return name.Length == 0 ? "Форма Ф.0" : (name.Length <= 31 ? name : name.Substring(0, 31));
    }

    /// <summary>Два вузли можуть збігатися за назвою — без суфіксу ClosedXML
    /// повідомляє «Duplicate sheet» і вигрузка цілого зведення падає. Суфікс (2), (3)… у межах 31.</summary>
    private static string SheetName(string name, HashSet<string> used)
    {
        string baseName = SheetName(name);
        string candidate = baseName;
        int suffix = 1;
        while (!used.Add(candidate))
        {
            string tail = $" ({++suffix})";
            candidate = baseName.Length + tail.Length <= 31 ? baseName + tail : baseName.Substring(0, 31 - tail.Length) + tail;
        }
        return candidate;
    }

    /// <summary>
    /// The eleven headings name columns A to K as each row writes them, in the units of the values
    /// (kW, kvar, kV·A, A), matching the eleven numbered columns and the merge width used for the
    /// title rows.
    /// </summary>
    private static readonly string[] Head =
    {
        "Найменування навантаж. вузлів", "Кількість N, шт.", "Pінст, кВт", "Кс", "cos φ",
        "Pн = N·Pінст, кВт", "Pр, кВт", "Qр, квар", "Sр, кВ·А", "Iр, А", "Джерело Кс",
    };
}

/// <summary>
/// Вигрузка зведеної відомості електричних навантажень по панелях: групи, приймачі,
/// підсумки панелей, загальний підсумок і підписи.
/// </summary>
public static class VedomostExporter
{
    /// <summary>
    /// The column count used for every merge, border and format width, and equal to the length of
    /// the header array in WriteHeader.
    /// </summary>
    private const int ColCount = 11;

    public static void Export(string projectName, string projectAddress, IReadOnlyList<Panel> panels,
        string xlsxPath, string? code = null, string? stage = null,
        string? chiefEngineer = null, string? designer = null, string? checker = null, string? approver = null)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Відомість");

        ws.Cell(1, 1).Value = "ВІДОМІСТЬ ЕЛЕКТРИЧНИХ НАВАНТАЖЕНЬ ПО ПАНЕЛЯХ" +
            " (форма ВЗН·051, ДСТУ Б А.2.4-2:2009)";
        ws.Range(1, 1, 1, ColCount).Merge().Style.Font.SetBold().Font.SetFontSize(13)
            .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        var meta = new List<string> { $"Проєкт: {projectName}" };
        if (!string.IsNullOrWhiteSpace(code)) meta.Add($"Шифр: {code}");
        if (!string.IsNullOrWhiteSpace(stage)) meta.Add($"Стадія: {stage}");
        ws.Cell(2, 1).Value = string.Join(", ", meta);
        ws.Range(2, 1, 2, ColCount).Merge();
        ws.Cell(3, 1).Value = string.IsNullOrWhiteSpace(projectAddress) ? "" : $"Адреса: {projectAddress}";
        ws.Range(3, 1, 3, ColCount).Merge();

        // header serves as the running row cursor for the whole sheet. WriteHeader writes row 5
        // and advances the cursor to 6, which becomes the first row that is number-formatted.
        int header = 5;
        WriteHeader(ws, ref header);
        int first = header;
        double totalInstalled = 0, totalCalculated = 0;

        // Each panel writes a title row, then each group in GroupNumber order as a bold row
        // followed by its receivers, and then a yellow total row.
        foreach (Panel panel in panels)
        {
            ws.Cell(header, 1).Value = $"Панель {panel.Name} ({(panel.IsThreePhase ? "3ф" : "1ф")})" +
                (string.IsNullOrWhiteSpace(panel.Location) ? "" : " — " + panel.Location);
            ws.Range(header, 1, header, ColCount).Merge().Style.Font.SetBold()
                .Fill.SetBackgroundColor(XLColor.LightSteelBlue);
            header++;

            foreach (PanelGroup g in panel.Groups.OrderBy(gg => gg.GroupNumber))
            {
                // The group's own calculated power is kept in the local named group and written to
                // column 6.
                double installed = g.InstalledPowerKw, group = g.CalculatedPowerKw;
                int qty = g.Receivers.Sum(r => r.Quantity);
                double cos = WeightedCos(g.Receivers);
                ws.Cell(header, 1).Value = g.GroupNumber;
                ws.Cell(header, 2).Value = Name(g);
                ws.Cell(header, 3).Value = qty;
                ws.Cell(header, 4).Value = installed;
                ws.Cell(header, 5).Value = cos;
                ws.Cell(header, 6).Value = group;
                ws.Cell(header, 7).Value = g.CalculatedCurrentA;
                // A missing breaker current shows a dash. Otherwise the cell reads the short type
                // plus the current, for example "АВ 16 А".
                ws.Cell(header, 8).Value = g.BreakerCurrentA is null ? "—" : $"{BreakerTypeShort(g)} {g.BreakerCurrentA} А";
                ws.Cell(header, 9).Value = CableLabel(g);
                if (g.CableLengthM != null) ws.Cell(header, 10).Value = g.CableLengthM.Value;
                if (g.VoltageDropPercent != null) ws.Cell(header, 11).Value = g.VoltageDropPercent.Value;
                ws.Row(header).Style.Font.SetBold();
                header++;

                foreach (ElectricalReceiver r in g.Receivers)
                {
                    ws.Cell(header, 2).Value = "    " + r.Name +
                        (string.IsNullOrWhiteSpace(r.Position) ? "" : $" [тех. поз. {r.Position}]");
                    ws.Cell(header, 3).Value = r.Quantity;
                    ws.Cell(header, 4).Value = r.PowerKw;
                    // The cos φ comes from the receiver's own power factor, then from its category
                    // for that power, and then 0.85, the same chain that WeightedCos uses.
                    ws.Cell(header, 5).Value = r.PowerFactor ?? r.Category?.PowerFactorFor(r.PowerKw) ?? 0.85;
                    ws.Cell(header, 7).Value = r.CurrentA;
                    ws.Row(header).Style.Font.SetFontColor(XLColor.DimGray).Font.SetItalic();
                    header++;
                }
                // The grand installed total adds up the group values, while the grand calculated
                // total at the panel total row adds up panel.CalculatedPowerKw rather than the
                // group values.
                totalInstalled += installed;
            }

            // Підсумок панелі.
            ws.Cell(header, 2).Value = "ВСЯ ПАНЕЛЬ " + panel.Name;
            ws.Cell(header, 4).Value = panel.InstalledPowerKw;
            ws.Cell(header, 6).Value = panel.CalculatedPowerKw;
            ws.Cell(header, 7).Value = panel.CalculatedCurrentA;
            if (panel.IncomingBreakerCurrentA is not null)
                ws.Cell(header, 8).Value = $"витікання {panel.IncomingBreakerCurrentA} А";
            ws.Range(header, 1, header, ColCount).Style.Font.SetBold()
                .Fill.SetBackgroundColor(XLColor.LightYellow);
            totalCalculated += panel.CalculatedPowerKw;
            header++;
            // The second increment leaves one empty spacer row before the next panel, or before
            // the grand total.
            header++; // пустий рядок-відступ між панелями
        }

        ws.Cell(header, 2).Value = "РАЗОМ (усі панелі, кВт)";
        ws.Cell(header, 4).Value = totalInstalled;
        ws.Cell(header, 6).Value = totalCalculated;
        ws.Range(header, 1, header, ColCount).Style.Font.SetBold().Font.SetFontSize(11)
            .Fill.SetBackgroundColor(XLColor.Wheat);

        // The formats run from the first panel row through the grand-total row, and column 11 (ΔU)
        // gets three decimals.
        ws.Range(first, 4, header, 4).Style.NumberFormat.Format = "0.0"; // Pп — 0.0, як Pp у групових рядках
        ws.Range(first, 6, header, 7).Style.NumberFormat.Format = "0.0";
        ws.Range(first, 5, header, 5).Style.NumberFormat.Format = "0.0"; // cos φ — також у груповому
        ws.Range(first, ColCount, header, ColCount).Style.NumberFormat.Format = "0.000";
        // The frame starts at the header row and ends at the grand total, so the signature lines
        // below stay outside it.
        ws.Range(5, 1, header, ColCount).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Range(5, 1, header, ColCount).Style.Border.InsideBorder = XLBorderStyleValues.Hair;

        // Підписи проєкту: лише задані.
        var signatories = new (string Title, string? Name)[]
        {
            ("Затвердив", approver), ("ГІП", chiefEngineer), ("Перевірив", checker), ("Виконував", designer),
        }.Where(s => !string.IsNullOrWhiteSpace(s.Name)).ToList();
        if (signatories.Count > 0)
        {
            // Moving two rows down from the grand total leaves one blank row before the first
            // signature.
            header += 2;
            foreach (var (title, name) in signatories)
            {
                ws.Cell(header, 2).Value = $"{title}: {name}";
                header++;
            }
        }

        ws.Column(1).Width = 6;
        ws.Column(2).Width = 40;
        for (int c = 3; c <= ColCount; c++) ws.Column(c).Width = 10;
        // Freezes rows 1 to 6, which keeps the title, the metadata, the column header and the
        // first row under it in view.
        ws.SheetView.FreezeRows(6);
        wb.SaveAs(xlsxPath);
    }

    /// <summary>
    /// Writes the styled header on the given row and advances the caller's cursor by one through
    /// the ref parameter.
    /// </summary>
    private static void WriteHeader(IXLWorksheet ws, ref int row)
    {
        string[] head = { "№", "Найменування навантаж. вузлів", "N", "Pінст, кВт", "cos φ", "Pp, кВт",
            "Ip, А", "Автомат РЕ", "Кабель", "Довжина, м", "Втрати ΔU, %" };
        for (int c = 0; c < head.Length; c++)
        {
            var cell = ws.Cell(row, c + 1);
            cell.Value = head[c];
            cell.Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.SteelBlue)
                .Font.SetFontColor(XLColor.White).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                .Alignment.SetWrapText(true);
        }
        row++;
    }

    /// <summary>
    /// A non-blank description wins. A group with no receivers becomes "Група N". Otherwise the
    /// group is named after its receiver with the largest TotalPowerKw, as "Name та інші (3)" when
    /// there are three receivers.
    /// </summary>
    private static string Name(PanelGroup g)
    {
        if (!string.IsNullOrWhiteSpace(g.Description)) return g.Description!;
        if (g.Receivers.Count == 0) return $"Група {g.GroupNumber}";
        var top = g.Receivers.OrderByDescending(r => r.TotalPowerKw).First();
        return g.Receivers.Count == 1 ? top.Name : $"{top.Name} та інші ({g.Receivers.Count})";
    }

    /// <summary>
    /// Weights cos φ by TotalPowerKw: receivers of 2 kW at 0.9 and 1 kW at 0.6 give (1.8 + 0.6) / 3
    /// = 0.8. With no power, or no receivers, it returns 0.
    /// </summary>
    private static double WeightedCos(IEnumerable<ElectricalReceiver> rs)
    {
        double p = 0, ps = 0;
        foreach (var r in rs)
        {
            double cos = r.PowerFactor ?? r.Category?.PowerFactorFor(r.PowerKw) ?? 0.85;
            p += r.TotalPowerKw;
            ps += r.TotalPowerKw * cos;
        }
        return p > 0 ? ps / p : 0;
    }

    /// <summary>
    /// Only Difavtomat and DSN have their own labels, and every other breaker type prints as "АВ".
    /// </summary>
    private static string BreakerTypeShort(PanelGroup g) => g.BreakerType switch
    {
        BreakerType.Difavtomat => "ДІФ",
        BreakerType.DSN => "ДСН",
        _ => "АВ",
    };

    /// <summary>
    /// A missing cable section prints a dash. A breaker with three or more poles passes 5 as the
    /// core count to CableCatalog.Label, and any other passes 3.
    /// </summary>
    private static string CableLabel(PanelGroup g)
    {
        if (g.CableSectionMm2 is null) return "—";
        int poles = g.BreakerPoles >= 3 ? 5 : 3;
        return CableCatalog.Label(g.CableType, poles, $"{g.CableSectionMm2} мм²", g.CableParallel);
    }
}
