/*
 * Builds AutoCAD load schedule tables from project data and registers three commands: a demo on
 * fixed rows, an object-wide schedule for linear-method receivers, and a schedule for the active
 * panel or for the whole project. Each project command exports the diagram to a temporary file and
 * loads it through ProjectService. It then builds form results with the domain builders and hands
 * a drawing callback to BlockInserter.Place, whose result reports whether an existing schedule was
 * replaced. RenderPanelLoads chooses the table type for each panel. RenderAt draws the
 * reference-method table as a native Table, with spreadsheet formulas for the derived columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcadPropertyBridge;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elrotia.AcadPlugin;

/// <summary>Формирование ведомости расчётных нагрузок (36 740-2005) в AutoCAD как таблицы.</summary>
public class LoadTableCommands
{
    /// <summary>
    /// RenderAt moves each finished table onto this layer.
    /// </summary>
    private const string Layer = "EL_НАГРУЗКИ";

    /// <summary>
    /// RenderAt applies this text height to every cell, including the title and header rows.
    /// </summary>
    private const double TextH = 250;

    /// <summary>
    /// Row heights: HData is used for every row from index 2 on, including the total row. HHead is
    /// used for the column header row and HTitle for the merged title row.
    /// </summary>
    private const double HData = 520;
    private const double HHead = 1700;
    private const double HTitle = 600;

    // Столбцы: Наименование | n1 | Рн | Кс | cosφ | tgφ | Pm | Qm | Sm | Im | Примечание
    private static readonly string[] Head =
    [
        "Наименование узла",
        "n1",
        "Рн., кВт",
        "Кс",
        "cosφ",
        "tgφ",
        "Pm, кВт",
        "Qm, квар",
        "Sm, кВА",
        "Im, А",
        "Примечание"
    ];

    /// <summary>
    /// Widths are index-aligned with Head, and RenderAt reads ColW[c] for each c below Head.Length,
    /// so both arrays must keep the same length. They sum to 22700, which is the value Width
    /// returns.
    /// </summary>
    private static readonly double[] ColW = [7000, 1100, 1500, 1100, 1300, 1300, 1500, 1600, 1500, 1300, 3500];

    /// <summary>Полная ширина таблицы (мм), чтобы выводить соседние блоки в ряд.</summary>
    public static double Width => ColW.Sum();

    /// <summary>Демо: таблица Ведомости расчётных нагрузок на демонстрационных данных.</summary>
    [Autodesk.AutoCAD.Runtime.CommandMethodAttribute("EL_LOADTABLEDEMO")]
    public void LoadTableDemo()
    {
        Document doc = AcadApp.DocumentManager.MdiActiveDocument;

        // Демо-данные: 4 электроприёмника.
        var rows = new List<SpLoadRow>
        {
            MakeRow("Станок токарный", 4, 1.9, 0.7, 0.8, "Внутренний"),
            MakeRow("Вентилятор сушильный", 2, 5, 0.9, 0.98, "Внутренний"),
            MakeRow("Кухонная плита", 1, 1.2, 0.95, 0.95, "Помещение столовой"),
            MakeRow("Насос оборотной воды", 6, 3.6, 0.2, 0.92, "Внутренний")
        };
        // The totals are summed from the demo rows themselves, so the title and total rows match
        // the four lines above.
        SpLoadTotal total = MakeTotal(rows);
        var form = new SpLoadResult("Цех механической обработки (демо)", rows, total);

        // The table is drawn straight into model space at the origin, without BlockInserter, so
        // each run appends one more table there.
        RenderAt(doc, form, new Point3d(0, 0, 0));

        doc.Editor.WriteMessage($"\nВыполнено: «{form.NodeName}», строк: {rows.Count} Скрыть: EL_LAYERS");
    }

    /// <summary>Ведомость объекта по линейному методу: приёмники, чей щиток считается линейным методом.</summary>
    [Autodesk.AutoCAD.Runtime.CommandMethodAttribute("EL_LOADTABLE_OBJECT")]
    public void LoadTableObject()
    {
        Document doc = AcadApp.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        // A null path ends the command without a message from this method.
        string? path = ProjectService.ExportDiagramToTemp(ed);
        if (path is null) return;
        var project = ProjectService.LoadProject(path);

        var tree = PanelTree.Build(project.Panels);
        var byId = project.Panels.ToDictionary(p => p.Id);
        // A receiver whose PanelId resolves to a known panel takes that panel's method from the
        // tree. Receivers with no panel or an unknown panel id fall back to the project method,
        // and only RtmLine receivers are kept.
        List<ElectricalReceiver> rcv = project.Receivers.Where(r =>
            (r.PanelId is int id && byId.TryGetValue(id, out var pn) ? tree.MethodOf(pn, project.CalculationMethod) : project.CalculationMethod) == CalculationMethod.RtmLine).ToList();
        if (rcv.Count == 0)
        {
            ed.WriteMessage("\nНет электроприёмников в линейном методе (РТМ, ГОСТ Р 50154).");
            return;
        }

        // The list is shorter than the project's receiver list only when some receivers use
        // another method, and that choice switches the node title.
        bool mixed = rcv.Count < project.Receivers.Count;
        RtmFormResult rtm = RtmProjectCalculator.ObjectForm(rcv, mixed
            ? "Квартиры и линии (линейный метод)"
            : "Объект (линейный Р.27)", project.Panels);
        // The calculator can still return no rows for a non-empty receiver list, so this second
        // check is needed.
        if (rtm.Rows.Count == 0)
        {
            ed.WriteMessage("\nНет электроприёмников (линейный метод).");
            return;
        }
        // The anchor uses id 0, so the command targets one object-level schedule. The callback
        // draws the table at the origin.
        var res = BlockInserter.Place(doc, BlockInserter.Anchor("EL_LOADTAB_OBJECT", 0), "Ведомость объекта (линейный метод)", () => RtmTableBuilder.BuildTable(doc, rtm, new Point3d(0, 0, 0)), false, null, null, null, 0);
        ed.WriteMessage($"\nВыполнено: «{rtm.NodeName}», строк: {rtm.Rows.Count} (Р.27-31): Neff {rtm.Total.Neff:0}, Kr {rtm.Total.Kr:0.00}, Pр {rtm.Total.Pp:0.00} кВт, Iр {rtm.Total.Ip:0.##} А.{(res.Replaced ? " Обновлено." : "")} Скрыть: EL_LAYERS");
    }

    /// <summary>Ведомость выбранного щитка по его методу; без щитка — сводная ведомость проекта.</summary>
    [Autodesk.AutoCAD.Runtime.CommandMethodAttribute("EL_LOADTABLE")]
    public void LoadTable()
    {
        Document doc = AcadApp.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        string? path = ProjectService.ExportDiagramToTemp(ed);
        if (path is null) return;
        Project project = ProjectService.LoadProject(path);
        Panel? panel = ProjectService.FindActivePanel(project);
        // The query is lazy, and it is consumed only in the two branches below where panel is
        // null, so there it covers every receiver in the project.
        IEnumerable<ElectricalReceiver> rcv = project.Receivers.Where(r => panel is null || (r.PanelId == panel.Id));
        if (panel is not null)
        {
            // The check runs first so no empty schedule block is placed for the panel.
            if (!HasLoadsForPanel(project, panel)) { ed.WriteMessage("\nНет электроприёмников (линейный метод)."); return; }
            CreatePanelTable(doc, project, panel, null);
        }
        else if (project.CalculationMethod == CalculationMethod.RtmLine)
        {
            // panel is null here, so this builds a project-wide linear-method summary named after
            // the project.
            var rtm = RtmFormBuilder.Build(project.Name, rcv.ToList(), true, true, null);
            if (rtm.Rows.Count == 0) { ed.WriteMessage("\nНет электроприёмников (линейный метод)."); return; }
            var res2 = BlockInserter.Place(doc, BlockInserter.Anchor("EL_LOADTAB", panel?.Id ?? 0), "Сводная ведомость РТМ: " + rtm.NodeName, () => RtmTableBuilder.BuildTable(doc, rtm, new Point3d(0, 0, 0)), false, null, null, null, 0);
            ed.WriteMessage($"\nВыполнено: «{rtm.NodeName}», строк: {rtm.Rows.Count} (Р.27-31): Neff {rtm.Total.Neff:0}, Kr {rtm.Total.Kr:0.00}, Pр {rtm.Total.Pp:0.00} кВт, Iр {rtm.Total.Ip:0.##} А.{(res2.Replaced ? " Обновлено." : "")} Скрыть: EL_LAYERS");
        }
        else
        {
            // panel is null on this branch, so the name resolves to project.Name and the anchor id
            // below resolves to 0.
            SpLoadResult form = SpLoadFormBuilder.Build(panel?.Name ?? project.Name, rcv, 0, 0, 0, 30, 0, false);
            if (form.Rows.Count == 0) { ed.WriteMessage("\nНет электроприёмников для ведомости."); return; }
            var res3 = BlockInserter.Place(doc, BlockInserter.Anchor("EL_LOADTAB", panel?.Id ?? 0), "Сводная ведомость: " + form.NodeName, () => RenderAt(doc, form, new Point3d(0, 0, 0)), false, null, null, null, 0);
            ed.WriteMessage($"\nВыполнено: «{form.NodeName}», строк: {form.Rows.Count}{(res3.Replaced ? " Обновлено." : "")} Скрыть: EL_LAYERS");
        }
    }

    /// <summary>Нарисовать ведомость для ОДНОГО выбранного щитка (тот же метод, что в сводном рендере).</summary>
    internal static string CreatePanelTable(Document doc, Project project, Panel panel, string? newMode)
    {
        // The callback fills this in only when Place runs it, and the string stays empty
        // otherwise.
        string what = "";
        var res = BlockInserter.Place(doc, BlockInserter.Anchor("EL_LOADTAB", panel.Id), "Ведомость нагрузок: " + panel.Name,
            () =>
            {
                RenderPanelLoads(doc, project, panel, new Point3d(0, 0, 0), out string outMsg);
                what = outMsg;
            }, false, null, "Щиток: " + panel.Name, newMode, 0);
        doc.Editor.WriteMessage($"\nВыполнено: «{panel.Name}» — {what}{(res.Replaced ? " Обновлено." : "")} Скрыть: EL_LAYERS");
        return what;
    }

    /// <summary>Есть ли приёмники в этом щитке (иначе ведомость создавать незачем).</summary>
    internal static bool HasLoadsForPanel(Project project, Panel panel)
    {
        // The branch order mirrors RenderPanelLoads: a mixed panel always counts as loaded, and an
        // RtmLine panel counts its node receivers. Any other panel counts the rows built from
        // receivers attached directly to it.
        var children = new HierarchicalLoads(project.Panels, project.Receivers, project.CalculationMethod);
        if (children.Mixed(panel) is not null) return true;
        if (children.NodeMethod(panel) == CalculationMethod.RtmLine) return children.NodeReceivers(panel).Count > 0;
        return SpLoadFormBuilder.Build(panel.Name, project.Receivers.Where(r =>
            r.PanelId is int id && id == panel.Id), 0, 0, 0, 30, 0, false).Rows.Count > 0;
    }

    /// <summary>
    /// Ведомость(и) щитка от указанной точки по методу щитка; возвращает занятую ширину,
    /// в <paramref name="what"/> — краткий итог.
    /// </summary>
    internal static double RenderPanelLoads(Document doc, Project project, Panel panel, Point3d at, out string what)
    {
        // ox is the running left edge for the next table. The method returns how far it has moved
        // from the start X.
        Point3d at0 = at;
        var tree = new HierarchicalLoads(project.Panels, project.Receivers, project.CalculationMethod);
        double ox = at0.X;

        // Смешанный щит (есть приёмники обоих методов) — две ведомости и блок итога.
        HierarchicalLoads.MixedNode? mx = tree.Mixed(panel);
        // For a mixed panel, up to two tables and a summary block are laid out left to right with
        // 3000 gaps. With both tables present, ox advances by 22700 + 3000, then by
        // RtmTableBuilder.Width + 3000, then by the block's own width.
        if (mx is not null)
        {
            // PartReceivers splits the panel's receivers into the reference-method part and the
            // linear-method part.
            var (St, line) = tree.PartReceivers(panel);
            SpLoadResult formSt = SpLoadFormBuilder.Build($"{panel.Name} - приёмники справочного метода",
                St, 0, 0, 0, 30, 0, tree.Tree.InCatering(panel));
            if (formSt.Rows.Count > 0)
            {
                RenderAt(doc, formSt, new Point3d(ox, at0.Y, 0));
                ox += Width + 3000;
            }

            // The linear part uses the panel's three-phase flag and the tree's PhaseOf mapping.
            RtmFormResult formLin = RtmFormBuilder.Build($"{panel.Name} - приёмники линейного метода",
                line.ToList(), false, panel.IsThreePhase, tree.PhaseOf);
            if (formLin.Rows.Count > 0)
            {
                RtmTableBuilder.BuildTable(doc, formLin, new Point3d(ox, at0.Y, 0));
                ox += RtmTableBuilder.Width + 3000;
            }

            // MixedPanelBlock.Render returns the width it used, so the return value below includes
            // the block.
            ox += MixedPanelBlock.Render(doc, panel.Name, mx, new Point3d(ox, at0.Y, 0));
            what = $"смешанный щит: справочный метод {formSt.Rows.Count} поз., линейный метод {formLin.Rows.Count} поз., {mx.Line}, Pр {mx.Total.CalculatedKw:0.00} кВт, Iр {mx.Total.CurrentA:0.##} А.";
            return ox - at0.X;
        }

        CalculationMethod nodeMethod = tree.NodeMethod(panel);
        if (nodeMethod == CalculationMethod.RtmLine)
        {
            // The linear form is calculated from the whole panel and receiver lists rather than
            // from the node receivers counted in HasLoadsForPanel, so it can still come back
            // empty.
            RtmFormResult rtm = RtmProjectCalculator.Form(panel, project.Panels, project.Receivers);
            string out0 = rtm.Rows.Count == 0 ? "нет линейных приёмников (ведомость не создана)" : $"линейный метод РТМ, строк: {rtm.Rows.Count} (Р.27-31): Neff {rtm.Total.Neff:0}, Kr {rtm.Total.Kr:0.00}, Pр {rtm.Total.Pp:0.00} кВт, Iр {rtm.Total.Ip:0.##} А.";
            what = out0;
            // A zero width tells the caller nothing was drawn, and what still explains why.
            if (rtm.Rows.Count == 0) return 0;
            RtmTableBuilder.BuildTable(doc, rtm, at0);
            return RtmTableBuilder.Width;
        }

        // Only receivers attached directly to this panel are listed. The catering flag comes from
        // the panel's position in the tree.
        SpLoadResult form = SpLoadFormBuilder.Build(panel.Name, project.Receivers.Where(
            r => r.PanelId is int id && id == panel.Id), 0, 0, 0, 30, 0,
            tree.Tree.InCatering(panel));
        string outMsg = form.Rows.Count == 0 ? "нет приёмников (ведомость не создана)" : $"справочный метод, позиций: {form.Rows.Count}";
        what = outMsg;
        if (form.Rows.Count == 0) return 0;
        RenderAt(doc, form, at0);
        return Width;
    }

    /// <summary>
    /// Everything happens inside one transaction: the layer, text style and table style are ensured
    /// before the table is built. The table has one title row, one header row, a row per form row
    /// and a total row, so 4 data rows give 7 table rows.
    /// </summary>
    public static void RenderAt(Document doc, SpLoadResult form, Point3d at)
    {
        Database db = doc.Database;
        using Transaction tr = db.TransactionManager.StartTransaction();
        DrawingStandard.EnsureLayer(tr, db, Layer);
        ObjectId textStyle = DrawingStandard.EnsureTextStyle(tr, db);
        ObjectId tableStyle = DrawingStandard.EnsureTableStyle(tr, db, textStyle);

        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

        int cols = Head.Length;
        int dataCnt = form.Rows.Count;
        int rows = 2 + dataCnt + 1; // заголовок + шапка + строки + итог

        var table = new Table();
        table.SetDatabaseDefaults(db);
        table.TableStyle = tableStyle;
        table.SetSize(rows, cols);
        table.Position = at;

        for (int c = 0; c < cols; c++)
            table.Columns[c].Width = ColW[c];
        table.Rows[0].Height = HTitle;
        table.Rows[1].Height = HHead;
        for (int r = 2; r < rows; r++)
            table.Rows[r].Height = HData;

        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                Cell cell = table.Cells[r, c];
                cell.TextHeight = TextH;
                cell.TextStyleId = textStyle;
                // In data and total rows, the name and note columns are left-aligned and every
                // other cell is centred.
                cell.Alignment = (r >= 2 && (c == 0 || c == cols - 1)) ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
            }

        // Заголовок (объединённая первая строка)
        try { table.MergeCells(CellRange.Create(table, 0, 0, 0, cols - 1)); } catch { /* merge optional */ }
        // Merge failures are swallowed, so the title is always written to cell 0,0 whether or not
        // the merge succeeded.
        table.Cells[0, 0].TextString = $"Ведомость расчётных нагрузок — {form.NodeName}";

        // Шапка
        for (int c = 0; c < cols; c++)
            table.Cells[1, c].TextString = Head[c];

        // Строки данных (позиции), значения с точностью 2 знака
        int r0 = 2;
        // Formulas use 1-based spreadsheet rows while Cells is 0-based, so src = r + 1. Columns
        // A–K map to indices 0–10. For the first data row, r = 2 and src = 3, which gives
        // =TAN(ACOS(E3)) and =C3*D3.
        for (int i = 0; i < dataCnt; i++)
        {
            int r = r0 + i;
            int src = r + 1;
            SpLoadRow row = form.Rows[i];
            table.Cells[r, 0].TextString = row.Name;
            // A row with no installed power shows only the count when it is positive, the
            // ready-made Pm and Qm values and the source. Its other cells stay empty, but its G
            // and H values still enter the total sums.
            if (row.Pinst <= 0)
            {
                if (row.N > 0) table.Cells[r, 1].TextString = row.N.ToString();
                table.Cells[r, 6].TextString = F2(row.Pp);
                table.Cells[r, 7].TextString = F2(row.Qp);
                table.Cells[r, 10].TextString = row.Source;
                continue;
            }

            // The inputs are written as text, and tgφ, Pm, Qm, Sm and Im are formulas, so editing
            // n, Рн, Кс or cosφ in the drawing recomputes the row.
            table.Cells[r, 1].TextString = row.N.ToString();
            table.Cells[r, 2].TextString = F2(row.Pinst);
            table.Cells[r, 3].TextString = F2(row.Ks);
            table.Cells[r, 4].TextString = F2(row.Cos);
            DrawingStandard.SetFormula(table.Cells[r, 5], $"=TAN(ACOS(E{src}))"); // tgφ
            DrawingStandard.SetFormula(table.Cells[r, 6], $"=C{src}*D{src}");  // Pm = Pн·Kс
            DrawingStandard.SetFormula(table.Cells[r, 7], $"=G{src}*F{src}");  // Qm = Pm·tgφ
            DrawingStandard.SetFormula(table.Cells[r, 8], $"=SQRT(G{src}^2+H{src}^2)"); // Sm
            // 1.732 stands for √3, and the line voltage is interpolated into the formula text.
            DrawingStandard.SetFormula(table.Cells[r, 9], $"=I{src}/(1.732*{Mains.LineKvInvariant})"); // Im = Sm/(√3·Uл)
            table.Cells[r, 10].TextString = row.Source;
        }

        // Итоговая строка
        int rt = r0 + dataCnt;
        // rt is the 0-based index of the total row, and it also equals the 1-based number of the
        // last data row, so C{src0}:C{rt} spans exactly the data rows. With 4 data rows, rt = 6,
        // the sum is C3:C6 and the total row itself is spreadsheet row 7.
        int src0 = r0 + 1;
        int srcT = rt + 1;
        // The total row caption depends on whether the node name ends with the reference suffix.
        table.Cells[rt, 0].TextString = form.NodeName.EndsWith(SpLoadFormBuilder.RefSuffix, StringComparison.Ordinal)
            ? SpLoadFormBuilder.SummaryNameRef : SpLoadFormBuilder.SummaryNameWhole;
        DrawingStandard.SetFormula(table.Cells[rt, 2], $"=SUM(C{src0}:C{rt})");              // Рн
        DrawingStandard.SetFormula(table.Cells[rt, 6], $"=SUM(G{src0}:G{rt})");              // Pm суммарная
        DrawingStandard.SetFormula(table.Cells[rt, 7], $"=SUM(H{src0}:H{rt})");              // Qm суммарная
        DrawingStandard.SetFormula(table.Cells[rt, 8], $"=SQRT(G{srcT}^2+H{srcT}^2)");       // Sm
        // The total row's cosφ is derived from the summed Pm and Sm of that same row, not from
        // averaging the row cosines.
        DrawingStandard.SetFormula(table.Cells[rt, 4], $"=G{srcT}/I{srcT}");                 // cosφ = Pm/Sm
        // Im: по max-фазе — готовое значение, иначе формула Sm/(√3·Uл).
        if (form.Total.ByMaxPhase)
            table.Cells[rt, 9].TextString = F2(form.Total.Ip);
        else
            DrawingStandard.SetFormula(table.Cells[rt, 9], $"=I{srcT}/(1.732*{Mains.LineKvInvariant})");

        // The table must be appended and registered with the transaction before it can be
        // recomputed, reopened by ObjectId or given XData.
        ms.AppendEntity(table);
        tr.AddNewlyCreatedDBObject(table, true);
        // Recomputing rebuilds the table graphics after all sizes, text and formulas have been
        // set.
        table.RecomputeTableBlock(true);
        ((Entity)tr.GetObject(table.ObjectId, OpenMode.ForWrite)).Layer = Layer;
        TableSheetLayout.WriteLayoutXData(tr, db, table, 100, 1, 1, 1, null, "");
        // Without the commit, disposing the transaction aborts it and the table is discarded.
        tr.Commit();
    }

    /// <summary>
    /// The demo rows follow the same chain as the table formulas. For the lathe row (Рн 1.9, Кс
    /// 0.7, cosφ 0.8): tgφ = 0.75, Pm = 1.33, Qm = 0.9975 and Sm ≈ 1.6625. n is only stored and
    /// does not scale Pm.
    /// </summary>
    private static SpLoadRow MakeRow(string name, int n, double pinst, double ks, double cos, string source)
    {
        double tg = Math.Tan(Math.Acos(cos));
        double pm = ks * pinst;
        double qm = pm * tg;
        double sm = Math.Sqrt((pm * pm) + (qm * qm));
        double im = sm / (Mains.LineKv * Math.Sqrt(3.0)); // МЕЖДУФАЗНОЕ LineKv (Ф.13)
        return new SpLoadRow(name, n, pinst, ks, cos, tg, pm, qm, sm, im, source);
    }

    /// <summary>
    /// Rn, Pm and Qm are plain sums of the rows, and Sm is recomputed from the summed Pm and Qm.
    /// For an empty list, Sm is 0, so cosφ falls back to 1.0.
    /// </summary>
    private static SpLoadTotal MakeTotal(List<SpLoadRow> rows)
    {
        double rn = rows.Sum(r => r.Pinst);
        double pm = rows.Sum(r => r.Pp);
        double qm = rows.Sum(r => r.Qp);
        double sm = Math.Sqrt((pm * pm) + (qm * qm));
        double cos = sm > 0 ? pm / sm : 1.0;
        // Im = Sm/(√3·Uл) МЕЖДУФАЗНОЕ (Ф.13).
        double im = sm / (Mains.LineKv * Math.Sqrt(3.0));
        return new SpLoadTotal(rn, pm, qm, sm, cos, im, 0, 0, 0, 0, false, 0, 0, 0, 30);
    }

    // Ведомость в AutoCAD только на русском.
    private static string F2(double v) => v.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
}
