using System.Collections.Generic;
using System.Linq;
using AcadPropertyBridge;
using Autodesk.AutoCAD.DatabaseServices;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.Domain.Trays;

namespace Elrotia.AcadPlugin;

/// <summary>Cable laying read from the plan: the routed runs of every group by laying method.</summary>
public class LayingCommands
{
    /// <summary>
    /// Conduit runs (pipes, ducts and other enclosed methods, sized for the group's cable), the
    /// fittings they need, and the cables laid open (for clips), from the group routes on the plan.
    /// </summary>
    public static (List<ConduitRun> Conduits, List<ConduitFitting> Fittings, List<OpenCable> Cables) ReadTraces(
        Database db, IEnumerable<Panel> panels, IEnumerable<ElectricalReceiver> receivers, RouteSettings routes)
    {
        var conduits = new List<ConduitRun>();
        var open = new List<OpenCable>();
        var all = receivers.ToList();
        foreach (var panel in panels)
            foreach (var (group, result) in PlanRouteBuilder.BuildPanelRoutes(db, panel, routes, all))
            {
                if (!result.HasLength) continue;
                var cable = TrayPlanner.CreateTrayCable(panel, group).Cable;
                foreach (var run in result.Laying.Where(r => r.LengthM > 0))
                {
                    if (run.Method is LayingMethods.Open or LayingMethods.Wire or LayingMethods.Tray)
                    {
                        if (run.Method != LayingMethods.Tray) open.Add(new OpenCable(cable.Label, cable.Diameter, 1, run.LengthM, 0));
                    }
                    else conduits.Add(Conduits.Fit(run.Method, run.LengthM, new[] { cable }, false));
                }
            }
        return (conduits, new List<ConduitFitting>(), open);
    }

    /// <summary>
    /// Draws the laying tables of line <paramref name="ln"/> (cables by laying method with the group totals,
    /// all groups, conduits), marks them for the sheet layout as <paramref name="kind"/> and lays them out
    /// on framed sheets from sheet column <paramref name="column"/>.
    /// </summary>
    internal static TableSheetLayout.TableSheets Run(Autodesk.AutoCAD.ApplicationServices.Document doc, int column, string ln, string kind,
        IReadOnlyList<Row> groups, IReadOnlyList<GroupRow> allGroups, IReadOnlyList<ConduitRow> conduits, string title)
    {
        var db = doc.Database;
        double k = DrawingScale.ModelUnitsPerPaperMm(db);
        var ids = new List<ObjectId>
        {
            DrawTable(db, k, kind, $"{title} {ln}", new[] { 40.0, 25, 40, 25, 20 }, groups.Select(r => (r.Total, new[] { r.Method, r.Key, r.Cable, r.Length, r.Share }))),
            DrawTable(db, k, kind, title, new[] { 15.0, 60, 25 }, allGroups.Select(g => (false, new[] { g.Number.ToString(), g.CableMark, g.Length }))),
            DrawTable(db, k, kind, title, new[] { 30.0, 20, 20, 30, 20, 60 }, conduits.Select(r => (r.Total, new[] { r.Size, r.Method, r.Length, r.Cables, r.Fill, r.Note }))),
        };
        var sheets = TableSheetLayout.LayoutTables(db, ids, (i, kk) => TableSheetLayout.ColumnOrigin(Autodesk.AutoCAD.Geometry.Point3d.Origin, column + i, kk), title);
        TableSheetLayout.EnsureSheetFrames(db, sheets.Sheets, new List<ObjectId>(), sheets.K, title);
        foreach (var w in sheets.Warnings) doc.Editor.WriteMessage("\n" + w);
        return sheets;
    }

    /// <summary>A table with a title row and the given rows; the total rows start the groups a sheet split keeps together.</summary>
    private static ObjectId DrawTable(Database db, double k, string kind, string title, double[] widthsMm, IEnumerable<(bool Total, string[] Cells)> rows)
    {
        var list = rows.ToList();
        using var tr = db.TransactionManager.StartTransaction();
        var table = new Table();
        table.SetDatabaseDefaults(db);
        table.SetSize(list.Count + 1, widthsMm.Length);
        for (int c = 0; c < widthsMm.Length; c++) table.Columns[c].Width = widthsMm[c] * k;
        for (int r = 0; r <= list.Count; r++)
        {
            table.Rows[r].Height = 8 * k;
            for (int c = 0; c < widthsMm.Length; c++)
            {
                table.Cells[r, c].TextHeight = 2.5 * k;
                table.Cells[r, c].TextString = r == 0 ? (c == 0 ? title : "") : list[r - 1].Cells[c];
            }
        }
        try { table.MergeCells(CellRange.Create(table, 0, 0, 0, widthsMm.Length - 1)); } catch { }
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var id = ms.AppendEntity(table);
        tr.AddNewlyCreatedDBObject(table, true);
        TableSheetLayout.WriteLayoutXData(tr, db, table, k, 1, 1, 0, list.Select((x, i) => x.Total ? i + 1 : -1).Where(i => i > 0), kind);
        tr.Commit();
        return id;
    }
}
