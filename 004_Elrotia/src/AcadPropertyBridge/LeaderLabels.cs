using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Models;
using Elrotia.WPF;
using Resources;

namespace AcadPropertyBridge;

///
/// Panel labels on the plan, drawn as MLeaders. Each one points at a spot on the network and
/// lists the panel groups fed through the curves at that spot.
///
/// Each label keeps its identity as extended data: the handle of the curve it was placed on,
/// a hash of its text and the network point it points at. Labels without that data are left alone.
///
internal static class LeaderLabels
{
    /// Application name of the extended data binding a marker to its panel.
    public const string RegApp = "OBVOVIO_RTAG";

    /// Text height before scaling to the drawing.
    private const double TextH = 2.5;

    /// Label text: one line per panel group fed from the given node ids, ordered by panel name
    /// and group number.
    public static string BuildLabelText(IEnumerable<int> nodeIds, IEnumerable<Panel> panels)
    {
        var byId = panels
            .SelectMany(p => p.Groups.Select(g => (p, g)))
            .GroupBy(x => x.g.Id)
            .ToDictionary(all => all.Key, all => all.First());

        var lines = nodeIds
            .Distinct()
            .Where(byId.ContainsKey)
            .Select(id => byId[id])
            .OrderBy(x => x.p.Name, StringComparer.CurrentCulture)
            .ThenBy(x => x.g.GroupNumber)
            .Select(x => $"{x.p.Name}{StringTable.GetString1027()}{x.g.GroupNumber}")
            .ToList();

        return string.Join(StringTable.CachedString548(), lines.Select((line, i) => i >= lines.Count - 1 ? line.Replace(StringTable.auX(), StringTable.aux()) : StringTable.auY() + line.Replace(StringTable.auX(), StringTable.aux()) + StringTable.auy()));
    }

    /// Leader from the network point to the annotation, with the arrow on the network.
    private static void CreateLeader(Database database, ObjectId pivotId, Point3d network, Point3d annotation, string text)
    {
        var textScale = DrawingScale.ModelUnitsPerPaperMm(database);

        using var tx = database.TransactionManager.StartTransaction();
        DrawingStandard.EnsureLayer(tx, database, StringTable.Nj());
        DrawingScale.RegisterApp(tx, database, StringTable.nW());
        var textStyle = LeaderLayout.GetTextStyleId(tx, database);

        var space = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);

        var marker = new MLeader();
        marker.SetDatabaseDefaults(database);
        marker.Layer = StringTable.Nj();
        marker.ContentType = ContentType.MTextContent;

        var label = new MText();
        label.SetDatabaseDefaults(database);
        label.TextStyleId = textStyle;
        label.TextHeight = TextH * textScale;
        label.Contents = text;
        label.Location = annotation;
        marker.MText = label;

        marker.TextStyleId = textStyle;
        marker.TextHeight = TextH * textScale;
        marker.EnableLanding = true;
        marker.EnableDogleg = false;
        marker.LandingGap = 0;
        marker.ArrowSize = 2 * textScale;
        LayoutLeader(marker, network, annotation, text, TextH * textScale);

        marker.XData = BuildXData(pivotId.Handle, text, network);
        space.AppendEntity(marker);
        tx.AddNewlyCreatedDBObject(marker, true);
        tx.Commit();
    }

    /// Puts the leader on the side of the label facing the network and aligns the text away from it.
    private static void LayoutLeader(MLeader marker, Point3d network, Point3d annotation, string text, double height)
    {
        var left = annotation.X >= network.X;

        // One leader - one attachment point.
        marker.SetTextAttachmentType(TextAttachmentType.AttachmentBottomLine, LeaderDirectionType.LeftLeader);
        marker.SetTextAttachmentType(TextAttachmentType.AttachmentBottomLine, LeaderDirectionType.RightLeader);

        // The leader meets the side it reads along: every line runs away from it.
        marker.TextAlignmentType = left ? TextAlignmentType.LeftAlignment : TextAlignmentType.RightAlignment;

        var leader = marker.AddLeader();
        var lineA = marker.AddLeaderLine(leader);
        marker.AddFirstVertex(lineA, network);
        marker.AddLastVertex(lineA, annotation);

        marker.SetDogleg(leader, left ? Vector3d.XAxis : Vector3d.XAxis.Negate());

        // Raised by the height of the lines, since the text continues downward from the point.
        var lines = text.Split(new[] { StringTable.CachedString548() }, StringSplitOptions.None).Length;
        var offset = height + (lines - 1) * height * 5 / 3;
        marker.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal;
        marker.TextLocation = new Point3d(annotation.X, annotation.Y + offset, annotation.Z);
    }

    /// The network point stored in a marker's extended data. Null for markers that carry none.
    public static Point3d? ReadStoredPoint(DBObject marker)
    {
        try
        {
            using var data = marker.GetXDataForApplication(StringTable.nW());
            if (data is null)
                return null;

            foreach (var value in data.AsArray())
                if (value.TypeCode == (short)DxfCode.ExtendedDataWorldXCoordinate && value.Value is Point3d point)
                    return point;
        }
        catch
        {
            // Unreadable extended data: treat the marker as one the plugin does not own.
        }

        return null;
    }

    /// Moves the arrow of each given marker to the side of its label that faces the network.
    /// Markers without a stored network point are skipped.
    public static void RepositionLeaders(Transaction tx, IEnumerable<ObjectId> curveIds)
    {
        foreach (var curveId in curveIds)
        {
            if (curveId.IsErased)
                continue;

            if (tx.GetObject(curveId, OpenMode.ForRead) is not MLeader marker)
                continue;

            var network = ReadStoredPoint(marker);
            if (network is null)
                continue;

            var point = network.Value;

            // The arrow's current point on the network wins over the stored one.
            try
            {
                if (marker.LeaderLineCount > 0)
                    point = marker.GetFirstVertex((int)marker.GetLeaderLineIndexes((int)marker.GetLeaderIndexes()[0])[0]);
            }
            catch
            {
                // No leader line to read: the saved point stays.
            }

            ReattachLeader(marker, point);
        }
    }

    /// Rebuilds the leader so it leaves the label from the side facing the network point.
    /// Returns false when the arrow already leaves from that side.
    private static bool ReattachLeader(MLeader marker, Point3d network)
    {
        try
        {
            if (marker.LeaderLineCount == 0)
                return false;

            // Only the label stays. The leader line and the arrow are rebuilt.
            double width, height;
            string text;
            using (var old = marker.MText)
            {
                width = old.ActualWidth;
                height = old.ActualHeight;
                text = old.Contents;
            }

            if (width <= 0 || height <= 0)
                return false;

            var oldNetwork = marker.TextLocation;
            var left = marker.TextAlignmentType == TextAlignmentType.RightAlignment;
            var leftEdge = left ? oldNetwork.X - width : oldNetwork.X;
            var rightEdge = leftEdge + width;
            var bottom = oldNetwork.Y - height;

            var start = (leftEdge + rightEdge) / 2;

            // The arrow stays where it is when it already sits on the network's side of the label.
            var tip = marker.GetLastVertex((int)marker.GetLeaderLineIndexes((int)marker.GetLeaderIndexes()[0])[0]);
            if ((tip.X - start) * (network.X - start) >= 0)
                return false;

            if (!marker.IsWriteEnabled)
                marker.UpgradeOpen();

            foreach (var index in marker.GetLeaderIndexes().Cast<int>().ToList())
                marker.RemoveLeader(index);

            var nearer = start >= network.X;

            LayoutLeader(marker, network, new Point3d(nearer ? leftEdge : rightEdge, bottom, network.Z), text, marker.TextHeight);
            return true;
        }
        catch (System.Exception ex)
        {
            Dbg.Error(StringTable.aiI(), ex);
            return false;
        }
    }

    /// Draws a sample run with labels on both sides of it, then a hand-built label whose arrow
    /// leaves from the wrong side, and reports whether it was moved to the network's side.
    public static void DrawSampleLabels(Database database)
    {
        var textHeight = DrawingScale.ModelUnitsPerPaperMm(database);
        using (var tx = database.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);

            // A horizontal run through the origin.
            var trunk = new Polyline();
            trunk.AddVertexAt(0, new Point2d(-80 * textHeight, 0), 0, 0, 0);
            trunk.AddVertexAt(1, new Point2d(80 * textHeight, 0), 0, 0, 0);
            trunk.ColorIndex = 5;
            space.AppendEntity(trunk);
            tx.AddNewlyCreatedDBObject(trunk, true);
            tx.Commit();

            var broken = StringTable.aii();
            var clean = string.Concat(broken, StringTable.aiJ());

            // Labels above the run, on both sides of the origin.
            CreateLeader(database, trunk.ObjectId, new Point3d(-20 * textHeight, 0, 0), new Point3d(-45 * textHeight, 22 * textHeight, 0), clean);
            CreateLeader(database, trunk.ObjectId, new Point3d(20 * textHeight, 0, 0), new Point3d(45 * textHeight, 22 * textHeight, 0), clean);

            // Labels below the run, on both sides of the origin.
            CreateLeader(database, trunk.ObjectId, new Point3d(-30 * textHeight, 0, 0), new Point3d(-55 * textHeight, -20 * textHeight, 0), broken);
            CreateLeader(database, trunk.ObjectId, new Point3d(30 * textHeight, 0, 0), new Point3d(55 * textHeight, -20 * textHeight, 0), broken);

            using (var tx2 = database.TransactionManager.StartTransaction())
            {
                var space2 = (BlockTableRecord)tx2.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
                var placed = new Point3d(60 * textHeight, 0, 0);
                var sign = new Point3d(-10 * textHeight, -45 * textHeight, 0);

                // A label whose arrow leaves from the side away from the network.
                var marker = new MLeader();
                marker.SetDatabaseDefaults(database);
                marker.ContentType = ContentType.MTextContent;

                var label = new MText();
                label.SetDatabaseDefaults(database);
                label.TextStyleId = DrawingStandard.EnsureTextStyle(tx2, database);
                label.TextHeight = TextH * textHeight;
                label.Contents = clean;
                label.Location = sign;
                marker.MText = label;
                marker.TextHeight = TextH * textHeight;
                marker.EnableLanding = true;
                marker.EnableDogleg = false;
                marker.LandingGap = 0;
                marker.ArrowSize = 2 * textHeight;
                marker.SetTextAttachmentType(TextAttachmentType.AttachmentBottomLine, LeaderDirectionType.LeftLeader);
                marker.SetTextAttachmentType(TextAttachmentType.AttachmentBottomLine, LeaderDirectionType.RightLeader);
                marker.TextAlignmentType = TextAlignmentType.RightAlignment;
                var lineA = marker.AddLeaderLine(sign);
                marker.AddFirstVertex(lineA, placed);
                marker.TextLocation = sign;

                marker.ColorIndex = 1;
                space2.AppendEntity(marker);
                tx2.AddNewlyCreatedDBObject(marker, true);
                tx2.Commit();

                using var tx3 = database.TransactionManager.StartTransaction();
                var moved = ReattachLeader((MLeader)tx3.GetObject(marker.ObjectId, OpenMode.ForWrite), placed);
                tx3.Commit();

                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument is { } doc)
                    doc.Editor.WriteMessage($"{StringTable.aij()}{moved}");
            }
        }
    }

    /// Asks for a route line and the place of its label, then labels the panel groups fed along the
    /// line, the arrow on the line's point nearest to the label.
    public static void PickTag(Document doc)
    {
        var ed = doc.Editor;
        var db = doc.Database;
        if (PlanSnapshot.Capture(ed) is not { } plan)
            return;

        var pick = new PromptEntityOptions("\nЛиния трассы: ");
        pick.SetRejectMessage("\nНужна линия трассы.");
        pick.AddAllowedClass(typeof(Curve), false);
        var picked = ed.GetEntity(pick);
        if (picked.Status != PromptStatus.OK)
            return;

        var place = ed.GetPoint(new PromptPointOptions("\nМесто подписи: "));
        if (place.Status != PromptStatus.OK)
            return;

        Point3d network;
        List<int> nodeIds;
        using (var tx = db.TransactionManager.StartOpenCloseTransaction())
        {
            var curve = (Curve)tx.GetObject(picked.ObjectId, OpenMode.ForRead);
            network = curve.GetClosestPointTo(place.Value, false);
            nodeIds = CollectNodeIds(tx, db, network, RouteCommands.ReadBoxIds(curve)).ToList();
            tx.Commit();
        }

        var text = BuildLabelText(nodeIds, plan.Panels);
        using (doc.LockDocument())
            CreateLeader(db, picked.ObjectId, network, place.Value, text.Length == 0 ? StringTable.aik() : text);
    }

    /// Stored identity of a marker: the handle of its curve, a hash of its text and its network point.
    private static ResultBuffer BuildXData(Handle marker, string text, Point3d network) =>
        new(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, StringTable.nW()),
            new TypedValue((int)DxfCode.ExtendedDataHandle, marker.ToString()),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, HashLabel(text)),
            new TypedValue((int)DxfCode.ExtendedDataWorldXCoordinate, network));

    /// The given node ids plus those of every curve passing within the snap radius of the network point.
    private static IEnumerable<int> CollectNodeIds(Transaction tx, Database db, Point3d network, IEnumerable<int> fallback)
    {
        var radius = Math.Max(0.3 / PlanRouteBuilder.GetDrawingUnitScale(db), 3 * DrawingScale.ModelUnitsPerPaperMm(db));
        var found = new List<int>(fallback);
        var anchor = new Point3d(network.X, network.Y, 0);

        var space = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Curve))))
                continue;

            var curve = (Curve)tx.GetObject(id, OpenMode.ForRead);
            var nodes = RouteCommands.ReadBoxIds(curve).ToList();
            if (nodes.Count == 0)
                continue;

            Point3d closest;
            try
            {
                closest = curve.GetClosestPointTo(network, false);
            }
            catch
            {
                // A zero-length curve: nothing belongs to it.
                continue;
            }

            if (new Point3d(closest.X, closest.Y, 0).DistanceTo(anchor) <= radius)
                found.AddRange(nodes);
        }

        return found.Distinct().ToList();
    }

    private static string HashLabel(string input)
    {
        const uint FNV_OFFSET_BASIS = 0x811C9DC5; // FNV-1a, 32-bit
        const uint FNV_PRIME = 16777619;

        uint acc = FNV_OFFSET_BASIS;
        foreach (var chAcc in input)
        {
            acc ^= chAcc;
            acc *= FNV_PRIME;
        }

        return $"{input.Length}{StringTable.GetString865()}{acc.ToString(StringTable.aiK())}";
    }

    /// Refreshes every marker on the plan: its text is rebuilt from the panel groups fed at its
    /// network point, markers whose curve is gone and that have nothing left to show are erased,
    /// and the arrow is moved to the label's side facing the network. Returns how many markers
    /// were changed.
    public static int UpdateLabels(Database db, IReadOnlyList<Panel> panels)
    {
        var added = 0;
        using var tx = db.TransactionManager.StartTransaction();

        foreach (ObjectId id in (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
        {
            if (id.ObjectClass.DxfName != StringTable.oV())
                continue;

            var marker = (MLeader)tx.GetObject(id, OpenMode.ForRead);
            long? boundHandle = null;
            Point3d? pivot = null;
            string? text = null;
            using (var data = marker.GetXDataForApplication(StringTable.nW()))
            {
                if (data is null)
                    continue;

                foreach (var item in data.AsArray())
                    if (item.TypeCode == (short)DxfCode.ExtendedDataHandle)
                        boundHandle = item.Value switch
                        {
                            Handle h => h.Value,
                            string s when long.TryParse(s, NumberStyles.HexNumber, null, out var parsed) => parsed,
                            _ => null,
                        };
                    else if (item.TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                        text = item.Value as string;
                    else if (item.TypeCode == (short)DxfCode.ExtendedDataWorldXCoordinate && item.Value is Point3d pt)
                        pivot = pt;
            }

            if (boundHandle is not { } handle)
                continue;

            var curve = db.TryGetObjectId(new Handle(handle), out var cid) && !cid.IsErased
                ? tx.GetObject(cid, OpenMode.ForRead) as Curve
                : null;

            // Without a saved network point, the curve's point nearest to the arrow stands in for it.
            var network = pivot;
            if (network is null && curve is not null && marker.LeaderLineCount > 0)
                try
                {
                    network = curve.GetClosestPointTo(marker.GetFirstVertex(0), false);
                }
                catch
                {
                    // Zero-length curve: no network point.
                }

            // The node ids of the marker's own curve, plus those of every curve passing near its network point.
            var nodeIds = curve is null ? new List<int>() : RouteCommands.ReadBoxIds(curve).ToList();
            var panelIds = network is { } anchor ? CollectNodeIds(tx, db, anchor, nodeIds).ToList() : nodeIds;

            if (curve is null && panelIds.Count == 0)
            {
                // Nothing left to show along the network: take the annotation down with it.
                marker.UpgradeOpen();
                marker.Erase();
                added++;
                continue;
            }

            var label = BuildLabelText(panelIds, panels);
            if (label.Length == 0)
                label = StringTable.aik();

            var changed = false;
            if (text != HashLabel(label))
            {
                marker.UpgradeOpen();
                var content = marker.MText;
                content.Contents = label;
                marker.MText = content;
                marker.XData = BuildXData(curve?.Handle ?? new Handle(handle), label, network ?? Point3d.Origin);
                changed = true;
            }

            // The arrow leaves the label from the side facing the network.
            if (network is { } placed && ReattachLeader(marker, placed))
                changed = true;

            if (changed)
                added++;
        }

        tx.Commit();
        return added;
    }
}
