/*
 * Provides two AutoCAD diagnostic commands that print routing state to the command line.
 * EL_DIAG_ROOMS walks model space and keeps polylines on one room layer whose room data reads
 * back, then prints each room's fields and the widths of its openings. EL_DIAG_AUTOROUTE reads a
 * mode string and picks one of three branches. One branch lists tagged block references and
 * box-linked curves, then reports every group route of the active panel from a plan snapshot.
 * Another moves vertex 1 of the first cable polyline that has at least three vertices, and any
 * other mode inserts the active panel and its receivers at points read from environment variables.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AcadPropertyBridge;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Resources;

namespace Elrotia.AcadPlugin;

public partial class DiagnosticsCommands
{
    /// <summary>Prints passability plus openings for every room polyline in model space.</summary>
    [CommandMethod("EL_DIAG_ROOMS")]
    public void DiagRooms()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        var ed = doc.Editor;
        var mpu = PlanRouteBuilder.GetDrawingUnitScale(db);
        var inv = CultureInfo.InvariantCulture;
        // An open-close transaction is enough here because this command only reads and never
        // upgrades an object.
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var oid in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                // The DXF class name is checked before GetObject, so entities of other classes are
                // never opened. The pattern check that follows still confirms the object is a
                // Polyline.
                if (oid.ObjectClass.DxfName != StringTable.GetString1042())
                    continue;
                if (tr.GetObject(oid, OpenMode.ForRead) is not Polyline poly)
                    continue;
                if (poly.Layer != StringTable.GetString898())
                    continue;
                var e = RoomCommands.ReadRoom(poly, db);
                // A null result from ReadRoom means the polyline carries no readable room data, so
                // it prints nothing.
                if (e is null) continue;
                var ops = RoomCommands.ReadOpenings(poly);
                // There are three cases: a null list prints a fixed text, and an empty list prints
                // "0" plus a fixed suffix. Otherwise the count is printed, then each opening width
                // as the distance from A to B in invariant culture; two openings of 900 and 1200
                // give "2", a separator, then 900 and 1200 joined.
                var opsText = ops is not { } list ? StringTable.GetString1043()
                    : $"{list.Count}" + (list.Count == 0 ? StringTable.StringAt23() : StringTable.GetString902() + string.Join(StringTable.CachedString518(), list.Select(o => o.A.DistanceTo(o.B).ToString(inv))));
                ed.WriteMessage($"{StringTable.GetString1044()}{e.Number}{StringTable.CachedString643()}{e.Name}{StringTable.GetString1045()}{e.Category ?? StringTable.GetString799()}{StringTable.GetString1046()}{(e.IsPassage ? StringTable.CachedString513() : StringTable.CachedString515())}" +
                    $"{(e.Passage is null ? StringTable.GetString1048() : StringTable.GetString1047())}" +
                    $"{StringTable.GetString1049()}{opsText}");
            }
            tr.Commit();
            ed.WriteMessage(StringTable.StringAt56());
        }
    }

    /// <summary>Depending on the entered mode, dumps routing blocks and routed curves with group route reports,
    /// shifts a vertex of one cable polyline, or places the active panel and its receivers at test points.</summary>
    [CommandMethod("EL_DIAG_AUTOROUTE")]
    public void DiagAutoRoute()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        var ed = doc.Editor;
        var inv = CultureInfo.InvariantCulture;
        var pr = ed.GetString(StringTable.GetString1018());
        // If the prompt is cancelled or fails, a fixed default mode string is used, so the command
        // still runs one of the branches.
        var typeFilter = pr.Status == PromptStatus.OK ? pr.StringResult : StringTable.GetString1019();

        // Expects "x,y" in invariant culture and sets Z to 0, so "1500,-200" gives (1500,-200,0).
        // Parts after the second are ignored, and fewer than two parts or a non-number throws.
        Point3d ParsePoint(string text)
        {
            var parts = text.Split(',');
            return new Point3d(double.Parse(parts[0], inv), double.Parse(parts[1], inv), 0);
        }

        if (typeFilter == StringTable.GetString876())
        {
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var mS = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (var oid in mS)
                {
                    var obj = tr.GetObject(oid, OpenMode.ForRead);
                    // Only block references that return integer XData are listed. Their extents
                    // are printed when GetExtents gives a value, and a fixed text is printed
                    // otherwise.
                    if (obj is BlockReference br && PlanReader.ReadIntXData(br) is int)
                    {
                        ed.WriteMessage($"{StringTable.GetString1020()}{br.Position.X.ToString(StringTable.StringAt335())}{StringTable.CachedString502()}{br.Position.Y.ToString(StringTable.StringAt335())}{StringTable.StringAt364()}" +
                            (BlockGeometry.GetExtents(br) is { } b
                                ? $"{StringTable.GetString1022()}{b.MinPoint.X.ToString(StringTable.StringAt335())}{StringTable.CachedString502()}{b.MinPoint.Y.ToString(StringTable.StringAt335())}" +
                                  $"{StringTable.GetString844()}{b.MaxPoint.X.ToString(StringTable.StringAt335())}{StringTable.CachedString502()}{b.MaxPoint.Y.ToString(StringTable.StringAt335())}{StringTable.StringAt364()}"
                                : StringTable.GetString1021()));
                    }
                    else if (obj is Curve c && RouteCommands.ReadBoxIds(c).ToList() is { } rids && rids.Count > 0)
                    {
                        // A curve is put in one of three kinds: no cable data, cable data that is
                        // pinned or changed, or plain cable data.
                        var kind = GroupAutoRouteCommands.ReadCableData(c) is null
                            ? StringTable.GetString1025()
                            : GroupAutoRouteCommands.IsPinnedOrChanged(c) ? StringTable.GetString1024() : StringTable.GetString1023();
                        // Vertex coordinates are rounded to whole drawing units for the dump.
                        var pts = string.Join(StringTable.StringAt46(), PlanRouteBuilder.EnumerateCurvePoints(c).Select(p => $"{p.X:F0},{p.Y:F0}"));
                        ed.WriteMessage($"{StringTable.GetString1026()}{c.Handle}{StringTable.GetString1027()}{string.Join(StringTable.StringAt142(), rids)}{StringTable.StringAt46()}{kind}" +
                            $"{(GroupAutoRouteCommands.ReadCableData(c)?.Check == true ? StringTable.GetString1028() : StringTable.StringAt23())}" +
                            $"{StringTable.GetString902()}{pts}");
                    }
                }
                tr.Commit();
            }

            // The snapshot is captured after the listing transaction is committed. A null snapshot
            // or a missing active panel skips the group reports but still prints the closing
            // message.
            var snapshot = PlanSnapshot.Capture(ed);
            if (snapshot is not null)
            {
                // FindActivePanel takes a Project, so the snapshot panels are wrapped in a
                // temporary one.
                var panel = ProjectService.FindActivePanel(new Project { Panels = snapshot.Panels.ToList() });
                if (panel is not null)
                {
                    foreach (var g in panel.Groups.OrderBy(x => x.GroupNumber))
                    {
                        ed.WriteMessage($"{StringTable.GetString1029()}{g.GroupNumber}{StringTable.GetString865()}");
                        GroupAutoRouteCommands.ReportGroupRoute(ed, db, panel, g, snapshot);
                    }
                }
            }
            ed.WriteMessage(StringTable.StringAt56());
            return;
        }

        if (typeFilter == StringTable.GetString1030())
        {
            // This is a full transaction because the branch edits a polyline, and the using
            // declaration disposes it when the method returns.
            using var tr = db.TransactionManager.StartTransaction();
            var mS = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (var oid in mS)
            {
                if (tr.GetObject(oid, OpenMode.ForRead) is not Polyline pl) continue;
                if (GroupAutoRouteCommands.ReadCableData(pl) is null) continue;
                // At least three vertices keeps vertex 1 in the interior, so neither end of the
                // cable moves.
                if (pl.NumberOfVertices < 3) continue;
                pl.UpgradeOpen();
                var p1 = pl.GetPoint2dAt(1);
                // The point is shifted 300 drawing units along X only; (1000,500) becomes
                // (1300,500). The loop breaks after the first edited polyline.
                pl.SetPointAt(1, new Point2d(p1.X + 300, p1.Y));
                ed.WriteMessage($"{StringTable.GetString1031()}{pl.Handle}{StringTable.GetString1032()}");
                break;
            }
            tr.Commit();
            return;
        }

        var planSnapshot = PlanSnapshot.Capture(ed);
        if (planSnapshot is null) return;
        var activePanel = ProjectService.FindActivePanel(new Project { Panels = planSnapshot.Panels.ToList() });

        // The same environment variable is read twice. If it equals a fixed token, all groups are
        // taken; otherwise it is parsed as a group number, and a failed parse leaves wantGroup at
        // 0.
        var allGroups = System.Environment.GetEnvironmentVariable(StringTable.GetString1033()) == StringTable.GetString1034();
        int.TryParse(System.Environment.GetEnvironmentVariable(StringTable.GetString1033()), out var wantGroup);
        // In single-group mode Take(1) keeps only the first group with the matching number, so a
        // value of "3" selects group 3 alone.
        var gs = activePanel?.Groups.OrderBy(g => g.GroupNumber).Where(g => allGroups || g.GroupNumber == wantGroup).Take(allGroups ? int.MaxValue : 1).ToList() ?? new List<PanelGroup>();
        // The command returns before any insertion when there is no active panel or no group
        // matches.
        if (activePanel is null || gs.Count == 0) { ed.WriteMessage(StringTable.GetString1035()); return; }

        var scale = DrawingScale.PaperScale(db);
        // The tooling layers are ensured before the panel and receivers are inserted, and both are
        // inserted with rotation 0.
        DrawingScale.EnsureToolingLayers(db);
        DrawingScale.InsertPanel(db, activePanel, ParsePoint(System.Environment.GetEnvironmentVariable(StringTable.GetString1036()) ?? StringTable.GetString1037()), scale, 0d);

        // Receiver points come as a '|'-separated list of "x,y" entries, and empty entries are
        // dropped. When the variable is unset, the list is built from a fixed fallback string.
        var names = (System.Environment.GetEnvironmentVariable(StringTable.GetString1038()) ?? StringTable.StringAt23()).Split(new char[]{'|'}, System.StringSplitOptions.RemoveEmptyEntries);
        // idx is shared across all groups and receivers, and each copy of a receiver (Quantity
        // copies, at least 1) takes the next point. With two points, a receiver of quantity 2 uses
        // both, and the next receiver gets none.
        var idx = 0;
        foreach (var giPlace in gs)
            foreach (var equip in giPlace.Receivers)
                for (var qi = 1; qi <= System.Math.Max(1, equip.Quantity) && idx < names.Length; qi++)
                    DrawingScale.InsertReceiver(db, equip, qi, ParsePoint(names[idx++]), scale, 0d);

        // idx ends as the number of receivers actually inserted.
        ed.WriteMessage($"{StringTable.GetString1039()}{activePanel.Name}{StringTable.GetString1040()}{gs.Count}{StringTable.GetString1041()}{idx}");
    }
}
