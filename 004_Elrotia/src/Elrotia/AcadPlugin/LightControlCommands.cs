/*
 * Reads light fixture and switch blocks from model space through their XData, collects them per
 * room, and from that assigns control groups, switch keys, route polylines, junction boxes and
 * group marks. The commands find a room from a pending palette object, from picked points, or from
 * environment variables in a console run, and then call the shared static helpers. XData is the
 * state they all share: fixtures carry a room handle, a group and an emergency kind; switches
 * carry a state, a room and keys; route lines and boxes carry a room and a group. Any change to
 * groups or keys is followed by RebuildRouteDrawing, so the marks match the stored numbers.
 * TickLines is filled while routing, used by block placement, and then cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadPropertyBridge;
using App.Transactions;
using Elrotia.Domain.Lighting;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.WPF;
using Elrotia.WPF.ViewModels;
using Elrotia.WPF.Views;
using Resources;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Instance methods are AutoCAD commands. Every other member is static, so _shown and TickLines are
/// shared by all documents open in the session.
/// </summary>
public class LightControlCommands
{
    internal const string RegAppMark = "OBVOVIO_LCTL";
    internal const string RegAppSwitch = "OBVOVIO_SWITCH";
    internal const string LayerControl = "EL_ОСВЕЩЕНИЕ_УПРАВЛЕНИЕ";

    private const string Title = "Управление освещением";
    /// <summary>
    /// Set when this class shows the overlay. It is paired with TransientOverlay.IsShown so that a
    /// second call hides the overlay only if it is still visible, and otherwise draws it again.
    /// </summary>
    private static bool _shown;

    internal const string RegAppAutoRoute = "OBVOVIO_LROUTE";
    public const double SwitchHeightM = 0.9;

    /// <summary>
    /// Holds each drawn route polyline as its group, its vertices in drawing units and its colour
    /// index. RouteLightChains fills it inside its write transaction, passes it to
    /// BlockPlacer.Place, and clears it in a finally block so a failed placement leaves nothing
    /// behind for the next run.
    /// </summary>
    private static readonly List<(int Line, List<Point2d> Pts, short Aci)> TickLines = new();
    /// <summary>
    /// Colours are cycled by group number: group 1 takes index 0, and group 8 wraps back to index 0
    /// because (8 - 1) % 7 is 0. Group 0 does not use this table.
    /// </summary>
    private static readonly short[] GroupAci = { 1, 5, 3, 30, 6, 4, 34 };

    /// <summary>
    /// Switch XData layout: entry 1 is the state, entry 2 the room handle, entry 3 the keys as
    /// comma-separated group numbers. A switch whose XData holds only the application name is
    /// skipped. A null roomHandle returns the switches of all rooms; otherwise the room field must
    /// match the handle exactly.
    /// </summary>
    internal static List<LightSwitch> ReadSwitches(Database db, string? roomHandle = null)
    {
        List<LightSwitch> res = new();
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        using (TransactionScopes.CreateCommitScope(tr))
        {
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // The DXF class is read from the ObjectId without opening the entity, so entities
                // of other classes are never opened.
                if (id.ObjectClass.DxfName != StringTable.CachedString592()) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                using ResultBuffer? rb = br.GetXDataForApplication(StringTable.GetString2283());
                TypedValue[]? d = rb?.AsArray();
                if (d is null || d.Length <= 1) continue;
                string state = (d[1].Value as string) ?? StringTable.StringAt23();
                string room = d.Length > 2 ? (d[2].Value as string) ?? StringTable.StringAt23() : StringTable.StringAt23();
                if (roomHandle is not null && room != roomHandle) continue;
                // Every piece that does not parse becomes 0, which means unassigned. For example
                // "3,x,2" gives [3, 0, 2]. RemoveEmptyEntries drops empty pieces, so "2,,4" gives
                // [2, 4] and the later keys move one position forward.
                int[] keys = (d.Length > 3 ? (d[3].Value as string) ?? StringTable.StringAt23() : StringTable.StringAt23())
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(o => int.TryParse(o, out int k) ? k : 0).ToArray();
                // A switch with no stored keys still gets one zero slot per key of its state, so
                // callers can index keys by key position.
                if (keys.Length == 0) keys = new int[SwitchSymbol.KeyCount(state)];
                res.Add(new LightSwitch(id, br.Position, br.Rotation, state, room, keys));
            }
            tr.Commit();
            return res;
        }
    }

    /// <summary>
    /// Replaces the switch application's XData as a whole with state, room and keys, in the order
    /// ReadSwitches reads them back. The keys are joined by the StringAt142 separator, and
    /// ReadSwitches splits them on ','.
    /// </summary>
    private static void Retag(Transaction tr, ObjectId id, string state, string room, int[] keys)
    {
        BlockReference br = (BlockReference)tr.GetObject(id, OpenMode.ForWrite);
        br.XData = new ResultBuffer(
            new TypedValue(1001, StringTable.GetString2283()), new TypedValue(1000, state), new TypedValue(1000, room),
            new TypedValue(1000, string.Join(StringTable.StringAt142(), keys)));
    }

    /// <summary>
    /// A switch can sit on the room outline, so its own point may fall outside every room. If it
    /// does, the point is moved along the block's rotated Y axis (-sin r, cos r) by 3·f and then
    /// 8·f. Example: rotation 0 and f = 2 test (x, y + 6) and then (x, y + 16). Returns null when
    /// all three points miss.
    /// </summary>
    private static ObjectId? RoomNearby(Database db, Point3d at, double rotation, double f)
    {
        ObjectId? room = RoomCommands.FindRoomIdAt(db, at);
        if (room is not null) return room;
        Vector3d along = new Vector3d(-Math.Sin(rotation), Math.Cos(rotation), 0);
        foreach (double off in new[] { 3.0, 8.0 })
        {
            room = RoomCommands.FindRoomIdAt(db, at + along * (off * f));
            if (room is not null) return room;
        }
        return null;
    }

    /// <summary>
    /// Makes one pass over model space and keys everything by the room-handle string. Luminaires
    /// give group numbers and emergency data, switches give states and keys, and route polylines
    /// give their group numbers. Each room found among luminaires or switches then gets its
    /// summary, with ControlGroups.Check issues followed by emergency problems. A room that has
    /// only route lines gets no entry.
    /// </summary>
    internal static Dictionary<string, RoomLightingSummary> BuildRoomSummaries(Database db)
    {
        Dictionary<string, List<int>> luminKey = new();
        Dictionary<string, List<(IReadOnlyList<int> Keys, bool TwoWay)>> sw = new();
        Dictionary<string, List<string>> swState = new();
        Dictionary<string, HashSet<short>> routeLines = new();
        Dictionary<string, List<(EmergencyKind, int?)>> emergency = new();
        using (OpenCloseTransaction t = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(t))
        {
            BlockTableRecord ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                string dxf = id.ObjectClass.DxfName;
                if (dxf == StringTable.CachedString592())
                {
                    DBObject e = t.GetObject(id, OpenMode.ForRead);
                    // A block with luminaire XData that names a room is counted only as a
                    // luminaire. The continue below skips the switch check for that block.
                    using (ResultBuffer? rb = e.GetXDataForApplication(StringTable.CachedString1737()))
                    {
                        TypedValue[]? d = rb?.AsArray();
                        if (d is { Length: > 1 } && d[1].Value is string room)
                        {
                            if (!luminKey.TryGetValue(room, out List<int>? ls)) luminKey[room] = ls = new();
                            // Fixtures without a stored group add 0. The summary later counts only
                            // distinct positive values, so [1, 1, 2, 0] gives 2 groups.
                            ls.Add(d.Length > 3 && d[3].Value is short ck ? ck : 0);
                            if (!emergency.TryGetValue(room, out List<(EmergencyKind, int?)>? em)) emergency[room] = em = new();
                            (int, int)? pair = PlanReader.ReadPairXData(e);
                            // The circuit is the first item of the pair XData, or null when the
                            // fixture has none. Problems uses null as "no circuit".
                            em.Add(((EmergencyKind)(d.Length > 4 && d[4].Value is short ce ? ce : 0), pair.HasValue ? pair.Value.Item1 : null));
                            continue;
                        }
                    }
                    using (ResultBuffer? rbS = e.GetXDataForApplication(StringTable.GetString2283()))
                    {
                        TypedValue[]? x = rbS?.AsArray();
                        // A switch whose room field is missing, is not a string, or equals the
                        // StringAt23 value goes into the StringAt23 bucket. That bucket collects
                        // only states, not keys.
                        if (x is { Length: > 1 } && (x.Length < 3 || x[2].Value is not string m0 || m0 == StringTable.StringAt23()))
                        {
                            if (!swState.TryGetValue(StringTable.StringAt23(), out List<string>? loose)) swState[StringTable.StringAt23()] = loose = new();
                            loose.Add((x[1].Value as string) ?? StringTable.StringAt23());
                        }
                        // A switch bound to a named room adds its state to swState and its keys to
                        // sw. Missing keys become zeros, in the same way as in ReadSwitches.
                        if (x is { Length: > 2 } && x[2].Value is string mt && mt.Length > 0)
                        {
                            string st = (x[1].Value as string) ?? StringTable.StringAt23();
                            if (!swState.TryGetValue(mt, out List<string>? ss2)) swState[mt] = ss2 = new();
                            ss2.Add(st);
                            int[] keys = (x.Length > 3 ? (x[3].Value as string) ?? StringTable.StringAt23() : StringTable.StringAt23())
                                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(o => int.TryParse(o, out int k) ? k : 0).ToArray();
                            if (keys.Length == 0) keys = new int[SwitchSymbol.KeyCount(st)];
                            if (!sw.TryGetValue(mt, out List<(IReadOnlyList<int> Keys, bool TwoWay)>? ss)) sw[mt] = ss = new();
                            ss.Add((keys, SwitchSymbol.IsTwoWay(st)));
                        }
                    }
                    continue;
                }
                // Only polylines are checked for route XData. Entry 1 is the room and entry 2 the
                // group, so each distinct group adds one line to the count.
                if (dxf == StringTable.GetString1042())
                {
                    using ResultBuffer? rbR = t.GetObject(id, OpenMode.ForRead).GetXDataForApplication(StringTable.GetString837());
                    TypedValue[]? xr = rbR?.AsArray();
                    if (xr is { Length: > 1 } && xr[1].Value is string rr)
                    {
                        if (!routeLines.TryGetValue(rr, out HashSet<short>? rss)) routeLines[rr] = rss = new();
                        rss.Add(xr.Length > 2 && xr[2].Value is short rc ? rc : (short)0);
                    }
                }
            }
            t.Commit();
        }
        Dictionary<string, RoomLightingSummary> res = new();
        // The union covers rooms that have fixtures but no bound switch, and rooms that have
        // switches but no fixture.
        foreach (string room in luminKey.Keys.Union(sw.Keys))
        {
            List<int> byLamp = luminKey.TryGetValue(room, out List<int>? l) ? l : new();
            List<(IReadOnlyList<int> Keys, bool TwoWay)> vis = sw.TryGetValue(room, out List<(IReadOnlyList<int> Keys, bool TwoWay)>? v) ? v : new();
            List<(EmergencyKind, int?)> ems = emergency.TryGetValue(room, out List<(EmergencyKind, int?)>? em) ? em : new();
            // Check gets every fixture group, including 0, together with each switch's keys and
            // its two-way flag. Emergency problems are appended after its messages.
            List<string> issuesSw = ControlGroups.Check(byLamp, vis);
            issuesSw.AddRange(Problems(ems));
            res[room] = new RoomLightingSummary(byLamp.Where(o => o > 0).Distinct().Count(), vis.Count, routeLines.TryGetValue(room, out HashSet<short>? sset) ? sset.Count : 0, issuesSw)
            {
                LuminaireGroups = byLamp,
                SwitchStates = swState.TryGetValue(room, out List<string>? ss3) ? ss3 : new List<string>(),
                BuiltIn = ems.Count(o => o.Item1 == EmergencyKind.Built),
                Separate = ems.Count(o => o.Item1 == EmergencyKind.Separate)
            };
        }
        // Unbound switches are reported under the StringAt23 key with zero groups and lines, so
        // their count and states are shown without belonging to any room.
        if (swState.TryGetValue(StringTable.StringAt23(), out List<string>? orphan) && orphan.Count > 0)
        {
            res[StringTable.StringAt23()] = new RoomLightingSummary(0, orphan.Count, 0, new List<string>()) { SwitchStates = orphan };
        }
        return res;
    }

    /// <summary>
    /// Only fixtures of the Separate kind are checked. The working circuits are those of all other
    /// fixtures. Example: Separate fixtures on circuits 5 and none, working fixtures on 5 and 6,
    /// give n = 2, and a single message is returned.
    /// </summary>
    private static List<string> Problems(List<(EmergencyKind Kind, int? Circuit)> lums)
    {
        List<string> res = new();
        List<(EmergencyKind Kind, int? Circuit)> em = lums.Where(o => o.Kind == EmergencyKind.Separate).ToList();
        if (em.Count == 0) return res;
        // The null-forgiving access is bounded by the HasValue filter just before it.
        HashSet<int> working = new HashSet<int>(lums.Where(o => o.Kind != EmergencyKind.Separate && o.Circuit.HasValue).Select(o => o.Circuit!.Value));
        int n = em.Count(o => !o.Circuit.HasValue || working.Contains(o.Circuit.Value));
        if (n > 0)
        {
            res.Add($"{StringTable.GetString2284()}{n}{StringTable.GetString2285()}");
            return res;
        }
        // This point is reached only when every Separate fixture has its own circuit. Without an
        // active project the panel link cannot be checked, so no further message is added.
        MainViewModel? vm = PaletteCommands.CurrentVm;
        if (vm is null || !vm.HasActiveProject) return res;
        // Every Separate entry has a circuit here because n was zero. Each distinct circuit that
        // matches a receiver without a panel group adds one message that carries the receiver's
        // position.
        foreach (int circuit in em.Select(o => o.Circuit!.Value).Distinct())
        {
            ReceiverItemViewModel? receiver = vm.Receivers.FirstOrDefault(o => o.Model.Id == circuit);
            if (receiver is null) continue;
            int? scheme = receiver.Model.PanelGroupId ?? receiver.Model.PanelGroup?.Id;
            if (!scheme.HasValue) res.Add(string.Concat(StringTable.GetString2286(), PlanLinker.PositionOf(receiver.Model), StringTable.GetString2287()));
        }
        return res;
    }

    /// <summary>
    /// Rebuilds the summaries of the whole drawing on every call. The key is the handle string, the
    /// same form Retag and InsertSwitch store on switches.
    /// </summary>
    internal static List<string> GetRoomIssues(Database db, ObjectId room)
    {
        return BuildRoomSummaries(db).TryGetValue(room.Handle.ToString(), out RoomLightingSummary? s) ? s.Issues : new List<string>();
    }

    /// <summary>
    /// Only rooms from FindLightingRooms that have issues and a room context are reported. Each
    /// issue is prefixed with the room title, so the StringAt23 bucket and rooms without a context
    /// never appear.
    /// </summary>
    internal static List<string> CollectIssueMessages(Database db)
    {
        List<string> res = new List<string>();
        Dictionary<string, RoomLightingSummary> all = BuildRoomSummaries(db);
        foreach (ObjectId id in FindLightingRooms(db))
        {
            if (!all.TryGetValue(id.Handle.ToString(), out RoomLightingSummary? s) || s.Issues.Count == 0) continue;
            LightingCommands.RoomContext? ctx = LightingCommands.BuildRoomContext(db, id);
            if (ctx is null) continue;
            foreach (string issue in s.Issues) res.Add(ctx.Title + StringTable.GetString902() + issue);
        }
        return res;
    }

    /// <summary>
    /// Runs the DrawingScale steps first and only logs their errors. Then each lighting room that
    /// has groups or emergency fixtures gets its marks rebuilt, and rooms with a design get their
    /// label redrawn. Each room uses its own transaction, and a failure is logged so the loop goes
    /// on. Messages are collected after all rebuilds.
    /// </summary>
    internal static List<string> RunLightControlCheck(Database db)
    {
        try
        {
            // Regen is only called when the DrawingScale.NormalizeUserSymbolBlocks result is positive and an interactive
            // editor exists. The console run has no active document to regenerate.
            if (DrawingScale.NormalizeUserSymbolBlocks(db) > 0 && !ElrotiaPlugin.CoreConsole) Application.DocumentManager.MdiActiveDocument?.Editor.Regen();
            DrawingScale.EnsureToolingLayers(db);
        }
        catch (Exception e)
        {
            Dbg.Error(StringTable.GetString2288(), e);
        }
        Dictionary<string, RoomLightingSummary> all = BuildRoomSummaries(db);
        foreach (ObjectId id in FindLightingRooms(db))
        {
            if (all.TryGetValue(id.Handle.ToString(), out RoomLightingSummary? s))
            {
                if (s.Groups > 0 || s.BuiltIn + s.Separate > 0) RebuildRouteDrawing(db, id);
            }
            try
            {
                // When TryGetValue missed, s is null and the label step is skipped. Because
                // continue sits inside try, no transaction is started for that room.
                if (s is null || s.LuminaireGroups.Count == 0) continue;
                using Transaction tr = db.TransactionManager.StartTransaction();
                Polyline pl = (Polyline)tr.GetObject(id, OpenMode.ForRead);
                RoomLighting? light = RoomCommands.LoadRoomLighting(tr, pl);
                if (light is not null && light.Design is { } design)
                    RoomCommands.DrawLightingLabel(tr, db, pl, light, design.Count > 0 ? design.Count : s.LuminaireGroups.Count, 0);
                tr.Commit();
            }
            catch (Exception e)
            {
                Dbg.Error(StringTable.GetString2289(), e);
            }
        }
        return CollectIssueMessages(db);
    }

    /// <summary>
    /// A room is a polyline of the matching DXF class on the StringTable layer that
    /// RoomCommands.ReadRoom accepts. Both checks are needed, since polylines on that layer can
    /// fail to parse as rooms.
    /// </summary>
    private static List<ObjectId> FindLightingRooms(Database db)
    {
        List<ObjectId> res = new();
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        using (TransactionScopes.CreateCommitScope(tr))
        {
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (id.ObjectClass.DxfName != StringTable.GetString1042()) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not Polyline pl) continue;
                if (pl.Layer != StringTable.GetString898() || RoomCommands.ReadRoom(pl, db) is null) continue;
                res.Add(id);
            }
            tr.Commit();
            return res;
        }
    }

    /// <summary>
    /// Each call toggles the overlay. Marks are collected only for blocks whose luminaire XData
    /// names a room, and nothing is written to the drawing.
    /// </summary>
    [CommandMethod("EL_LIGHT_GROUPS_SHOW")]
    public void ShowGroups()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        if (_shown && TransientOverlay.IsShown)
        {
            TransientOverlay.ClearOverlay();
            _shown = false;
            doc.Editor.WriteMessage(StringTable.GetString2290());
            return;
        }
        // The mark size is 4.5 times this DrawingScale.ModelUnitsPerPaperMm value.
        double u = DrawingScale.ModelUnitsPerPaperMm(db);
        List<(Point3d At, double D, short Aci)> marks = new();
        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (id.ObjectClass.DxfName != StringTable.CachedString592()) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br || ReadRoomHandle(br) is null) continue;
                int g = ReadGroupNumber(br);
                // A positive group picks its colour from GroupAci. Group 0 uses ACI 8. Example:
                // group 3 takes index 2, which is 3.
                marks.Add((br.Position, 4.5 * u, g > 0 ? GroupAci[(g - 1) % GroupAci.Length] : (short)8));
            }
            tr.Commit();
        }
        // Nothing is shown and _shown stays as it was when no fixture has a room.
        if (marks.Count == 0)
        {
            Ask.Choice(StringTable.GetString2291(), StringTable.GetString2292(), new[] { StringTable.LookupString1326() });
            return;
        }
        TransientOverlay.ShowSymbols(doc, marks);
        _shown = true;
        doc.Editor.WriteMessage(StringTable.GetString2293());
    }

    /// <summary>
    /// Edits the keys of one switch. The pick set is used when present, otherwise a single switch
    /// is selected. The switch is bound to a room, one group is asked for per key, and the switch
    /// is re-tagged with that room. Then the marks and the issue report are refreshed.
    /// </summary>
    [CommandMethod("EL_SWITCH_KEYS", CommandFlags.UsePickSet | CommandFlags.Redraw)]
    public void SwitchKeys()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        PromptSelectionResult psr = ed.SelectImplied();
        if (psr.Status != PromptStatus.OK || psr.Value.Count == 0)
        {
            using (PaletteCommands.SuppressPalettes()) psr = ed.GetSelection(
                new PromptSelectionOptions { MessageForAdding = StringTable.GetString2294(), SingleOnly = true },
                new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, StringTable.CachedString592()) }));
        }
        if (psr.Status != PromptStatus.OK) return;
        HashSet<ObjectId> picked = new HashSet<ObjectId>(psr.Value.GetObjectIds());
        // Among the selected objects, only the first one that ReadSwitches accepts is used. Blocks
        // without switch XData are ignored.
        LightSwitch? sw = ReadSwitches(db).FirstOrDefault(o => picked.Contains(o.Id));
        if (sw is null)
        {
            Ask.Choice(StringTable.GetString2295(), StringTable.GetString2296(), new[] { StringTable.LookupString1326() });
            return;
        }
        double u = DrawingScale.ModelUnitsPerPaperMm(db);
        // The stored room is a hexadecimal handle, so "2A3" is parsed as 0x2A3. If it does not
        // resolve to a live object, the room is looked up from the switch geometry as at
        // insertion.
        ObjectId? room = sw.Room.Length > 0 && db.TryGetObjectId(new Handle(Convert.ToInt64(sw.Room, 16)), out ObjectId bound) && !bound.IsErased
            ? bound
            : RoomNearby(db, sw.At, sw.Rotation, u);
        LightingCommands.RoomContext? ctx = null;
        if (room is not ObjectId roomId || (ctx = LightingCommands.BuildRoomContext(db, roomId)) is null)
        {
            Ask.Choice(StringTable.GetString2295(), StringTable.GetString2297(), new[] { StringTable.LookupString1326() });
            return;
        }
        // The offered groups are the distinct positive fixture groups in ascending order. Keys can
        // only point at groups that exist in the room.
        List<int> groups = ReadFixtures(db, roomId, ctx.Frame).Select(o => o.Group).Where(o => o > 0).Distinct().OrderBy(o => o).ToList();
        if (groups.Count == 0)
        {
            Ask.Choice(StringTable.GetString2295(), ctx.Title + StringTable.GetString2298(), new[] { StringTable.LookupString1326() });
            return;
        }
        // The new key array is sized by the current state, so keys beyond the state's count are
        // dropped and missing ones are added as 0.
        int[] keys = new int[SwitchSymbol.KeyCount(sw.State)];
        // The options are the Roman numerals of the groups followed by one more entry. That last
        // entry maps to 0.
        string[] options = groups.Select(ControlGroups.Roman).Append(StringTable.GetString2299()).ToArray();
        for (int s = 0; s < keys.Length; s++)
        {
            // The current assignment is shown only when this key position existed before and held
            // a positive group.
            string current = s < sw.Keys.Length && sw.Keys[s] > 0 ? StringTable.GetString2300() + ControlGroups.Roman(sw.Keys[s]) + StringTable.StringAt364() : StringTable.StringAt23();
            int? chosen = Ask.Choice(StringTable.GetString2295(),
                $"{ctx.Title}{StringTable.GetString2301()}{s + 1}{StringTable.CachedString552()}{keys.Length}{StringTable.GetString2302()}{current}{StringTable.GetString865()}", options);
            // Cancelling any prompt leaves the switch unchanged, since nothing is written until
            // every key is chosen.
            if (!chosen.HasValue) return;
            // An index inside the group list maps to that group number; the extra last option maps
            // to 0. Example: groups [1, 3] map choice 1 to 3 and choice 2 to 0.
            keys[s] = chosen.Value < groups.Count ? groups[chosen.Value] : 0;
        }
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // The switch is re-tagged with the resolved room handle, so a switch found only by
            // geometry becomes bound to that room.
            Retag(tr, sw.Id, sw.State, roomId.Handle.ToString(), keys);
            tr.Commit();
        }
        RebuildRouteDrawing(db, roomId);
        ed.SetImpliedSelection(Array.Empty<ObjectId>());
        Report(ed, db, roomId, ctx.Title);
    }

    /// <summary>
    /// Prints one editor line for the room: a no-issues text, or the issues joined together.
    /// GetRoomIssues scans the whole drawing each time.
    /// </summary>
    private static void Report(Editor ed, Database db, ObjectId room, string title)
    {
        List<string> issues = GetRoomIssues(db, room);
        ed.WriteMessage(issues.Count == 0
            ? StringTable.StringAt339() + title + StringTable.GetString2303()
            : StringTable.StringAt339() + title + StringTable.GetString902() + string.Join(StringTable.CachedString518(), issues) + StringTable.CachedString380());
    }

    /// <summary>
    /// Returns true when the object has any XData under the application that Retag writes, whatever
    /// its contents.
    /// </summary>
    internal static bool HasRouteXData(DBObject obj)
    {
        using ResultBuffer? rb = obj.GetXDataForApplication(StringTable.GetString2283());
        return rb is not null;
    }

    /// <summary>
    /// Builds a room plus separator plus group string, so a luminaire and a route line of the same
    /// room and group produce equal keys. A block uses luminaire XData, with group 0 when none is
    /// stored; any other object needs route XData with a room and a group. Example: room "1F4" and
    /// group 2 give "1F4", the StringAt143 separator, then "2".
    /// </summary>
    internal static string? ReadLightKey(DBObject obj)
    {
        if (obj is BlockReference)
        {
            using ResultBuffer? rb = obj.GetXDataForApplication(StringTable.CachedString1737());
            TypedValue[]? d = rb?.AsArray();
            if (d is { Length: > 1 } && d[1].Value is string room)
                return string.Concat(room, StringTable.StringAt143(), (d.Length > 3 && d[3].Value is short ci ? ci : 0).ToString());
            return null;
        }
        using (ResultBuffer? rb = obj.GetXDataForApplication(StringTable.GetString837()))
        {
            TypedValue[]? d = rb?.AsArray();
            if (d is { Length: > 2 } && d[1].Value is string room && d[2].Value is short k)
                return string.Concat(room, StringTable.StringAt143(), k.ToString());
            return null;
        }
    }

    /// <summary>
    /// Route XData layout: entry 1 is the room, entry 2 the group, entry 3 the line kind, entry 4
    /// the axis, entry 5 the pinned flag. Line kinds 1 and 3 are the lines after the trunk, so only
    /// first lines and trunk lines are accepted. The axis must be 1, meaning along X, or 2.
    /// </summary>
    internal static (string Room, int Group, bool AlongX, bool Pinned)? ParseRoomKey(DBObject obj)
    {
        using ResultBuffer? rb = obj.GetXDataForApplication(StringTable.GetString837());
        TypedValue[]? d = rb?.AsArray();
        if (d is null || d.Length <= 4 || d[1].Value is not string room || d[2].Value is not short group || d[3].Value is not short kind) return null;
        if (kind == 1 || kind == 3) return null;
        if (d[4].Value is not short axis || (axis != 1 && axis != 2)) return null;
        // A missing entry 5 counts as not pinned, so lines written without that entry never act as
        // pins.
        return (room, group, axis == 1, d.Length > 5 && d[5].Value is short pinned && pinned == 1);
    }

    /// <summary>
    /// The last vertex is scaled by mpu and turned into room coordinates. For a line along X the
    /// room Y is returned, which fixes its position across the rows; otherwise the room X is
    /// returned.
    /// </summary>
    internal static double PlanEndCoordinate(Polyline pl, bool alongX, RoomFrame frame, double mpu)
    {
        Point2d end = pl.GetPoint2dAt(pl.NumberOfVertices - 1);
        (double rx, double ry) = frame.ToRoom(end.X * mpu, end.Y * mpu);
        return alongX ? ry : rx;
    }

    /// <summary>
    /// Each positive key starts at the first switch, in read order, that carries it, so later
    /// switches with the same key do not move the start. When no fixture has a positive group, key
    /// 0 starts at the first switch. F begins at 0.25 and becomes half the larger side of the first
    /// fixture's extents plus 0.1, kept between 0.25 and 1.
    /// </summary>
    internal static (Dictionary<int, (double X, double Y)> Start, double F) ComputeStartPoints(Database db, RoomFrame frame, List<LightFixture> lums, List<LightSwitch> swes, double mpu)
    {
        (double, double) ToRoom(Point3d p) => frame.ToRoom(p.X * mpu, p.Y * mpu);

        Dictionary<int, (double X, double Y)> res = new();
        foreach (LightSwitch s in swes)
        {
            foreach (int key in s.Keys.Where(o => o > 0))
            {
                if (!res.ContainsKey(key)) res[key] = ToRoom(s.At);
            }
        }
        if (!lums.Any(o => o.Group > 0) && swes.Count > 0) res[0] = ToRoom(swes[0].At);
        double f = 0.25;
        if (lums.Count > 0)
        {
            using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
            using (TransactionScopes.CreateCommitScope(tr))
            {
                try
                {
                    Extents3d pe = ((BlockReference)tr.GetObject(lums[0].Id, OpenMode.ForRead)).GeometricExtents;
                    double half = Math.Max(pe.MaxPoint.X - pe.MinPoint.X, pe.MaxPoint.Y - pe.MinPoint.Y) * mpu / 2.0;
                    // Example: a larger side of 600 drawing units with mpu 0.001 gives half = 0.3,
                    // so f = 0.4. Any failure while reading the extents keeps 0.25.
                    f = Math.Min(1.0, Math.Max(f, half + 0.1));
                }
                catch
                {
                }
                tr.Commit();
            }
        }
        return (res, f);
    }

    /// <summary>
    /// Takes the wall offset from the active project's route settings, or from the same default set
    /// PlaceSwitches uses. A negative offset counts as 0. The result is that offset times the
    /// DrawingScale.ModelUnitsPerPaperMm value times factor.
    /// </summary>
    internal static double ScaledWallOffset(Database db, double factor)
    {
        MainViewModel? vm = PaletteCommands.CurrentVm;
        RouteSettings settings = vm is not null && vm.HasActiveProject
            ? vm.RouteSettings
            : new RouteSettings(2, 1.5, 0.5, 3, 1.5, 0, 0.2, 0.4, 0.6, 0.15, 0.3, 0.3, 1, 1.5, 2, 10, true);
        return Math.Max(0, settings.WallOffsetMm) * DrawingScale.ModelUnitsPerPaperMm(db) * factor;
    }

    /// <summary>
    /// Collects pinned route lines of one room, one per group. The first line found in model-space
    /// order wins. Polylines with fewer than two vertices are skipped because PlanEndCoordinate
    /// reads the last vertex.
    /// </summary>
    internal static Dictionary<int, (bool AlongX, double At)> CollectRoomPins(Database db, string roomHandle, RoomFrame frame, double mpu)
    {
        Dictionary<int, (bool AlongX, double At)> res = new();
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        using (TransactionScopes.CreateCommitScope(tr))
        {
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (id.ObjectClass.DxfName != StringTable.GetString1042()) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not Polyline pl || pl.NumberOfVertices < 2) continue;
                (string Room, int Group, bool AlongX, bool Pinned)? key = ParseRoomKey(pl);
                if (key is not { } k) continue;
                if (k.Pinned && k.Room == roomHandle && !res.ContainsKey(k.Group))
                    res[k.Group] = (k.AlongX, PlanEndCoordinate(pl, k.AlongX, frame, mpu));
            }
            tr.Commit();
            return res;
        }
    }

    /// <summary>
    /// Route line kinds 1 and 2 are written for lines after the first that do not begin at their
    /// group's start point, so this is true only for such lines.
    /// </summary>
    internal static bool HasSeparateTag(DBObject obj)
    {
        using ResultBuffer? rb = obj.GetXDataForApplication(StringTable.GetString837());
        TypedValue[]? d = rb?.AsArray();
        return d is { Length: > 3 } && d[3].Value is short h && (h == 1 || h == 2);
    }

    /// <summary>
    /// Three ways to choose rooms: a console run reads "x;y" from an environment variable in
    /// invariant culture, a pending palette object routes that single room, and otherwise points
    /// are picked until the prompt returns something other than OK. Only rooms that
    /// RouteLightChains reports as done are counted.
    /// </summary>
    [CommandMethod("EL_LIGHT_ROUTE")]
    public void Route()
    {
        UnitAgreement.CheckActiveDocument();
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        if (ElrotiaPlugin.CoreConsole)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            string[] env = (Environment.GetEnvironmentVariable(StringTable.GetString2304()) ?? StringTable.StringAt23()).Split(';');
            if (env.Length < 2 || RoomCommands.FindRoomIdAt(db, new Point3d(double.Parse(env[0], inv), double.Parse(env[1], inv), 0)) is not { } found)
            {
                ed.WriteMessage(StringTable.GetString2305());
                return;
            }
            RouteLightChains(doc, found);
            return;
        }
        if (ObvovioPalette.TakePendingObjectId(db) is { } mine) { RouteLightChains(doc, mine); return; }
        int made = 0;
        while (true)
        {
            PromptPointResult pr;
            using (PaletteCommands.SuppressPalettes())
                pr = ed.GetPoint(new PromptPointOptions(made == 0 ? StringTable.GetString2307() : StringTable.GetString2306()) { AllowNone = true });
            if (pr.Status != PromptStatus.OK) break;
            if (RoomCommands.FindRoomIdAt(db, pr.Value) is not { } found)
            {
                Ask.Choice(StringTable.GetString2308(), StringTable.GetString2309(), new[] { StringTable.LookupString1326() });
                continue;
            }
            if (RouteLightChains(doc, found)) made++;
        }
        ed.WriteMessage($"{StringTable.GetString2310()}{made}{StringTable.CachedString380()}");
    }

    /// <summary>
    /// Routes one room. It reads fixtures and switches, computes chains from start points and pins,
    /// and replaces the room's old route entities with new tagged polylines. It then places blocks
    /// along them, adds junction boxes, and reports lengths and panel reach. It returns false, with
    /// no drawing change, when there is no context, no fixture, no switch, no chain, or the user
    /// cancels.
    /// </summary>
    internal static bool RouteLightChains(Document doc, ObjectId room, IReadOnlyDictionary<int, (bool AlongX, double At)>? pins = null, bool quiet = false)
    {
        Database db = doc.Database;
        Editor ed = doc.Editor;
        bool core = ElrotiaPlugin.CoreConsole;

        // In a console run messages go to the editor with a prefix. Quiet mode writes a framed
        // editor line, and otherwise a dialog is shown.
        void Msg(string txt)
        {
            if (core) ed.WriteMessage(StringTable.GetString2341() + txt);
            else if (quiet) ed.WriteMessage(StringTable.GetString2267() + txt + StringTable.StringAt56());
            else Ask.Choice(StringTable.GetString2308(), txt, new[] { StringTable.LookupString1326() });
        }

        LightingCommands.RoomContext? ctx = LightingCommands.BuildRoomContext(db, room);
        if (ctx is null) return false;
        List<LightFixture> lums = ReadFixtures(db, room, ctx.Frame);
        if (lums.Count == 0) { Msg(ctx.Title + StringTable.GetString2311()); return false; }
        string handle = room.Handle.ToString();
        List<LightSwitch> swes = ReadSwitches(db, handle);
        if (swes.Count == 0) { Msg(ctx.Title + StringTable.GetString2312()); return false; }

        double mpu = PlanRouteBuilder.GetDrawingUnitScale(db);
        (Dictionary<int, (double X, double Y)> start, double f) = ComputeStartPoints(db, ctx.Frame, lums, swes, mpu);
        // Rows count as along X when the room has no saved control.
        bool alongX = ctx.Light.Control?.RowsAlongX ?? true;
        Dictionary<int, (bool AlongX, double At)> roomPins = CollectRoomPins(db, handle, ctx.Frame, mpu);
        // Pins passed in override the stored ones group by group and skip the question. Stored
        // pins that the caller did not name are kept.
        if (pins is not null)
        {
            foreach (KeyValuePair<int, (bool AlongX, double At)> pin in pins) roomPins[pin.Key] = pin.Value;
        }
        else if (roomPins.Count > 0 && !core && !quiet)
        {
            // Option 1 drops the stored pins. Option 2 or closing the dialog stops routing before
            // anything is changed.
            int? kind = Ask.Choice(StringTable.GetString2308(), ctx.Title + StringTable.GetString2313(),
                new[] { StringTable.GetString2314(), StringTable.GetString2315(), StringTable.CachedString389() });
            if (!kind.HasValue || kind.Value == 2) return false;
            if (kind.Value == 1) roomPins.Clear();
        }
        List<LightRouting.Chain> jobs = LightRouting.Chains(lums.Select(o => (o.X, o.Y, o.Group)).ToList(), start, alongX, ctx.Frame.Outline, f, roomPins, ScaledWallOffset(db, mpu));
        if (jobs.Count == 0) { Msg(ctx.Title + StringTable.GetString2316()); return false; }

        // For each fixture group, the first fixture's pair XData gives a receiver, and that
        // receiver's panel group is stored in groupOf. Groups whose fixture has no pair, no
        // matching receiver or no panel group stay unmapped.
        MainViewModel? vm = PlanSnapshot.ActiveVmFor(db);
        int? circuit = null;
        Panel? panel = null;
        Dictionary<int, int> groupOf = new Dictionary<int, int>();
        if (vm is not null)
        {
            using OpenCloseTransaction t1 = db.TransactionManager.StartOpenCloseTransaction();
            using (TransactionScopes.CreateCommitScope(t1))
            {
                foreach (IGrouping<int, LightFixture> chain in lums.GroupBy(o => o.Group))
                {
                    if (PlanReader.ReadPairXData(t1.GetObject(chain.First().Id, OpenMode.ForRead)) is not { } pair) continue;
                    int receiverId = pair.Item1;
                    ReceiverItemViewModel? r = vm.Receivers.FirstOrDefault(o => o.Model.Id == receiverId);
                    if (r is null) continue;
                    int? proj = r.Model.PanelGroupId ?? r.Model.PanelGroup?.Id;
                    if (!proj.HasValue) continue;
                    groupOf[chain.Key] = proj.Value;
                }
                t1.Commit();
                // The circuit is the panel group of the first chain with a mapping, and the panel
                // is the first panel that contains it. Both stay null without a view model or a
                // mapping.
                circuit = jobs.Where(o => groupOf.ContainsKey(o.Group)).Select(o => (int?)groupOf[o.Group]).FirstOrDefault();
                panel = !circuit.HasValue ? null : vm.Panels.Select(o => o.Model).FirstOrDefault(p => p.Groups.Any(k => k.Id == circuit));
            }
        }

        // Counts chains drawn without a panel link. Interactive runs ask before going on; console
        // and quiet runs go ahead.
        int missing = jobs.Count(o => !groupOf.ContainsKey(o.Group));
        if (missing > 0 && !core && !quiet)
        {
            string tail = vm is null
                ? StringTable.GetString2321()
                : missing != jobs.Count
                    ? $"{StringTable.GetString2317()}{missing}{StringTable.GetString2318()}{jobs.Count}{StringTable.GetString2319()}"
                    : StringTable.GetString2320();
            int? answer = Ask.Choice(StringTable.GetString2308(), string.Concat(ctx.Title, StringTable.GetString902(), tail, StringTable.GetString2322()),
                new[] { StringTable.GetString2323(), StringTable.CachedString389() });
            // A null answer, from a closed dialog, also stops here because it is not equal to 0.
            if (answer != 0) return false;
        }

        int erased = 0;
        double length = 0;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            DrawingScale.RegisterApp(tr, db, StringTable.GetString837());
            DrawingScale.RegisterApp(tr, db, StringTable.LookupString1446());
            DrawingStandard.EnsureLayer(tr, db, StringTable.GetString839());
            // Every polyline and block carrying route XData for this room is erased first, so a
            // new route replaces the old one. This includes junction boxes from earlier runs. Only
            // erased polylines are counted.
            foreach (ObjectId id in ms)
            {
                string dxf = id.ObjectClass.DxfName;
                if (dxf != StringTable.GetString1042() && dxf != StringTable.CachedString592()) continue;
                Entity e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                using ResultBuffer? rb = e.GetXDataForApplication(StringTable.GetString837());
                TypedValue[]? d = rb?.AsArray();
                if (d is not null && d.Length > 1 && d[1].Value as string == handle)
                {
                    e.UpgradeOpen();
                    e.Erase();
                    if (dxf == StringTable.GetString1042()) erased++;
                }
            }
            Dictionary<int, int> groupNum = vm is null ? new Dictionary<int, int>() : EntityStyler.BuildGroupNumberMap(vm.Panels.Select(o => o.Model));
            TickLines.Clear();
            foreach (LightRouting.Chain job in jobs)
            {
                for (int line = 0; line < job.Lines.Count; line++)
                {
                    IReadOnlyList<(double, double)> path = job.Lines[line];
                    // The first line of a chain always counts as starting at the start point. Any
                    // other line counts only if its first point lies within 1e-6 of its group's
                    // start in room coordinates.
                    bool fromStart = line == 0
                        || start.TryGetValue(job.Group, out (double X, double Y) s) && Math.Abs(path[0].Item1 - s.X) < 1e-6 && Math.Abs(path[0].Item2 - s.Y) < 1e-6;
                    Polyline pl = new Polyline();
                    pl.SetDatabaseDefaults(db);
                    for (int i = 0; i < path.Count; i++)
                    {
                        (double rx, double ry) = ctx.Frame.ToPlan(path[i].Item1, path[i].Item2);
                        // Path points are in room coordinates; ToPlan moves them to plan
                        // coordinates and division by mpu gives drawing units.
                        pl.AddVertexAt(i, new Point2d(rx / mpu, ry / mpu), 0, 0, 0);
                    }
                    pl.Layer = StringTable.GetString839();
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    // Only chains whose group maps to a panel group get box ids and panel styling.
                    // The others keep database defaults on the route layer.
                    if (groupOf.TryGetValue(job.Group, out int g))
                    {
                        RouteCommands.WriteBoxIds(pl, new[] { g });
                        EntityStyler.ApplyEntityStyle(tr, db, pl, new[] { g }, groupNum);
                    }
                    short lineKind = (short)(line == 0 ? 0 : line < job.TrunkLines ? (fromStart ? 4 : 2) : (fromStart ? 3 : 1));
                    // Axis 1 means the trunk runs along X, 2 means across it, and 0 means the
                    // chain has no trunk axis; ParseRoomKey rejects lines with axis 0.
                    short axis = (short)(job.TrunkAlongX.HasValue ? (job.TrunkAlongX.Value ? 1 : 2) : 0);
                    pl.XData = new ResultBuffer(
                        new TypedValue(1001, StringTable.GetString837()),
                        new TypedValue(1000, handle),
                        new TypedValue(1070, (short)job.Group),
                        new TypedValue(1070, lineKind),
                        new TypedValue(1070, axis),
                        new TypedValue(1070, (short)(job.Pinned != false ? 1 : 0)));
                    // Recorded after styling, so the colour index carries any style applied above.
                    TickLines.Add((job.Group, Enumerable.Range(0, pl.NumberOfVertices).Select(pl.GetPoint2dAt).ToList(), (short)pl.ColorIndex));
                }
                length += LightRouting.Length(job);
            }
            tr.Commit();
        }

        int placed = 0;
        try
        {
            // Fixture positions are passed in drawing units directly, while the start points are
            // converted from room coordinates back through ToPlan and mpu.
            List<Point2d> lampPts = lums.Select(o => new Point2d(o.At.X, o.At.Y)).ToList();
            List<Point2d> startPts = new();
            foreach ((double X, double Y) st in start.Values)
            {
                (double px, double py) = ctx.Frame.ToPlan(st.X, st.Y);
                startPts.Add(new Point2d(px / mpu, py / mpu));
            }
            List<(int Group, Point2d Pos)> builtIn = lums.Where(o => o.Emergency == EmergencyKind.Built).Select(o => (o.Group, new Point2d(o.At.X, o.At.Y))).ToList();
            placed = BlockPlacer.Place(db, handle, TickLines, lampPts, startPts, builtIn);
        }
        catch (Exception e)
        {
            Dbg.Error(StringTable.GetString2324(), e);
        }
        finally
        {
            TickLines.Clear();
        }

        int boxesMade = 0;
        try
        {
            // Fixture positions and start points both count as known points when branch nodes are
            // searched.
            List<(double, double)> known = lums.Select(o => (o.X, o.Y)).Concat(start.Values.Select(o => (o.X, o.Y))).ToList();
            List<(double X, double Y)> nodes = new();
            List<int> nodeGroups = new();
            foreach (LightRouting.Chain job in jobs)
            {
                foreach ((double X, double Y) node in LightRouting.BranchNodes(new[] { job }, known))
                {
                    // A node is skipped when a node already kept lies within 0.05 of it on both
                    // axes in room units. Only the first chain to reach a shared node claims it
                    // for its group.
                    if (nodes.Any(p => Math.Abs(p.X - node.X) < 0.05 && Math.Abs(p.Y - node.Y) < 0.05)) continue;
                    nodes.Add(node);
                    nodeGroups.Add(job.Group);
                }
            }
            if (nodes.Count > 0)
            {
                DrawingScale.EnsureToolingLayers(db);
                double scale = DrawingScale.ModelUnitsPerPaperMm(db);
                List<Point3d> existing = PlanRouteBuilder.FindUnroutedBoxes(db).Select(o => o.Item2).ToList();
                List<(ObjectId Id, int Group)> boxes = new();
                for (int i = 0; i < nodes.Count; i++)
                {
                    (double px, double py) = ctx.Frame.ToPlan(nodes[i].X, nodes[i].Y);
                    Point3d at = new Point3d(px / mpu, py / mpu, 0);
                    // A node gets no new box when an unrouted box lies within 0.05 after scaling
                    // by mpu.
                    if (!existing.Any(p => p.DistanceTo(at) * mpu < 0.05))
                        boxes.Add((DrawingScale.InsertBox(db, at, scale), nodeGroups[i]));
                }
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach ((ObjectId id, int group) in boxes)
                    {
                        // New boxes are tagged with this room and group under the route
                        // application, so the next reroute of the room erases them together with
                        // the lines.
                        tr.GetObject(id, OpenMode.ForWrite).XData = new ResultBuffer(
                            new TypedValue(1001, StringTable.GetString837()),
                            new TypedValue(1000, handle),
                            new TypedValue(1070, (short)group));
                    }
                    tr.Commit();
                    boxesMade = boxes.Count;
                }
            }
            LeaderLayout.RemoveDuplicateLeaders(db);
        }
        catch (Exception e)
        {
            Dbg.Error(StringTable.GetString2325(), e);
        }

        try
        {
            if (DrawingScale.NormalizeUserSymbolBlocks(db) > 0 && !core) ed.Regen();
            DrawingScale.EnsureToolingLayers(db);
        }
        catch (Exception e)
        {
            Dbg.Error(StringTable.GetString2326(), e);
        }

        CultureInfo culture = CultureInfo.GetCultureInfo(StringTable.StringAt333());
        // Lists positive groups that have fixtures but no start point, because no switch key names
        // them.
        List<int> unstarted = lums.Where(o => o.Group > 0 && !start.ContainsKey(o.Group)).Select(o => o.Group).Distinct().OrderBy(o => o).ToList();
        // Each chain is listed by its Roman group number, when positive, and its luminaire count.
        string chainsText = string.Join(StringTable.StringAt216(), jobs.Select(o =>
            (o.Group > 0 ? ControlGroups.Roman(o.Group) + StringTable.GetString1111() : StringTable.StringAt23()) + o.Luminaires.ToString() + StringTable.Text4730()));
        string text = $"{ctx.Title}{StringTable.GetString2327()}{jobs.Count}{StringTable.CachedString703()}{chainsText}{StringTable.GetString2328()}{StringTable.GetString2329()}{length.ToString(StringTable.GetString800(), culture)}{StringTable.GetString1845()}"
            + (boxesMade > 0 ? $"{StringTable.GetString2330()}{boxesMade}" : StringTable.StringAt23())
            + (placed > 0 ? $"{StringTable.GetString2331()}{placed}" : StringTable.StringAt23())
            + (erased > 0 ? $"{StringTable.GetString2332()}{erased}" : StringTable.StringAt23());
        if (unstarted.Count > 0)
            text = string.Concat(text, StringTable.GetString2333(), string.Join(StringTable.StringAt216(), unstarted.Select(ControlGroups.Roman)), StringTable.GetString2334());
        // Panel routes are rebuilt only when a chain mapped to a panel group found in some panel.
        // The report adds the maximum length when the panel is reached, or another text when it is
        // not. A failure is logged, and the routes are refreshed either way.
        if (circuit.HasValue)
        {
            int routeGroup = circuit.Value;
            if (panel is not null && vm is not null)
            {
                try
                {
                    GroupRouteResult? result = PlanRouteBuilder.BuildPanelRoutes(db, panel, vm.RouteSettings, vm.Receivers.Select(o => o.Model), null)
                        .FirstOrDefault(o => o.Item1.Id == routeGroup).Item2;
                    text += result is not null && result.PanelReached
                        ? string.Concat(StringTable.GetString2336(), result.LmaxM.ToString(StringTable.GetString800(), culture), StringTable.GetString2337())
                        : StringTable.GetString2335();
                }
                catch (Exception e)
                {
                    Dbg.Error(StringTable.GetString2338(), e);
                }
                PlanInsertCommands.RefreshRoutes(doc);
            }
        }
        if (missing > 0)
            text += missing != jobs.Count ? $"{StringTable.GetString2339()}{missing}" : StringTable.GetString2340();
        ed.WriteMessage(string.Concat(core ? StringTable.GetString2341() : StringTable.StringAt339(), text, StringTable.StringAt56()));
        return true;
    }

    /// <summary>
    /// Same room selection as Route, except that a console run reads layout and group count from
    /// the environment in ControlFromEnvironment.
    /// </summary>
    [CommandMethod("EL_LIGHT_CONTROL")]
    public void Control()
    {
        UnitAgreement.CheckActiveDocument();
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        if (ElrotiaPlugin.CoreConsole)
        {
            ControlFromEnvironment(doc);
            return;
        }
        if (ObvovioPalette.TakePendingObjectId(db) is { } one)
        {
            ControlRoom(doc, one);
            return;
        }
        int made = 0;
        while (true)
        {
            PromptPointResult pr;
            using (PaletteCommands.SuppressPalettes())
                pr = ed.GetPoint(new PromptPointOptions(made == 0 ? StringTable.GetString2342() : StringTable.GetString2306()) { AllowNone = true });
            if (pr.Status != PromptStatus.OK) break;
            if (RoomCommands.FindRoomIdAt(db, pr.Value) is not { } found)
            {
                Ask.Choice(StringTable.GetString2291(), StringTable.GetString2309(), new[] { StringTable.LookupString1326() });
                continue;
            }
            if (ControlRoom(doc, found)) made++;
        }
        ed.WriteMessage($"{StringTable.GetString2343()}{made}{StringTable.CachedString380()}");
    }

    /// <summary>
    /// Opens the control dialog with the fixture points in room coordinates, the saved control, the
    /// current groups and a guessed row axis. On OK it writes the chosen groups and control. A room
    /// with no switch is then offered switch placement; otherwise its issues are reported.
    /// </summary>
    private static bool ControlRoom(Document doc, ObjectId room)
    {
        Database db = doc.Database;
        LightingCommands.RoomContext? ctx = LightingCommands.BuildRoomContext(db, room);
        if (ctx is null) return false;
        List<LightFixture> lums = ReadFixtures(db, room, ctx.Frame);
        if (lums.Count == 0)
        {
            Ask.Choice(StringTable.GetString2291(), ctx.Title + StringTable.GetString2311(), new[] { StringTable.LookupString1326() });
            return false;
        }
        List<(double, double)> pts = lums.Select(o => (o.X, o.Y)).ToList();
        LightControlDialog dialog = new LightControlDialog(StringTable.GetString2344() + ctx.Title, ctx.Frame, pts, ctx.Light.Control,
            lums.Select(o => o.Group).ToArray(), GuessRowsAlongX(ctx.Light, pts));
        if (!ElrotiaPlugin.ShowAskDialog(dialog).GetValueOrDefault()) return false;
        int baked = ApplyControl(db, room, ctx.Light, lums, dialog.Control, dialog.Groups);
        doc.Editor.WriteMessage($"{StringTable.StringAt339()}{ctx.Title}{StringTable.GetString2345()}{dialog.Control.Groups}{StringTable.CachedString703()}{ControlGroups.Text(dialog.Control.Layout).ToLowerInvariant()}{StringTable.GetString2328()}{StringTable.GetString2346()}{ControlGroups.SwitchText(dialog.Control.Groups)}{StringTable.GetString2347()}{baked}");
        if (ReadSwitches(db, room.Handle.ToString()).Count == 0)
        {
            IReadOnlyList<int> keys = ControlGroups.SwitchKeys(dialog.Control.Groups);
            int? answer = Ask.Choice(StringTable.GetString2291(),
                ctx.Title + StringTable.GetString2348() + ControlGroups.SwitchText(dialog.Control.Groups) + StringTable.GetString2349(),
                new[] { StringTable.GetString2350(), StringTable.GetString2351() });
            if (answer == 0)
                PlaceSwitches(doc, keys.Count > 0 ? keys[0] : null, room);
        }
        else Report(doc.Editor, db, room, ctx.Title);
        return true;
    }

    /// <summary>
    /// Without a design or with no rows, rows count as along X. Otherwise along X wins when the
    /// along-X measure equals the design rows. Failing that, along Y is chosen only if its measure
    /// matches. Example: rows 3, along X 4, along Y 3 gives false; if neither matches, the result
    /// is true.
    /// </summary>
    private static bool GuessRowsAlongX(RoomLighting light, List<(double, double)> pts)
    {
        LightingDesign? design = light.Design;
        if (design is null || design.Rows <= 0) return true;
        if (ControlGroups.Size(pts, true).Item1 == design.Rows) return true;
        return ControlGroups.Size(pts, false).Item1 != design.Rows;
    }

    /// <summary>
    /// GroupAt treats positions beyond the groups array as 0, so a short array leaves the remaining
    /// fixtures unassigned. Separate emergency fixtures all get the single group SeparateGroup
    /// derives from the other fixtures' groups. The transaction commits before RebuildRouteDrawing,
    /// which reads the fixtures again.
    /// </summary>
    private static int ApplyControl(Database db, ObjectId room, RoomLighting light, List<LightFixture> lums, LightingControl control, int[] groups)
    {
        int GroupAt(int i) => i >= groups.Length ? 0 : groups[i];

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            int separatedGroup = ControlGroups.SeparateGroup(Enumerable.Range(0, lums.Count).Where(i => lums[i].Emergency != EmergencyKind.Separate).Select(GroupAt));
            for (int i = 0; i < lums.Count; i++)
                WriteGroupNumber(tr, lums[i].Id, lums[i].Emergency == EmergencyKind.Separate ? separatedGroup : GroupAt(i));
            light.Control = control;
            RoomCommands.SaveRoomLighting(tr, (Polyline)tr.GetObject(room, OpenMode.ForWrite), light);
            tr.Commit();
        }
        return RebuildRouteDrawing(db, room);
    }

    /// <summary>
    /// Reapplies a room's saved control after its fixtures change. With the Independent layout,
    /// manual groups are kept and only the marks are rebuilt; if no fixture has a group any more,
    /// the saved control is cleared. Other layouts recompute groups with Assign from the saved
    /// layout, count and axis. Any error is logged, not thrown.
    /// </summary>
    internal static void ReapplyControl(Database db, ObjectId room)
    {
        try
        {
            LightingCommands.RoomContext? ctx = LightingCommands.BuildRoomContext(db, room);
            if (ctx?.Light?.Control is not { } control) return;
            List<LightFixture> lums = ReadFixtures(db, room, ctx.Frame);
            if (control.Layout == ControlLayout.Independent)
            {
                if (lums.Any(o => o.Group > 0))
                {
                    RebuildRouteDrawing(db, room);
                    return;
                }
                ctx.Light.Control = null;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    RoomCommands.SaveRoomLighting(tr, (Polyline)tr.GetObject(room, OpenMode.ForWrite), ctx.Light);
                    tr.Commit();
                }
                RebuildRouteDrawing(db, room);
                return;
            }
            int[] groups = ControlGroups.Assign(lums.Select(o => (o.X, o.Y)).ToList(), control.Layout, control.Groups, control.RowsAlongX);
            ApplyControl(db, room, ctx.Light, lums, control, groups);
        }
        catch (Exception e)
        {
            Dbg.Error(StringTable.GetString2352(), e);
        }
    }

    /// <summary>
    /// Evacuation fixtures must not share a group with the working fixtures of their room: those
    /// that do (after a reapplied layout, for example) move to the group SeparateGroup derives from
    /// the working groups, and the marks are rebuilt. Returns the Roman numbers of the split groups.
    /// </summary>
    internal static List<string> Tidy(Database db, ObjectId room)
    {
        LightingCommands.RoomContext? ctx = LightingCommands.BuildRoomContext(db, room);
        if (ctx is null) return new List<string>();
        List<LightFixture> lums = ReadFixtures(db, room, ctx.Frame);
        HashSet<int> working = lums.Where(o => o.Emergency != EmergencyKind.Exit).Select(o => o.Group).ToHashSet();
        List<LightFixture> same = lums.Where(o => o.Emergency == EmergencyKind.Exit && o.Group > 0 && working.Contains(o.Group)).ToList();
        if (same.Count == 0) return new List<string>();
        int group = ControlGroups.SeparateGroup(working);
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (LightFixture o in same) WriteGroupNumber(tr, o.Id, group);
            tr.Commit();
        }
        RebuildRouteDrawing(db, room);
        return same.Select(o => o.Group).Distinct().OrderBy(o => o).Select(ControlGroups.Roman).ToList();
    }

    /// <summary>
    /// Fixtures come from LightingCommands.FindLuminaireBlocks for this room handle. Their X and Y
    /// are room-frame coordinates from the position scaled by mpu, while At keeps the drawing
    /// position.
    /// </summary>
    internal static List<LightFixture> ReadFixtures(Database db, ObjectId room, RoomFrame frame)
    {
        double mpu = PlanRouteBuilder.GetDrawingUnitScale(db);
        string handle = room.Handle.ToString();
        List<ObjectId> ids = LightingCommands.FindLuminaireBlocks(db, handle);
        List<LightFixture> res = new();
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        using (TransactionScopes.CreateCommitScope(tr))
        {
            foreach (ObjectId id in ids)
            {
                BlockReference br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                (double x, double y) = frame.ToRoom(br.Position.X * mpu, br.Position.Y * mpu);
                res.Add(new LightFixture(id, br.Position, x, y, ReadGroupNumber(br), handle, ReadEmergencyKind(br)));
            }
            tr.Commit();
            return res;
        }
    }

    /// <summary>
    /// Luminaire XData keeps the group as a short in entry 3. A missing or non-short entry gives 0.
    /// </summary>
    internal static int ReadGroupNumber(DBObject obj)
    {
        using ResultBuffer? rb = obj.GetXDataForApplication(StringTable.CachedString1737());
        TypedValue[]? d = rb?.AsArray();
        return d is { Length: > 3 } && d[3].Value is short g ? g : 0;
    }

    /// <summary>
    /// The emergency kind is entry 4 as a short. A missing entry gives the enum value 0.
    /// </summary>
    internal static EmergencyKind ReadEmergencyKind(DBObject obj)
    {
        using ResultBuffer? rb = obj.GetXDataForApplication(StringTable.CachedString1737());
        TypedValue[]? d = rb?.AsArray();
        return (EmergencyKind)(d is { Length: > 4 } && d[4].Value is short k ? k : 0);
    }

    /// <summary>
    /// Entry 1 of the luminaire XData is the room handle. A non-string entry gives null, as does
    /// missing XData.
    /// </summary>
    internal static string? ReadRoomHandle(DBObject obj)
    {
        using ResultBuffer? rb = obj.GetXDataForApplication(StringTable.CachedString1737());
        TypedValue[]? d = rb?.AsArray();
        return d is { Length: > 1 } ? d[1].Value as string : null;
    }

    internal static void WriteGroupNumber(Transaction tr, ObjectId id, int group)
    {
        WriteGroupAndEmergency(tr, id, group, null);
    }

    /// <summary>
    /// A null argument keeps the stored value, and a missing stored value becomes 0. Entries 0 to 2
    /// are copied unchanged and the list is rebuilt with exactly five entries, so anything after
    /// entry 4 is dropped. A block with fewer than three entries is left untouched.
    /// </summary>
    internal static void WriteGroupAndEmergency(Transaction tr, ObjectId id, int? group, EmergencyKind? emergency)
    {
        BlockReference br = (BlockReference)tr.GetObject(id, OpenMode.ForWrite);
        using ResultBuffer? rb = br.GetXDataForApplication(StringTable.CachedString1737());
        TypedValue[]? d = rb?.AsArray();
        if (d is null || d.Length <= 2) return;
        short g = group.HasValue ? (short)group.Value : d.Length > 3 && d[3].Value is short oldGroup ? oldGroup : (short)0;
        short e = emergency.HasValue ? (short)emergency.Value : d.Length > 4 && d[4].Value is short oldKind ? oldKind : (short)0;
        br.XData = new ResultBuffer(d[0], d[1], d[2], new TypedValue(1070, g), new TypedValue(1070, e));
    }

    /// <summary>
    /// Erases this room's marks, meaning every block or entity of the second DXF class tagged with
    /// the mark application and this room. It then draws emergency labels below emergency fixtures,
    /// group marks above the anchor fixtures, and key marks above keyed switches. It returns
    /// anchors plus positive keys; two anchors and one switch with keys [1, 0, 2] give 4.
    /// </summary>
    internal static int RebuildRouteDrawing(Database db, ObjectId room)
    {
        LightingCommands.RoomContext? ctx = LightingCommands.BuildRoomContext(db, room);
        if (ctx is null) return 0;
        List<LightFixture> lums = ReadFixtures(db, room, ctx.Frame);
        bool alongX = ctx.Light.Control?.RowsAlongX ?? true;
        List<(double, double)> pts = lums.Select(o => (o.X, o.Y)).ToList();
        List<int> groups = lums.Select(o => o.Group).ToList();
        // Anchors are fixture indices chosen by MarkAnchors. When no fixture has a group no anchor
        // is looked for.
        List<int> anchors = groups.Any(o => o > 0) ? ControlGroups.MarkAnchors(pts, groups, alongX) : new List<int>();
        string handle = room.Handle.ToString();
        List<LightSwitch> keyed = ReadSwitches(db, handle).Where(o => o.Keys.Any(k => k > 0)).ToList();
        List<LightFixture> emergency = lums.Where(o => o.Emergency != EmergencyKind.None).ToList();
        bool block = (anchors.Count > 0 || keyed.Count > 0) && BlockGeometry.EnsureSwitchBlocks(db);
        double paper = DrawingScale.ModelUnitsPerPaperMm(db);
        double ang = ctx.Frame.Angle;
        Vector3d up = new Vector3d(-Math.Sin(ang), Math.Cos(ang), 0);
        using Transaction tr = db.TransactionManager.StartTransaction();
        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

        // Inserts a mark block at paper / 100 scale with its visibility set to the Roman group, or
        // an MText of height 2.5 × paper when block is false. Either one is tagged with the room
        // so the next rebuild erases it.
        void PlaceSign(Point3d at, int group)
        {
            Entity mark;
            if (block)
            {
                ObjectId b = BlockLibrary.Insert(tr, db, ms, StringTable.GetString2400(), at, paper / 100.0, ang, null, 0, 0);
                BlockLibrary.SetVisibility(tr, b, ControlGroups.Roman(group));
                mark = (Entity)tr.GetObject(b, OpenMode.ForWrite);
            }
            else
            {
                MText m = new MText();
                m.SetDatabaseDefaults(db);
                m.Contents = ControlGroups.Roman(group);
                m.TextHeight = 2.5 * paper;
                m.TextStyleId = DrawingStandard.EnsureTextStyle(tr, db);
                m.Attachment = AttachmentPoint.BottomCenter;
                m.Location = at;
                m.Rotation = ang;
                ms.AppendEntity(m);
                tr.AddNewlyCreatedDBObject(m, true);
                mark = m;
            }
            mark.Layer = StringTable.GetString2354();
            mark.XData = new ResultBuffer(new TypedValue(1001, StringTable.GetString1989()), new TypedValue(1000, handle));
        }

        // Returns the largest distance any corner of the block extents reaches along dir from the
        // insertion point, or 0 when the extents are unavailable. Example: corners at ±5, ±3
        // around the position with dir up give 3.
        static double Reach(BlockReference br, Vector3d dir)
        {
            double reach = 0;
            if (BlockGeometry.GetExtents(br) is { } ext)
            {
                Point3d[] corners = { ext.MinPoint, ext.MaxPoint, new Point3d(ext.MinPoint.X, ext.MaxPoint.Y, 0), new Point3d(ext.MaxPoint.X, ext.MinPoint.Y, 0) };
                foreach (Point3d c in corners) reach = Math.Max(reach, (c - br.Position).DotProduct(dir));
            }
            return reach;
        }

        foreach (ObjectId id in ms)
        {
            string dxf = id.ObjectClass.DxfName;
            if (dxf != StringTable.CachedString592() && dxf != StringTable.GetString2353()) continue;
            Entity e = (Entity)tr.GetObject(id, OpenMode.ForRead);
            using ResultBuffer? rb = e.GetXDataForApplication(StringTable.GetString1989());
            TypedValue[]? d = rb?.AsArray();
            if (d is not null && d.Length > 1 && d[1].Value as string == handle)
            {
                e.UpgradeOpen();
                e.Erase();
            }
        }
        // Layers and the mark application are only prepared when at least one mark will be drawn.
        if (anchors.Count > 0 || keyed.Count > 0 || emergency.Count > 0)
        {
            RoomCommands.EnsureLayer(tr, db, StringTable.GetString2354(), 7, true);
            DrawingScale.RegisterApp(tr, db, StringTable.GetString1989());
            Vector3d down = -up;
            foreach (LightFixture fixture in emergency)
            {
                BlockReference br = (BlockReference)tr.GetObject(fixture.Id, OpenMode.ForRead);
                double reach = Reach(br, down);
                MText label = new MText();
                label.SetDatabaseDefaults(db);
                label.Contents = StringTable.LookupString1147();
                label.TextHeight = 2.5 * paper;
                label.TextStyleId = DrawingStandard.EnsureTextStyle(tr, db);
                label.Attachment = AttachmentPoint.TopCenter;
                // The label sits 0.8 × paper below the lowest point of the fixture along the
                // room's down direction, using top-centre attachment.
                label.Location = br.Position + down * (reach + 0.8 * paper);
                label.Rotation = ang;
                ms.AppendEntity(label);
                tr.AddNewlyCreatedDBObject(label, true);
                label.Layer = StringTable.GetString2354();
                label.XData = new ResultBuffer(new TypedValue(1001, StringTable.GetString1989()), new TypedValue(1000, handle));
            }
            foreach (int index in anchors)
            {
                BlockReference br = (BlockReference)tr.GetObject(lums[index].Id, OpenMode.ForRead);
                double reach = Reach(br, up);
                // Group marks go 0.8 × paper above the highest point of the anchor fixture along
                // the room's up direction.
                PlaceSign(br.Position + up * (reach + 0.8 * paper), lums[index].Group);
            }
            Vector3d across = new Vector3d(Math.Cos(ang), Math.Sin(ang), 0);
            foreach (LightSwitch sw in keyed)
            {
                List<int> keys = sw.Keys.Where(k => k > 0).ToList();
                Vector3d swUp = new Vector3d(-Math.Sin(sw.Rotation), Math.Cos(sw.Rotation), 0);
                // Key marks start 7.5 × paper along the switch's own rotated Y axis, so they
                // follow the switch rotation rather than the room angle.
                Point3d origin = sw.At + swUp * (7.5 * paper);
                for (int i = 0; i < keys.Count; i++)
                    PlaceSign(origin + across * ((i - (keys.Count - 1) / 2.0) * 5.6 * paper), keys[i]);
            }
        }
        tr.Commit();
        return anchors.Count + keyed.Sum(o => o.Keys.Count(k => k > 0));
    }

    /// <summary>
    /// Sets one group on the selected fixtures. Fixtures whose XData has no room are ignored. Every
    /// room touched switches to the Independent layout, its group count becomes the number of
    /// distinct positive groups with a minimum of 1, and its marks are rebuilt.
    /// </summary>
    [CommandMethod("EL_LIGHT_GROUP", CommandFlags.UsePickSet | CommandFlags.Redraw)]
    public void SetGroup()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        PromptSelectionResult psr = ed.SelectImplied();
        if (psr.Status != PromptStatus.OK || psr.Value.Count == 0)
        {
            using (PaletteCommands.SuppressPalettes()) psr = ed.GetSelection(
                new PromptSelectionOptions { MessageForAdding = StringTable.GetString2355() },
                new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, StringTable.CachedString592()) }));
        }
        if (psr.Status != PromptStatus.OK) return;
        List<(ObjectId Id, string Room)> picked = new();
        using (OpenCloseTransaction otr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(otr))
        {
            foreach (ObjectId id in psr.Value.GetObjectIds())
            {
                if (otr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                string? room = ReadRoomHandle(br);
                if (room is null || room.Length == 0) continue;
                picked.Add((id, room));
            }
            otr.Commit();
        }
        if (picked.Count == 0)
        {
            Ask.Choice(StringTable.GetString2291(), StringTable.GetString2356(), new[] { StringTable.LookupString1326() });
            return;
        }
        string[] options = Enumerable.Range(1, 7).Select(ControlGroups.Roman).Append(StringTable.GetString2299()).ToArray();
        if (Ask.Choice(StringTable.CachedString1791(), $"{StringTable.GetString2357()}{picked.Count}{StringTable.GetString2358()}", options) is not { } choice) return;
        // Choices 0 to 6 map to groups 1 to 7; the last option, index 7, maps to 0.
        int n = choice < 7 ? choice + 1 : 0;
        List<ObjectId> rooms = new();
        using (Transaction t = db.TransactionManager.StartTransaction())
        {
            foreach ((ObjectId id, string _) in picked)
                WriteGroupNumber(t, id, n);
            foreach (string room in picked.Select(o => o.Room).Distinct())
            {
                // Room handles are hexadecimal strings. Rooms that no longer resolve, are erased
                // or are not polylines are skipped, though their fixtures still receive the new
                // group.
                if (!db.TryGetObjectId(new Handle(Convert.ToInt64(room, 16)), out ObjectId pl) || pl.IsErased) continue;
                if (t.GetObject(pl, OpenMode.ForRead) is not Polyline plr) continue;
                rooms.Add(pl);
                RoomLighting light = RoomCommands.LoadRoomLighting(t, plr) ?? new RoomLighting();
                light.Control ??= new LightingControl();
                light.Control.Layout = ControlLayout.Independent;
                plr.UpgradeOpen();
                RoomCommands.SaveRoomLighting(t, plr, light);
            }
            t.Commit();
        }
        int rebuilt = 0;
        foreach (ObjectId room in rooms)
        {
            // The context is built again after the commit, so the count of groups sees the new
            // fixture numbers.
            if (LightingCommands.BuildRoomContext(db, room) is { } ctx && ctx.Light is { Control: { } c })
            {
                c.Groups = Math.Max(1, ReadFixtures(db, room, ctx.Frame).Where(o => o.Group > 0).Select(o => o.Group).Distinct().Count());
                using Transaction t = db.TransactionManager.StartTransaction();
                RoomCommands.SaveRoomLighting(t, (Polyline)t.GetObject(room, OpenMode.ForWrite), ctx.Light);
                t.Commit();
            }
            rebuilt += RebuildRouteDrawing(db, room);
        }
        ed.SetImpliedSelection(Array.Empty<ObjectId>());
        ed.WriteMessage($"{StringTable.GetString2359()}{picked.Count}{StringTable.LookupString1428()}{(n > 0 ? StringTable.GetString2361() + ControlGroups.Roman(n) : StringTable.GetString2360())}{StringTable.GetString2347()}{rebuilt}{StringTable.CachedString380()}");
    }

    /// <summary>
    /// Console counterpart of the control dialog. One environment variable gives "Layout|count",
    /// with the layout parsed by enum name, and another gives the point "x;y". Groups come from
    /// Assign with the guessed row axis, and the saved group count is the highest assigned group,
    /// at least 1. The console output lists the fixture groups read back after writing.
    /// </summary>
    private static void ControlFromEnvironment(Document doc)
    {
        Database db = doc.Database;
        Editor ed = doc.Editor;
        string[] parts = (Environment.GetEnvironmentVariable(StringTable.GetString2362()) ?? StringTable.StringAt23()).Split('|');
        if (parts.Length < 2 || !Enum.TryParse(parts[0], out ControlLayout layout) || !int.TryParse(parts[1], out int count)
            || Environment.GetEnvironmentVariable(StringTable.GetString2304()) is not string at)
        {
            ed.WriteMessage(StringTable.GetString2363());
            return;
        }
        string[] xy = at.Split(';');
        if (xy.Length < 2)
        {
            ed.WriteMessage(StringTable.GetString2305());
            return;
        }
        CultureInfo inv = CultureInfo.InvariantCulture;
        Point3d point = new Point3d(double.Parse(xy[0], inv), double.Parse(xy[1], inv), 0);
        LightingCommands.RoomContext? ctx = null;
        if (RoomCommands.FindRoomIdAt(db, point) is not { } room || (ctx = LightingCommands.BuildRoomContext(db, room)) is null)
        {
            ed.WriteMessage(StringTable.GetString2305());
            return;
        }
        List<LightFixture> lums = ReadFixtures(db, room, ctx.Frame);
        List<(double, double)> pts = lums.Select(o => (o.X, o.Y)).ToList();
        bool alongX = GuessRowsAlongX(ctx.Light, pts);
        int[] groups = ControlGroups.Assign(pts, layout, count, alongX);
        // An empty group array gives 0, since Max would throw on an empty sequence.
        int maxGroup = groups.Length == 0 ? 0 : groups.Max();
        int rebuilt = ApplyControl(db, room, ctx.Light, lums, new LightingControl { Layout = layout, Groups = Math.Max(1, maxGroup), RowsAlongX = alongX }, groups);
        List<LightFixture> after = ReadFixtures(db, room, ctx.Frame);
        ed.WriteMessage($"{StringTable.GetString2364()}{lums.Count}{StringTable.GetString2365()}{maxGroup}{StringTable.GetString2366()}{rebuilt}{StringTable.GetString2367()}{BlockGeometry.EnsureSwitchBlocks(db)}{StringTable.StringAt46()}{StringTable.GetString2368()}{string.Join(StringTable.StringAt23(), after.Select(o => o.Group))}{StringTable.GetString2369()}{LightingCommands.BuildRoomContext(db, room)?.Light.Control?.Layout}");
    }

    /// <summary>
    /// Places switch blocks. Nothing is placed when BlockGeometry.EnsureSwitchBlocks(db) is false. A console run
    /// reads "state|x;y|angleDeg" from the environment, inserts one switch and prints its room
    /// binding, keys and issues. Interactive runs go to PlaceSwitches.
    /// </summary>
    [CommandMethod("EL_SWITCH")]
    public void Switch()
    {
        UnitAgreement.CheckActiveDocument();
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        if (!BlockGeometry.EnsureSwitchBlocks(db))
        {
            if (ElrotiaPlugin.CoreConsole)
            {
                ed.WriteMessage(StringTable.GetString2370());
                return;
            }
            Ask.Choice(StringTable.GetString2371(), StringTable.GetString2372(), new[] { StringTable.LookupString1326() });
            return;
        }
        DrawingScale.EnsureToolingLayers(db);
        double scale = DrawingScale.ModelUnitsPerPaperMm(db);
        if (ElrotiaPlugin.CoreConsole)
        {
            string[] parts = (Environment.GetEnvironmentVariable(StringTable.GetString2373()) ?? StringTable.StringAt23()).Split('|');
            if (parts.Length < 2 || parts[1].Split(';').Length < 2)
            {
                ed.WriteMessage(StringTable.GetString2374());
                return;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            string[] xy = parts[1].Split(';');
            (ObjectId switchId, ObjectId? room, int[] keys) = InsertSwitch(db, new Point3d(double.Parse(xy[0], inv), double.Parse(xy[1], inv), 0), scale,
                parts.Length > 2 ? double.Parse(parts[2], inv) * Math.PI / 180.0 : 0, parts[0]);
            using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
            using IDisposable scope = TransactionScopes.CreateCommitScope(tr);
            string issues = room.HasValue ? string.Join(StringTable.CachedString518(), GetRoomIssues(db, room.Value)) : StringTable.StringAt23();
            ed.WriteMessage($"{StringTable.GetString2375()}{BlockGeometry.NameAndState((BlockReference)tr.GetObject(switchId, OpenMode.ForRead))}{StringTable.GetString2376()}{(room.HasValue ? StringTable.GetString2377() : StringTable.StringAt156())}{StringTable.StringAt46()}{StringTable.GetString2378()}{string.Join(StringTable.StringAt142(), keys)}{StringTable.GetString2379()}{issues}");
            tr.Commit();
            return;
        }
        PlaceSwitches(doc, null, null);
    }

    /// <summary>
    /// Returns whether any fixture has a group, the groups that no switch controls yet according to
    /// ControlGroups.FreeGroups, the number of bound switches and the room title. Returns null when
    /// the room has no context.
    /// </summary>
    private static (bool HasGroups, List<int> FreeGroups, int Switches, string Title)? SwitchContext(Database db, ObjectId room)
    {
        LightingCommands.RoomContext? ctx = LightingCommands.BuildRoomContext(db, room);
        if (ctx is null) return null;
        List<int> groups = ReadFixtures(db, room, ctx.Frame).Select(o => o.Group).ToList();
        List<LightSwitch> switches = ReadSwitches(db, room.Handle.ToString());
        return (groups.Any(o => o > 0),
            ControlGroups.FreeGroups(groups, switches.Select(o => ((IReadOnlyList<int>)o.Keys, o.TwoWay)).ToList()),
            switches.Count, ctx.Title);
    }

    /// <summary>
    /// Erases every switch bound to the room by handle, then rebuilds the marks so their key marks
    /// disappear too.
    /// </summary>
    private static void RemoveSwitches(Database db, ObjectId room)
    {
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (LightSwitch sw in ReadSwitches(db, room.Handle.ToString()))
                tr.GetObject(sw.Id, OpenMode.ForWrite).Erase();
            tr.Commit();
        }
        RebuildRouteDrawing(db, room);
    }

    /// <summary>
    /// Asks for a switch type, then places switches at picked points until cancelled. For a switch
    /// that is not two-way near a room with groups: a fully covered room offers to remove its
    /// switches, and a switch with more keys than free groups offers a smaller state. Placement
    /// stops once the target room has no free group left. Each room that received a switch is
    /// reported at the end.
    /// </summary>
    private static int PlaceSwitches(Document doc, int? kind, ObjectId? room = null)
    {
        Editor ed = doc.Editor;
        Database db = doc.Database;
        double scale = DrawingScale.ModelUnitsPerPaperMm(db);
        string? hint = null;
        // The hint is shown only when the room already has groups and some of them are still free.
        if (room.HasValue && SwitchContext(db, room.Value) is { } start && start.HasGroups && start.FreeGroups is { Count: > 0 })
            hint = $"{start.Title}{StringTable.GetString2380()}{start.FreeGroups.Count}{StringTable.GetString2381()}{ControlGroups.NeedText(start.FreeGroups.Count)}{StringTable.StringAt196()}";
        SwitchDialog dialog = new SwitchDialog(kind, hint);
        if (!ElrotiaPlugin.ShowAskDialog(dialog).GetValueOrDefault()) return 0;
        MainViewModel? vm = PaletteCommands.CurrentVm;
        RouteSettings settings = vm is not null && vm.HasActiveProject
            ? vm.RouteSettings
            : new RouteSettings(2, 1.5, 0.5, 3, 1.5, 0, 0.2, 0.4, 0.6, 0.15, 0.3, 0.3, 1, 1.5, 2, 10, true);
        DrawingScale.WallSnapResult snap = DrawingScale.WallSnapResult.Create(db, settings);
        SymbolWallRule rule = new SymbolWallRule(WallSnapKind.Wall, SwitchSymbol.BackDepthMm(dialog.Kind));
        double rotation = 0;
        int placed = 0;
        HashSet<ObjectId> touched = new();
        using (PaletteCommands.SuppressPalettes())
        {
            while (true)
            {
                DrawingScale.PlacementResult pick = DrawingScale.DragSymbol(ed, db, StringTable.GetString2382(), scale / 100.0, ref rotation,
                    string.Concat(StringTable.GetString2383(), dialog.State, StringTable.CachedString637()), snap, rule);
                if (pick.Status != PromptStatus.OK) break;
                string state = dialog.State;
                ObjectId? target = null;
                // Two-way switches skip the free-group checks and get their keys from InsertSwitch
                // only.
                if (!SwitchSymbol.IsTwoWay(state) && RoomNearby(db, pick.Point, pick.Rotation, scale) is { } near
                    && SwitchContext(db, near) is { } info && info.HasGroups)
                {
                    target = near;
                    if (info.FreeGroups.Count == 0)
                    {
                        int? answer = Ask.Choice(StringTable.GetString2371(), $"{info.Title}{StringTable.GetString2384()}{info.Switches}{StringTable.GetString2385()}",
                            new[] { StringTable.GetString2386(), StringTable.CachedString389() });
                        if (answer != 0) break;
                        RemoveSwitches(db, near);
                        // Reads the room again after removal. If that fails, the earlier info is
                        // kept.
                        info = SwitchContext(db, near).GetValueOrDefault(info);
                    }
                    int keyCount = SwitchSymbol.KeyCount(state);
                    // Example: a three-key state with two free groups offers the state built for
                    // two keys; accepting places that smaller state.
                    if (keyCount > info.FreeGroups.Count && info.FreeGroups.Count > 0)
                    {
                        string smaller = SwitchSymbol.State(dialog.Kind, info.FreeGroups.Count, dialog.Surface, dialog.Ip44);
                        string free = info.FreeGroups.Count != 1
                            ? $"{StringTable.GetString2387()}{info.FreeGroups.Count}{StringTable.CachedString703()}{string.Join(StringTable.StringAt216(), info.FreeGroups.Select(ControlGroups.Roman))}{StringTable.StringAt364()}"
                            : string.Concat(StringTable.GetString2388(), ControlGroups.Roman(info.FreeGroups[0]), StringTable.StringAt364());
                        int? answer = Ask.Choice(StringTable.GetString2371(), $"{info.Title}{StringTable.GetString2389()}{free}{StringTable.GetString2390()}{keyCount}{StringTable.GetString2391()}",
                            new[] { string.Concat(StringTable.GetString2392(), smaller, StringTable.CachedString637()), StringTable.CachedString389() });
                        if (answer != 0) break;
                        state = smaller;
                    }
                }
                (ObjectId _, ObjectId? swRoom, int[] keys) = InsertSwitch(db, pick.Point, scale, pick.Rotation, state);
                if (swRoom.HasValue) touched.Add(swRoom.Value);
                ed.WriteMessage(keys.Any(k => k > 0)
                    ? string.Concat(StringTable.GetString2395(), string.Join(StringTable.StringAt216(), keys.Select(k => k <= 0 ? StringTable.GetString799() : ControlGroups.Roman(k))))
                    : !swRoom.HasValue ? StringTable.GetString2394() : StringTable.GetString2393());
                placed++;
                // Only the room chosen before insertion is checked, so placing into a room found
                // only by InsertSwitch never ends the loop early.
                if (target.HasValue && SwitchContext(db, target.Value) is { } after && after.FreeGroups is { Count: 0 })
                {
                    ed.WriteMessage(string.Concat(StringTable.StringAt339(), after.Title, StringTable.GetString2396()));
                    break;
                }
            }
        }
        ed.WriteMessage($"{StringTable.GetString2397()}{placed}{StringTable.GetString2398()}{dialog.State}{StringTable.GetString2399()}");
        foreach (ObjectId id in touched)
        {
            LightingCommands.RoomContext? ctx = LightingCommands.BuildRoomContext(db, id);
            if (ctx is not null) Report(ed, db, id, ctx.Title);
        }
        return placed;
    }

    /// <summary>
    /// Keys come from ControlGroups.KeysFor, given the room's fixture groups and its existing
    /// switches, before the new block exists, so the new switch is not counted against itself.
    /// Without a room all keys stay 0 and the room field stores the StringAt23 value. Marks are
    /// rebuilt only when some key was assigned.
    /// </summary>
    private static (ObjectId Switch, ObjectId? Room, int[] Keys) InsertSwitch(Database db, Point3d at, double scale, double rotation, string state)
    {
        ObjectId? room = RoomNearby(db, at, rotation, scale);
        int keyCount = SwitchSymbol.KeyCount(state);
        int[] keys = new int[keyCount];
        if (room.HasValue && LightingCommands.BuildRoomContext(db, room.Value) is { } ctx)
        {
            IEnumerable<int> groups = ReadFixtures(db, room.Value, ctx.Frame).Select(o => o.Group);
            List<(IReadOnlyList<int>, bool)> existing = ReadSwitches(db, room.Value.Handle.ToString()).Select(o => ((IReadOnlyList<int>)o.Keys, o.TwoWay)).ToList();
            keys = ControlGroups.KeysFor(groups, existing, keyCount, SwitchSymbol.IsTwoWay(state));
        }
        ObjectId switchId;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            DrawingScale.RegisterApp(tr, db, StringTable.GetString2283());
            switchId = BlockLibrary.Insert(tr, db, ms, StringTable.GetString2382(), at, scale / 100.0, rotation, null, 0, 0);
            BlockLibrary.SetVisibility(tr, switchId, state);
            ((BlockReference)tr.GetObject(switchId, OpenMode.ForWrite)).Layer = StringTable.LookupString1366();
            Retag(tr, switchId, state, room?.Handle.ToString() ?? StringTable.StringAt23(), keys);
            tr.Commit();
        }
        if (room.HasValue && keys.Any(k => k > 0)) RebuildRouteDrawing(db, room.Value);
        return (switchId, room, keys);
    }

    // The forms the plan, palette, tray and 3D code call these helpers by.
    internal static Dictionary<string, RoomLightingSummary> Read(Database db) => BuildRoomSummaries(db);
    internal static List<string> CollectWarnings(Database db) => RunLightControlCheck(db);
    internal static bool IsLightControlDevice(DBObject obj) => HasRouteXData(obj);
    internal static string? ReadSwitchLink(DBObject obj) => ReadRoomHandle(obj);
    internal static int ReadLineNumber(DBObject obj) => ReadGroupNumber(obj);
    internal static double GetWallOffset(Database db, double factor) => ScaledWallOffset(db, factor);

    /// <summary>
    /// X and Y are room-frame coordinates scaled by mpu; At is the block position in drawing units.
    /// </summary>
    internal sealed record LightFixture(ObjectId Id, Point3d At, double X, double Y, int Group, string Room, EmergencyKind Emergency = EmergencyKind.None);

    internal sealed record LightSwitch(ObjectId Id, Point3d At, double Rotation, string State, string Room, int[] Keys)
    {
        public bool TwoWay => SwitchSymbol.IsTwoWay(State);
    }

    /// <summary>
    /// Groups counts distinct positive fixture groups, Switches the bound switches, and Lines the
    /// distinct groups among route polylines. The StringAt23 bucket uses only Switches and
    /// SwitchStates.
    /// </summary>
    internal sealed record RoomLightingSummary(int Groups, int Switches, int Lines, List<string> Issues)
    {
        public string Text
        {
            get
            {
                // Empty when the room has no group, no switch and no emergency fixture. Otherwise
                // the groups and switches text is followed by the line count and then the
                // emergency total, each only when positive; BuiltIn 1 and Separate 1 give 2.
                if (Groups == 0 && Switches == 0 && BuiltIn + Separate == 0) return StringTable.StringAt23();
                string text = $"{Groups}{StringTable.Text4718()}{Switches}{StringTable.Text4719()}";
                string lines = Lines <= 0 ? StringTable.StringAt23() : $"{StringTable.Text4720()}{Lines}";
                string emergency = BuiltIn + Separate <= 0 ? StringTable.StringAt23() : $"{StringTable.Text4721()}{BuiltIn + Separate}";
                return text + lines + emergency;
            }
        }

        public int BuiltIn { get; init; }
        public int Separate { get; init; }
        public IReadOnlyList<int> LuminaireGroups { get; init; } = Array.Empty<int>();
        public IReadOnlyList<string> SwitchStates { get; init; } = Array.Empty<string>();
    }
}
