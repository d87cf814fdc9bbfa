/*
 * Provides AutoCAD diagnostic commands that inspect the active drawing and report through the
 * editor's command line. Most commands work on the model space of the active document and open
 * their own transaction for each pass. EL_QF_STATES and EL_PLAN_COPY_TEST also change the drawing:
 * they insert blocks, labels and receivers, and erase marks. MoveLine is shared by the two undo
 * probes, which differ only in the command flags they register with. The plan test also replaces
 * the static data sources on PanelRegistry, so later registry calls in the same session see its
 * fixed test panel and receivers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadPropertyBridge;
using App.Transactions;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elrotia.AcadPlugin
{
    public partial class DiagnosticsCommands
{
private static List<(long, string, Point3d?)> probeRecords;
private static int _p243Step;
private static long _p243Client;

[CommandMethod("EL_SECTION_CLAIM")]
public void SectionClaim()
{
    var doc   = Application.DocumentManager.MdiActiveDocument;
    // Only the first count is timed, and its duration is reported as the cost of the cold read.
    // The second, untimed call gives the count that is shown as the number of records.
    var sw     = System.Diagnostics.Stopwatch.StartNew();
    var cold  = BlockCounter.CountBlockReferences(doc.Database);
    sw.Stop();  var coldMs = sw.Elapsed.TotalMilliseconds;
    var warm  = BlockCounter.CountBlockReferences(doc.Database);
    doc.Editor.WriteMessage(
        $"porozliv: section:0 записей={warm}, сборка={cold}, чтение из файла~{coldMs:F0} мс\n");
}

[CommandMethod("EL_INFO")]
public void Info()
{
    var doc = Application.DocumentManager.MdiActiveDocument;
    var db  = doc.Database;
    var sb  = new StringBuilder();
    using (var tr = db.TransactionManager.StartTransaction())
    {
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        // Counts every object in model space, whatever its type, by walking the record's ids
        // without opening them.
        int n = 0; foreach (ObjectId id in ms) n++;
        sb.Append($"ModelSpace: {n} объектов\n");

        var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
        foreach (DBDictionaryEntry e in dict)
        {
            // Only groups whose dictionary key begins with "EL_" are reported, and the match is
            // case-sensitive.
            if (!e.Key.StartsWith("EL_", StringComparison.Ordinal)) continue;
            var ids = ((Group)tr.GetObject(e.Value, OpenMode.ForRead)).GetAllEntityIds();
            Extents3d? ext = null;
            foreach (ObjectId id in ids)
                try { var ge = ((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents;
                      if (ext == null) ext = ge; else { var acc = ext.Value; acc.AddExtents(ge); ext = acc; } }
                catch { }
            var bbox = ext == null ? "?" : $"({ext.Value.MinPoint.X:F0},{ext.Value.MinPoint.Y:F0})-({ext.Value.MaxPoint.X:F0},{ext.Value.MaxPoint.Y:F0})";
            sb.Append($"  ГРУППА {e.Key}: {ids.Length} объектов, bbox {bbox}\n");
        }
        foreach (ObjectId id in ms)
        {
            if (!(tr.GetObject(id, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Table t)) continue;
            var hits = new List<string>();
            // Collection stops at 12 formula cells per table, counted across rows in row-major
            // order. The inner loop checks the same cap, so it stops mid-row when the limit is
            // reached.
            for (int r = 0; r < t.Rows.Count && hits.Count < 12; r++)
                for (int c = 0; c < t.Columns.Count && hits.Count < 12; c++)
                {
                    // A cell counts as a formula cell if any of its contents has a formula. A cell
                    // whose contents cannot be read is skipped rather than aborting the whole
                    // table.
                    bool f = false; try { foreach (CellContent ct in t.Cells[r, c].Contents) f |= ct.HasFormula; } catch { continue; }
                    if (f) { string v; try { v = t.Cells[r, c].GetTextString(Autodesk.AutoCAD.DatabaseServices.FormatOption.FormatOptionNone); } catch { v = "?"; } hits.Add(v); }
                }
            sb.Append($"ТАБЛИЦА {t.Rows.Count} строк; поля: {string.Join(" | ", hits)}\n");
        }
        tr.Commit();
    }
    doc.Editor.WriteMessage(sb + "\n");
}

[CommandMethod("EL_QF_STATES")]
public void QfStates()
{
    var doc = Application.DocumentManager.MdiActiveDocument;
    var db  = doc.Database;
    var args = Environment.GetEnvironmentVariable("W_PLAN_ARGS") ?? "";
    // Each entry has the form "Visibility@Name=value,Name=value", and the part after '@' is
    // optional. Each property must be Name=number in invariant-culture format, or parsing throws.
    var sets = args.Length > 0
        ? args.Split('|')
        : new[] { "Normal","Frame_63","Frame_100","Frame_225","Frame_400","Frame_63@Frame=0,Poles=3","Frame_100@Poles=3" };
    // The QF block definition must exist in the drawing before Insert is called inside the
    // transaction.
    new BlockLibrary(SchemeCommands.LibraryPath).EnsureImported(db, new[] { BlockLibrary.QfBlock });
    using (var tr = db.TransactionManager.StartTransaction())
    {
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var sb = new StringBuilder();
        for (int i = 0; i < sets.Length; i++)
        {
            // Insertions are spaced 3500 units apart along X, starting at 100000. For example, the
            // third entry (i = 2) lands at x = 107000.
            double x = 100000 + i * 3500;
            var id = BlockLibrary.Insert(tr, db, ms, BlockLibrary.QfBlock, new Point3d(x, 0, 0));
            var kv = sets[i].Split('@');
            // The entry is cut down to its visibility name, and set properties are appended back
            // below. The same string then serves as both the on-drawing label and the report line.
            sets[i] = kv[0];
            bool vis = BlockLibrary.SetVisibility(tr, id, sets[i]);
            if (kv.Length > 1)
                foreach (var prop in kv[1].Split(','))
                {
                    var p = prop.Split('=');
                    bool set = BlockLibrary.SetDynamicProp(tr, id, p[0], double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture));
                    // A property that SetDynamicProp rejects is flagged with "(!)" after its
                    // requested value.
                    sets[i] += $" {p[0]}={p[1]}{(set ? "" : "(!)")}";
                }
            var label = new DBText { Position = new Point3d(x - 400, 700, 0), Height = 200, TextString = sets[i] + (vis ? "" : " [ВИД FALSE]") };
            ms.AppendEntity(label); tr.AddNewlyCreatedDBObject(label, true);
            var br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
            sb.Append($"\nзадано «{sets[i]}», видимость={vis}");
            foreach (DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection)
                if (p.PropertyName != "Origin" && !p.PropertyName.StartsWith("Orientation", StringComparison.Ordinal))
                    sb.Append($"\n  {p.PropertyName} = {p.Value}{(p.ReadOnly ? " [ro]":"")}{(p.Show ? "" : " (скрыто)")}");
            foreach (ObjectId aid in br.AttributeCollection)
                if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference a && a.Visible && !a.Invisible)
                    sb.Append($"\n  ATT {a.Tag} dx={ (a.Position.X-x):F0} y={a.Position.Y:F0}");
        }
        tr.Commit();
        doc.Editor.WriteMessage(sb + "\n");
    }
}

[CommandMethod("EL_PLANCOPY_TEST")]
public void PlanCopyTest()
{
    var doc = Application.DocumentManager.MdiActiveDocument;
    var db = doc.Database; var ed = doc.Editor;
    var panel = new Panel { Id = 7, Name = "Автомат освещения" };
    // Every panel lookup resolves to this one panel with Id 7, whatever id is asked for.
    PanelRegistry.PanelSource = id => panel;
    var res = ed.GetString("\nПроверка ");
    // A cancelled or empty prompt falls back to the "T1" scenario.
    var mode = res.Status == PromptStatus.OK && res.StringResult.Length > 0 ? res.StringResult : "T1";
    var inv = System.Globalization.CultureInfo.InvariantCulture;
    // "reset" and "T1" both return early. The floor, tag and layer dump at the end therefore runs
    // only for "lost" and any unrecognised mode.
    if (mode == "reset")
    {
        DrawingScale.EnsureToolingLayers(db);
        DrawingScale.InsertPanel(db, panel, new Point3d(5000, 5000, 0), DrawingScale.PaperScale(db), 0);
        ed.WriteMessage("сброс\n");
        return;
    }
    else if (mode == "T1")
    {
        var g1 = new PanelGroup { Id = 701, GroupNumber = 1, Panel = panel, PanelId = 7 };
        var g2 = new PanelGroup { Id = 702, GroupNumber = 2, Panel = panel, PanelId = 7 };
        panel.Groups.Add(g1); panel.Groups.Add(g2);
        var e5 = new ElectricalReceiver { Id = 5, Name = "Светильник EFG", Position = "EFG", Quantity = 1, PowerKw = 1, PhaseCount = 1, PanelGroupId = 701, PanelGroup = g1, Connection = PlanConnection.Single };
        var e6 = new ElectricalReceiver { Id = 6, Name = "DFG", Position = "DFG", Quantity = 1, PowerKw = 0.04, PhaseCount = 1, PanelGroupId = 702, PanelGroup = g2 };
        g1.Receivers.Add(e5); g2.Receivers.Add(e6);
        // Receiver lookups return e5 for id 5, e6 for id 6 and null for any other id, matching the
        // two receivers inserted below.
        PanelRegistry.EpSource = id => (ElectricalReceiver?)(id == 5 ? e5 : id == 6 ? e6 : null);
        double sc = DrawingScale.PaperScale(db);
        DrawingScale.EnsureToolingLayers(db);
        DrawingScale.InsertReceiver(db, e5, 1, new Point3d(12000, 5000, 0), sc, 0);
        DrawingScale.InsertReceiver(db, e6, 1, new Point3d(60000, 8000, 0), sc, 0);
        var floors = FloorStore.LoadFloors(db);
        // The drawing must already contain a floor with Id 5, or First throws.
        FloorLinks.ShowEp(floors.First(f => f.Id == 5), 5, 1);
        FloorStore.SaveFloors(db, floors);
        var s1 = PanelRegistry.Update(doc, Array.Empty<ObjectId>());
        doc.Editor.WriteMessage("план-заметка: " + s1.Text + "\n");
        foreach (var t in PanelRegistry.ReceiverTags(db))
            ed.WriteMessage(string.Format(inv, "  тег {0}#{1} @({2},{3})\n", t.Rid, t.Inst, t.At.X, t.At.Y));
        var arcs     = PlanReader.Read(db).Marks;
        var checkRes = PlanLinker.Check(new[] { e5, e6 }, arcs);
        ed.WriteMessage($"метки {arcs.Count}, " +
                        $"проверка замечаний {checkRes.Issues.Count}, размещено приёмников {(checkRes.Placed.TryGetValue(5,out var pc)?pc:0)}\n");
        // The steps below run in sequence on the same drawing. The first line's id is kept so that
        // it can be erased as the last step.
        var gL = DrawGroupLine(701, 5000, 5000, 12000, 5000);
        Expect("- покинул панель");
        DrawGroupLine(701, 45000, 5000, 52000, 5000); Expect("+ вернулся на панель");
        DrawGroupLine(702, 45000, 5000, 60000, 5000, 60000, 8000); Expect("+ перешёл в группу 702");
        using (var tr = db.TransactionManager.StartTransaction()) { tr.GetObject(gL, OpenMode.ForWrite).Erase(); tr.Commit(); }
        Expect("- линия удалена");
        ed.WriteMessage("ПРОВЕРКИ ПРОЙДЕНЫ\n");
        return;
    }
    else if (mode == "lost")
    {
        var floors0 = FloorStore.LoadFloors(db);
        // The first panel tag is erased, and the update is then given its id as the changed
        // object. Any lines it returns are reported as lost marks before the result is written
        // back.
        var markPl = PanelRegistry.Tags(db).First();
        using (var tr = db.TransactionManager.StartTransaction())
        { tr.GetObject(markPl.Id, OpenMode.ForWrite).Erase(); tr.Commit(); }
        var st = PanelRegistry.Update(db, new[] { markPl.Id }, id => id.ToString(), (id, g) => $"{id}.{g}");
        foreach (var l in st.Lines) ed.WriteMessage("метка потеряна: " + l + "\n");
        PanelRegistry.Write(doc, st);
    }

    foreach (var f in FloorStore.LoadFloors(db))
        ed.WriteMessage(string.Format(inv, "этаж {0}: «{1}» слой «{2}» x {3}..{4} y {5}..{6} master {7} +({8};{9}) все {10} панели [{11}]\n",
            f.Id, f.Name, f.LayerName, f.MinX, f.MaxX, f.MinY, f.MaxY, f.MasterId, f.OffsetX, f.OffsetY,
            f.AllPanels, string.Join(",", f.PanelIds)));
    foreach (var t in PanelRegistry.Tags(db))
        ed.WriteMessage(string.Format(inv, "метка панели {0} @({1:0.#};{2:0.#}) поворот {3:0.##}\n",
            t.PanelId, t.At.X, t.At.Y, t.Rot));
    // A read-only pass counts entities per layer. It also reports each polyline on the room layer
    // that ReadRoom can parse; polylines it cannot parse return null and are skipped.
    using (var tr = db.TransactionManager.StartOpenCloseTransaction())
    using (TransactionScopes.CreateCommitScope(tr))
    {
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var layers = new Dictionary<string, int>();
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Autodesk.AutoCAD.DatabaseServices.Entity ent) continue;
            layers[ent.Layer] = (layers.TryGetValue(ent.Layer, out var c) ? c : 0) + 1;
            if (ent is Polyline pl && pl.Layer == RoomCommands.Layer)
            {
                var r = RoomCommands.ReadRoom(pl, db);
                if (r is not null) doc.Editor.WriteMessage(string.Format(inv, "помещение {0} «{1}» @({2:0.#};{3:0.#}) {4} вершин {5} {6} групп {7}\n",
                    r.Number, r.Name, pl.GetPoint2dAt(0).X, pl.GetPoint2dAt(0).Y, pl.NumberOfVertices,
                    r.MasterHandle is null ? "мастер" : "копия",
                    RoomCommands.FindTagsByHandle(tr, db, pl.Handle.ToString()).Count, r.FloorName));
            }
        }
        ed.WriteMessage($"помещений {RoomCommands.GetAllRooms(db).Count}\n");
        // The per-layer entity counts are printed sorted by layer name.
        foreach (var kvp in layers.OrderBy(kvp => kvp.Key)) ed.WriteMessage($"  {kvp.Key} — {kvp.Value}\n");
    }
    ed.WriteMessage("ПРОВЕРКИ ПРОЙДЕНЫ\n");
}


/// <summary>
/// Moves the m-th Line in model space by n units along X. The index is zero-based and counts only
/// Line entities in model space iteration order. If fewer than m + 1 lines exist, nothing moves,
/// but the transaction still commits.
/// </summary>
private static void MoveLine(int m, double n)
{
    var db = Application.DocumentManager.MdiActiveDocument.Database;
    using var tr = db.TransactionManager.StartTransaction();
    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
    int i = 0;
    foreach (ObjectId id in ms)
    {
        if (tr.GetObject(id, OpenMode.ForRead) is not Line ln) continue;
        // The counter advances only for Line entities, because other entity types are skipped
        // before it.
        if (i++ != m) continue;
        // The entity is opened for read and raised to write only once it has been chosen, so the
        // other lines stay read-only.
        ln.UpgradeOpen();
        ln.TransformBy(Matrix3d.Displacement(new Vector3d(n, 0, 0)));
        break;
    }
    tr.Commit();
}

/// <summary>
/// Moves the first line by 100 units under default command flags.
/// </summary>
[CommandMethod("EL_UNDO_A")]
public void UndoProbeA() => MoveLine(0, 100);

/// <summary>
/// Makes the same move on the second line, but the command is registered with NoHistory and
/// NoUndoMarker, so the two probes differ only in those flags.
/// </summary>
[CommandMethod("EL_UNDO_B", CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
public void UndoProbeB() => MoveLine(1, 100);
}
}
