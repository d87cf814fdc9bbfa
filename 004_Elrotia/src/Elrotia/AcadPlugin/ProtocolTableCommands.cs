/*
 * Builds the detailed calculation protocol as an AutoCAD table. The command gets a project file
 * through ProjectService.ExportDiagramToTemp, loads and recalculates it, turns it into check rows
 * with Protocol.Build, and lets BlockInserter.PlaceBlockChrome call PlaceProtocol to draw the
 * table. PlaceProtocol works inside one transaction: a title row, a header row, then for each
 * Level a merged group row followed by that group's checks, with the status cell colored. The
 * group row positions are then stored with the table through TableSheetLayout.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadPropertyBridge;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using System.Collections.Generic;
using System.Linq;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace Elrotia.AcadPlugin;

/// <summary>Детальный протокол расчёта (EL_PROTOCOL_TABLE): каждое проверенное условие
/// с расчётным и требуемым значением, нормой и статусом прохождения.</summary>
public class ProtocolTableCommands
{
    private const string Layer = "EL_РАСЧЁТ_КАБЕЛЕЙ";
    private const double TextH = 250;  // 2.5 мм при масштабе 1:100
    private static readonly string[] Head =
        { "№", "Объект", "Проверка", "Расчётное значение", "Требуемое значение", "Статус", "Нормативный документ" };
    /// <summary>
    /// Column widths are indexed by header position, so this array must have at least as many
    /// entries as Head; both currently have seven.
    /// </summary>
    private static readonly double[] ColW =
        { 700, 3200, 3600, 5600, 4200, 2600, 4200 }; // мм

    [CommandMethod("EL_PROTOCOL_TABLE")]
    public void Table()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        var pick = ProjectService.ExportDiagramToTemp(ed);
        // A null result means no project source was found, and ExportDiagramToTemp has already
        // printed the message.
        if (pick is null) return;

        var project = ProjectService.LoadProject(pick);
        var rows = Protocol.Build(project.Panels, project.Supply, project.Design, project.Receivers,
            project.CalculationMethod);

        // The Replaced flag of the placement result adds a note that an earlier protocol was
        // overwritten.
        var kept = BlockInserter.PlaceBlockChrome(doc, BlockInserter.BlockName("Протокол расчёта", 0), "EL_PROTOCOL",
            () => PlaceProtocol(doc, project.Name, rows, Point3d.Origin), false);
        ed.WriteMessage($"\nСхема Электрик: детальный протокол — {rows.Count} проверенных условий, " +
                        $"{Protocol.Summary(rows)}{(kept!.Replaced ? "; ранее вставленный протокол перезаписан" : "")}.");

        if (ElrotiaPlugin.CoreConsole)
        {
            // Only rows whose Level is "ВЫВОД" are echoed to the console, one line per row.
            foreach (var row in rows.Where(r => r.Level == "ВЫВОД"))
                ed.WriteMessage(
                    $"\n  {row.Object} | {row.Check} | {row.Value} | {row.Requirement} | {row.Norm}");
        }
    }

    /// <summary>Таблица протокола: заголовок, шапка и группы проверок по уровню;
    /// ячейка статуса подсвечивается цветом.</summary>
    private static void PlaceProtocol(Autodesk.AutoCAD.ApplicationServices.Document doc, string project,
                                      IReadOnlyList<CheckRow> rows, Point3d insert)
    {
        var db = doc.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            DrawingStandard.EnsureLayer(tr, db, Layer);
            var style = DrawingStandard.EnsureTextStyle(tr, db);
            var tableStyle = DrawingStandard.EnsureTableStyle(tr, db, style);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

            // GroupBy keeps groups in the order their first row appears and keeps each group's
            // rows in their original order, which the fill loop and the group-row indices below
            // both rely on.
            var groups = rows.GroupBy(r => r.Level).ToList();
            var cols = Head.Length;
            // One title row, one header row, one row per group and one per check; for example, 3
            // groups with 10 checks give 15 rows.
            var total = 2 + groups.Count + rows.Count;

            var table = new Table();
            table.SetDatabaseDefaults(db);
            table.TableStyle = tableStyle;
            table.SetSize(total, cols);
            table.Position = insert;

            for (var c = 0; c < cols; c++)
                table.Columns[c].Width = ColW[c];

            for (var r = 0; r < total; r++)
            {
                // Row 0 (title) is 600 high, row 1 (header) 700, and every group and check row
                // 520.
                table.Rows[r].Height = r == 0 ? 600 : r == 1 ? 700 : 520;
                for (var c = 0; c < cols; c++)
                {
                    var cell = table.Cells[r, c];
                    cell.TextHeight = TextH;
                    cell.TextStyleId = style;
                    // From row 2 on, the object, check, value, requirement and norm columns are
                    // left-aligned, while the number and status stay centred.
                    var left = r >= 2 && ((c >= 1 && c <= 4) || c == 6);
                    cell.Alignment = left ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
                }
            }

            try
            {
                // If merging fails, the exception is ignored and the title still goes into cell
                // 0,0.
                table.MergeCells(CellRange.Create(table, 0, 0, 0, cols - 1));
            }
            catch
            {
            }
            table.Cells[0, 0].TextString = "Детальный протокол расчёта: " + project + " — " + Protocol.Summary(rows);
            for (var c = 0; c < cols; c++)
                table.Cells[1, c].TextString = Head[c];

            // at points to the next row to fill, starting just below the header.
            var at = 2;
            foreach (var group in groups)
            {
                try
                {
                    // Each group row is merged across all columns, and a failed merge is ignored
                    // just like the title's.
                    table.MergeCells(CellRange.Create(table, at, 0, at, cols - 1));
                }
                catch
                {
                }
                table.Cells[at, 0].TextString = group.Key;
                table.Cells[at, 0].Alignment = CellAlignment.MiddleLeft;
                table.Cells[at, 0].BackgroundColor = Color.FromRgb(225, 232, 244);
                at++;

                foreach (var check in group)
                {
                    string[] cells =
                    {
                        check.Order.ToString(), check.Object, check.Check, check.Value, check.Requirement,
                        CheckRow.StatusText(check.Status), check.Norm
                    };
                    for (var c = 0; c < cols; c++)
                        table.Cells[at, c].TextString = cells[c];

                    // Only the status column is colored; a status outside the four listed values
                    // gets white.
                    table.Cells[at, 5].BackgroundColor = check.Status switch
                    {
                        CheckStatus.Pass => Color.FromRgb(214, 240, 221),
                        CheckStatus.Fail => Color.FromRgb(246, 210, 210),
                        CheckStatus.NotApplicable => Color.FromRgb(228, 228, 228),
                        CheckStatus.Warning => Color.FromRgb(251, 233, 198),
                        _ => Color.FromRgb(255, 255, 255)
                    };
                    at++;
                }
            }

            ms.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);
            // The table geometry is rebuilt after the table is added to the database; the layer is
            // then set by reopening the object for write.
            table.RecomputeTableBlock(true);
            ((Entity)tr.GetObject(table.ObjectId, OpenMode.ForWrite)).Layer = Layer;

            // Group row indices are recomputed the same way the fill loop advanced: each group
            // takes one header row plus its checks, so groups of 4 and 3 start at rows 2 and 7.
            var groupRows = new List<int>();
            var next = 2;
            foreach (var group in groups)
            {
                groupRows.Add(next);
                next += 1 + group.Count();
            }
            // The group row indices and the "protocol" tag are stored with the table before the
            // transaction commits.
            TableSheetLayout.WriteLayoutXData(tr, db, table, 100, 1, 1, 0, groupRows, "protocol");
            tr.Commit();
        }
    }
}
