/*
 * Scans model space once and sorts entities by their XData: multileaders and linked blocks become
 * labels keyed by the entity they point to, blocks with a floor/number pair become receiver marks,
 * and blocks with a single integer become panels. After the transaction is committed, the
 * collected maps are combined: repeats come from the stored floors, cover leaders gather the
 * floors they serve, and each mark takes its label, height and mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Transactions;
using Autodesk.AutoCAD.DatabaseServices;
using Elrotia.Domain.Plan;

namespace AcadPropertyBridge;

/// <summary>
/// Распознавание ЭП по размеченной подоснове, без привязки к конкретному листу.
/// </summary>
internal static class PlanReader
{
    /// <summary>
    /// Читает отметки ЭП, подписи выносок и щиты из пространства модели.
    /// </summary>
    public static PlanContents Read(Database db)
    {
        // These collections are filled during the scan and read only after it, so the later steps
        // never open the drawing again.
        var eps = new List<(long Handle, int Floor, int ElPnum)>();
        var marks = new List<EpMark>();
        var heights = new Dictionary<long, double>();
        var lamps = new HashSet<long>();
        var panels = new List<(long Handle, int Floor, string Text)>();
        var labels = new Dictionary<long, string>();
        var modes = new Dictionary<long, int>();
        var leaders = new Dictionary<long, long>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        using var scope = TransactionScopes.CreateCommitScope(tr);
        var ms = (BlockTableRecord)tr.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId oid in ms)
        {
            // The class comes from the id, so only MLEADER and INSERT entities are opened; an id
            // without a class gives an empty name and is skipped.
            var cls = oid.ObjectClass?.DxfName ?? "";
            if (cls == "MLEADER")
            {
                if (tr.GetObject(oid, OpenMode.ForRead) is not MLeader ml) continue;
                var link = LeaderLayout.ReadXDataLink(ml);
                if (!link.HasValue) continue;
                // The first item of the link is the key later matched against receiver and panel
                // handles; a later label for the same target overwrites an earlier one.
                var target = link.GetValueOrDefault();
                labels[target.Item1] = LeaderLayout.ReadLabelText(ml);
                modes[target.Item1] = LeaderLayout.ReadXDataInt(ml);
                continue;
            }
            // A block is tested in a fixed order: a link makes it a label, otherwise a
            // floor/number pair makes it a receiver, otherwise an integer makes it a panel. The
            // continue statements keep a block out of a second list.
            if (cls != "INSERT") continue;
            if (tr.GetObject(oid, OpenMode.ForRead) is not BlockReference br) continue;
            {
                var extra = LeaderLayout.ReadXDataLink(br);
                if (extra.HasValue)
                {
                    var target = extra.GetValueOrDefault();
                    labels[target.Item1] = LeaderLayout.ReadLabelText(br);
                    modes[target.Item1] = LeaderLayout.ReadXDataInt(br);
                    continue;
                }
            }
            {
                var pair = ReadPairXData(br);
                if (pair.HasValue)
                {
                    var (floor, number) = pair.GetValueOrDefault();
                    eps.Add((br.Handle.Value, floor, number));
                    marks.Add(new EpMark(
                        br.Handle.Value, floor, number, br.Position.X, br.Position.Y, br.Rotation));
                    if (LeaderLayout.HasOtherXDataMarker(br)) lamps.Add(br.Handle.Value);
                    var height = Elrotia.AcadPlugin.SymbolHeight.Read(br);
                    if (height.HasValue)
                        heights[br.Handle.Value] = height.GetValueOrDefault();
                    var lead = LeaderLayout.ReadXDataHandle(br);
                    if (lead.HasValue)
                        leaders[br.Handle.Value] = lead.GetValueOrDefault();
                    continue;
                }
            }
            {
                var panelFloor = ReadIntXData(br);
                if (!panelFloor.HasValue) continue;
                // The label read here may be null; such panels are filled from a leader label
                // after the scan.
                panels.Add((br.Handle.Value, panelFloor.GetValueOrDefault(), DrawingScale.ReadLabel(tr, br)));
            }
        }
        tr.Commit();
        // Repeat flags need the full list of marks, so they are computed only after the scan.
        var repeats = FloorLinks.EpRepeats(FloorStore.LoadFloors(db), marks);
        var epHandles = new HashSet<long>(eps.Select(e => e.Handle));
        var covers = new Dictionary<long, List<int>>();
        // Example: receivers 10 and 11 on floor 1 both point to receiver 20, which has a mode 2
        // label, so covers[20] becomes [1]. A third receiver on floor 4 would make it [1, 4].
        foreach (var ep in eps)
        {
            if (!IsCoverLeader(ep.Handle)) continue;
            if (!covers.TryGetValue(leaders[ep.Handle], out var floors))
                covers[leaders[ep.Handle]] = floors = new List<int>();
            if (!floors.Contains(ep.Floor)) floors.Add(ep.Floor);
        }
        var planMarks = eps.Select(BuildMark).ToList();
        for (int i = 0; i < panels.Count; i++)
            if (panels[i].Text is null && labels.TryGetValue(panels[i].Handle, out var label))
                panels[i] = (panels[i].Handle, panels[i].Floor, label);
        return new PlanContents(planMarks, panels);

        // A cover leader points to a different receiver that has its own label in mode 2; a self
        // reference or a panel target does not count.
        bool IsCoverLeader(long handle) => leaders.TryGetValue(handle, out var target) && target != handle
            && epHandles.Contains(target) && labels.ContainsKey(target)
            && modes.GetValueOrDefault(target) == 2;

        PlanMark BuildMark((long Handle, int Floor, int ElPnum) ep)
        {
            // Lamps and cover leaders get the string-table text, and other receivers get their
            // leader label or null. LabelMode defaults to 0, and Covers stays null when nothing
            // points here.
            string? own = lamps.Contains(ep.Handle) || IsCoverLeader(ep.Handle) ? global::Resources.StringTable.aSz()
                : labels.TryGetValue(ep.Handle, out var t) ? t : null;
            return new PlanMark(ep.Handle, ep.Floor, ep.ElPnum, own, heights.TryGetValue(ep.Handle, out var h) ? h : null)
            {
                Repeat = repeats.Contains(ep.Handle),
                LabelMode = modes.GetValueOrDefault(ep.Handle),
                Covers = covers.TryGetValue(ep.Handle, out var floors) ? floors : null,
            };
        }
    }

    /// <summary>Пара <c>ep_floor</c> и <c>ep_num</c> любого питающего блока.</summary>
    public static (int Floor, int ElPnum)? ReadPairXData(DBObject o)
    {
        using var xdata = o.GetXDataForApplication(global::Resources.StringTable.nu());
        if (xdata is null) return null;
        // The 1071 values are taken in order: the first two are floor and number, and any extras
        // are ignored. Fewer than two means the block is not a receiver.
        var values = xdata.AsArray().Where(p => p.TypeCode == 1071).Select(p => Convert.ToInt32(p.Value)).ToList();
        return values.Count < 2 ? default((int, int)?) : (values[0], values[1]);
    }

    /// <summary>Первое целое значение (код 1071) из XData щита.</summary>
    public static int? ReadIntXData(DBObject obj)
    {
        // Only the first 1071 entry counts; no XData for this application, or no such entry, means
        // the block is not a panel.
        using var xdata = obj.GetXDataForApplication(global::Resources.StringTable.StringAt93());
        if (xdata is null) return null;
        foreach (var e in xdata.AsArray())
            if (e.TypeCode == 1071) return Convert.ToInt32(e.Value);
        return null;
    }
}
