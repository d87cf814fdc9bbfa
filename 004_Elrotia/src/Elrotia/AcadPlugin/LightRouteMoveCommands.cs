/*
 * Moves the trunk of one lamp control line inside its room frame by dragging the cursor, with a
 * live preview of the rerouted diagram. Move finds the line from the pick set or an entity prompt
 * by reading the polyline's extended data (record key, lamp group, colour). It then resolves the
 * room frame from the key as a handle and checks that the line's current start plus the other
 * lines' stored pins yield a route. The line's existing entities are hidden while LightRouteJig
 * redraws the candidate chain for every cursor sample. On acceptance RouteLightChains applies the
 * new pin; otherwise the hidden entities are shown again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcadPropertyBridge;
using App.Transactions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Lighting;
using Elrotia.WPF;
using Resources;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Elrotia.AcadPlugin;

/// <summary>EL_LIGHT_ROUTE_MOVE: drag the trunk of one control line across its room; the preview
/// reroutes the diagram with the other lines' stored pins. Pick a line on a saved control diagram,
/// or select one first.</summary>
public class LightRouteMoveCommands {
    /// <summary>
    /// Caption of every message box this command shows.
    /// </summary>
    private const string Title = "Передвинуть линию";

    [CommandMethod("EL_LIGHT_ROUTE_MOVE", CommandFlags.UsePickSet | CommandFlags.Redraw)]
    public void Move()
    {
        UnitAgreement.CheckActiveDocument();
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        // Stops when ElrotiaPlugin.CoreConsole is set, before any selection is read or prompt
        // shown.
        if (ElrotiaPlugin.CoreConsole) return;

        (string Key, int Group, short Ci)? sel = null;
        PromptSelectionResult pickSet = ed.SelectImplied();
        ObjectId[] implied = pickSet.Status == PromptStatus.OK
            ? pickSet.Value.GetObjectIds()
            : [];
        // The first pick-set object carrying line data wins; the rest are ignored.
        foreach (ObjectId id in implied) {
            sel = PickAt(db, id);
            if (sel != null) break;
        }
        // The pick set is cleared whether or not one of its objects matched.
        ed.SetImpliedSelection([]);

        if (sel == null) {
            // With AllowNone, pressing Enter gives a non-OK status and the command ends quietly.
            PromptEntityOptions peo = new(StringTable.PickLampLinePrompt()) { AllowNone = true };
            peo.SetRejectMessage(StringTable.PickLampLineReject());
            // The true flag admits only the exact Polyline class, not derived ones.
            peo.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult per;
            using (PaletteCommands.SuppressPalettes()) per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;
            sel = PickAt(db, per.ObjectId);
            if (sel == null) {
                Elrotia.WPF.Views.Ask.Choice(Title, StringTable.LineNotRouted(), StringTable.Ok());
                return;
            }
        }
        (string key, int group, short ci) = sel.Value;
        ObjectId tid;
        LightingCommands.LightFixture? cls;
        // The key is read as a hexadecimal handle, e.g. "1A3" gives 419; a missing or erased
        // object, or one without a light frame, ends with a message.
        if (!(db.TryGetObjectId(new Handle(Convert.ToInt64(key, 16)), out tid) && !tid.IsErased)
            || (cls = LightingCommands.FindLightFrame(db, tid)) == null) {
            Elrotia.WPF.Views.Ask.Choice(Title, StringTable.LineFrameMissing(), StringTable.Ok());
            return;
        }

        // Plan coordinates are multiplied by this scale to reach room space and divided by it to
        // return, as the jig's ToRoom and ToPlan calls show.
        double mpu = PlanRouteBuilder.GetDrawingUnitScale(db);
        var routed = LightControlCommands.ReadFixtures(db, tid, cls.Frame);
        var lamps = LightControlCommands.ReadSwitches(db, key);
        (Dictionary<int, (double, double)> starts, double clear) = LightControlCommands.ComputeStartPoints(db, cls.Frame, routed, lamps, mpu);
        // The group has no start point when the line is absent from the saved diagram.
        if (routed.Count == 0 || !starts.TryGetValue(group, out var cur)) {
            Elrotia.WPF.Views.Ask.Choice(Title, cls.Title + StringTable.NotInDiagramPrefix() + ControlGroups.Roman(group)
                                         + StringTable.NotInDiagramSuffix(), StringTable.Ok());
            return;
        }
        var lums = routed.Select(b => (b.X, b.Y, b.Group)).ToList();
        // The line's current start together with the stored pins must yield a route before dragging.
        Dictionary<int, (double X, double Y)> placed = new() { [group] = cur };
        Dictionary<int, (bool AlongX, double Coord)> kept = LightControlCommands.CollectRoomPins(db, key, cls.Frame, mpu);
        double trunkOffset = LightControlCommands.ScaledWallOffset(db, mpu);
        LightRouting.Chain? fit = LightRouting.Chains(lums, placed, true, cls.Frame.Outline, clear, kept, trunkOffset).FirstOrDefault();
        // This pattern catches both a null chain and a chain without a trunk direction.
        if (fit?.TrunkAlongX is not bool trunkAlongX) {
            Elrotia.WPF.Views.Ask.Choice(Title, cls.Title + StringTable.PinNoFit(), StringTable.Ok());
            return;
        }

        // The snapshot holds only ids whose visibility this call changed, so the restore touches
        // nothing else.
        List<ObjectId>? snapshot = SetLampRouteVisible(db, key, group, null, false);
        // Stays false on cancel, exception or failed routing, so finally shows the hidden line
        // again.
        bool done = false;
        try {
            using LightRouteJig jig = new(cls.Frame, mpu, lums, placed, clear, kept,
                group, trunkAlongX, ci, DrawingScale.ModelUnitsPerPaperMm(db) * 0.9,
                routed.Select(b => (b.X, b.Y)).Append(cur).ToList(), trunkOffset);
            PromptResult pr;
            using (PaletteCommands.SuppressPalettes()) pr = ed.Drag(jig);
            // A return here still runs finally, restoring the hidden entities.
            if (pr.Status != PromptStatus.OK || jig.Coord is not double coord) return;
            // Only this group's new pin is passed; the trunk direction stays as found before
            // dragging.
            using (LeaderLayout.BeginApplying()) done = LightControlCommands.RouteLightChains(doc, tid, new Dictionary<int, (bool, double)> { [group] = (trunkAlongX, coord) }, true);
        } catch (System.Exception ex) {
            // Errors are logged, not rethrown.
            Dbg.Error(StringTable.MoveError(), ex);
        } finally {
            if (!done) SetLampRouteVisible(db, key, group, snapshot, true);
        }
    }

    /// <summary>Sets the visibility of the moved line's routed entities in model space (found by
    /// their record key and lamp group, or the ids given) and returns the ids whose visibility
    /// actually changed.</summary>
    private static List<ObjectId> SetLampRouteVisible(Database db, string key, int group, List<ObjectId>? ids, bool visible)
    {
        List<ObjectId> changed = new();
        try {
            using var scope = LeaderLayout.BeginApplying();
            using var tr = db.TransactionManager.StartTransaction();
            // Without ids, model space is scanned for entities of two DXF types whose data holds
            // this key at index 1 and this group as a short at index 2.
            if (ids == null) {
                ids = new();
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)) {
                    string type = id.ObjectClass.DxfName;
                    if (type != StringTable.GetString1042() && type != StringTable.CachedString592()) continue;
                    using var buf = tr.GetObject(id, OpenMode.ForRead).GetXDataForApplication(StringTable.GetString837());
                    var t = buf?.AsArray();
                    if (t == null || t.Length <= 2 || t[1].Value as string != key) continue;
                    if (t[2].Value is short g && g == group) ids.Add(id);
                }
            }
            // Erased ids are skipped, and only entities whose visibility differs are changed and
            // recorded.
            foreach (ObjectId id in ids)
                if (!id.IsErased) {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                    if (e.Visible != visible) {
                        e.Visible = visible;
                        changed.Add(id);
                    }
                }
            // Queues a graphics flush so the visibility change shows at once.
            tr.TransactionManager.QueueForGraphicsFlush();
            tr.Commit();
        } catch (System.Exception ex) { Dbg.Error(StringTable.VisibilityError(), ex); }
        return changed;
    }

    /// <summary>The control line a polyline belongs to (its record key, lamp group and colour), or
    /// null when it carries none.</summary>
    private static (string Key, int Group, short Ci)? PickAt(Database db, ObjectId id)
    {
        // An open-close transaction with a commit scope, used only to read the polyline.
        using var t = db.TransactionManager.StartOpenCloseTransaction();
        using var _ = TransactionScopes.CreateCommitScope(t);
        if (t.GetObject(id, OpenMode.ForRead) is not Polyline pl) return null;
        using var buf = pl.GetXDataForApplication(StringTable.GetString837());
        TypedValue[]? data = buf?.AsArray();
        // At least three values are required: a string key at index 1 and a short group at index
        // 2.
        if (data == null || data.Length <= 2 || data[1].Value is not string key || data[2].Value is not short g)
            return null;
        // The entity colour index is kept so the preview draws in the line's colour.
        return (key, g, (short)pl.ColorIndex);
    }

    /// <summary>
    /// Drag jig: each sample turns the cursor into a clamped trunk coordinate, stores it as this
    /// group's pin and rebuilds the preview polylines and junction boxes that WorldDraw paints.
    /// </summary>
    private sealed class LightRouteJig : DrawJig, IDisposable
    {
        private readonly RoomFrame _frame;
        private readonly double _mpu;
        /// <summary>
        /// _boxHalf is half the junction box side in drawing units.
        /// </summary>
        private readonly double _clear, _boxHalf, _trunkOffset;
        private readonly List<(double X, double Y, int Group)> _lums;
        private readonly Dictionary<int, (double X, double Y)> _start;
        private readonly Dictionary<int, (bool AlongX, double Coord)> _pins;
        private readonly List<(double X, double Y)> _lamps;
        private readonly int _group;
        private readonly bool _alongX;
        private readonly short _color;
        /// <summary>
        /// Last accepted coordinate in room space; null until the first valid sample.
        /// </summary>
        public double? Coord { get; private set; }
        private readonly List<Entity> _preview = new();

        public LightRouteJig(RoomFrame frm, double mpu, List<(double X, double Y, int Group)> lums,
                      Dictionary<int, (double X, double Y)> start, double clear,
                      Dictionary<int, (bool AlongX, double Coord)> pins,
                      int group, bool alongX, short color, double boxHalf,
                      List<(double X, double Y)> lamps, double trunkOffset)
        {
            _trunkOffset = trunkOffset;
            _frame = frm; _mpu = mpu; _lums = lums; _start = start; _clear = clear;
            _group = group; _alongX = alongX; _color = color; _boxHalf = boxHalf;
            _lamps = lamps;
            // Copied so pin edits during dragging leave the caller's dictionary unchanged.
            _pins = new(pins);
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions jo = new(StringTable.PinRunPrompt())
            {
                UserInputControls = UserInputControls.NoZeroResponseAccepted | UserInputControls.NoNegativeResponseAccepted
                                  | UserInputControls.Accept3dCoordinates
            };
            PromptPointResult r = prompts.AcquirePoint(jo);
            if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // Drawing units are multiplied by _mpu to get room coordinates.
            var (rx, ry) = _frame.ToRoom(r.Value.X * _mpu, r.Value.Y * _mpu);
            double length = _alongX ? _frame.B : _frame.A;
            // An X trunk is positioned by the room Y over length B, otherwise by X over A, kept
            // 0.05 inside each end; with B = 4, ry = 4.2 gives 3.95 and ry = -1 gives 0.05.
            double coord = Math.Max(0.05, Math.Min(length - 0.05, _alongX ? ry : rx));
            // Moves under 0.0001 skip rerouting and redrawing.
            if (Coord is double prev && Math.Abs(prev - coord) < 0.0001) return SamplerStatus.NoChange;
            Coord = coord;
            Refresh(coord);
            return SamplerStatus.OK;
        }

        private void Refresh(double coord)
        {
            // Disposes the previous preview entities before building new ones.
            Wipe();
            _pins[_group] = (_alongX, coord);
            LightRouting.Chain? chain = LightRouting.Chains(_lums, _start, true, _frame.Outline, _clear, _pins, _trunkOffset).FirstOrDefault();
            // With no fitting chain the preview stays empty for this sample.
            if (chain == null) return;
            foreach (var line in chain.Lines) {
                Polyline pl = new();
                for (int i = 0; i < line.Count; i++)
                    pl.AddVertexAt(i, ToPlan(line[i].Item1, line[i].Item2), 0, 0, 0);
                pl.ColorIndex = _color;
                _preview.Add(pl);
            }
            // Each branch node gets a closed square of side 2 × _boxHalf centred on it.
            foreach (var (bx, by) in LightRouting.BranchNodes([chain], _lamps)) {
                Point2d c = ToPlan(bx, by);
                Polyline box = new();
                box.AddVertexAt(0, new(c.X - _boxHalf, c.Y - _boxHalf), 0, 0, 0);
                box.AddVertexAt(1, new(c.X + _boxHalf, c.Y - _boxHalf), 0, 0, 0);
                box.AddVertexAt(2, new(c.X + _boxHalf, c.Y + _boxHalf), 0, 0, 0);
                box.AddVertexAt(3, new(c.X - _boxHalf, c.Y + _boxHalf), 0, 0, 0);
                box.Closed = true;
                box.ColorIndex = _color;
                _preview.Add(box);
            }
        }
        /// <summary>
        /// Divides by _mpu, reversing the scaling in Sampler.
        /// </summary>
        private Point2d ToPlan(double rx, double ry) { var (x, y) = _frame.ToPlan(rx, ry); return new(x / _mpu, y / _mpu); }

        protected override bool WorldDraw(WorldDraw draw)
        { foreach (Entity e in _preview) draw.Geometry.Draw(e); return true; }
        private void Wipe() { foreach (Entity e in _preview) e.Dispose(); _preview.Clear(); }
        /// <summary>
        /// The using block in Move calls this, so preview entities are disposed even on cancel or
        /// error.
        /// </summary>
        public void Dispose() => Wipe();
    }
}
