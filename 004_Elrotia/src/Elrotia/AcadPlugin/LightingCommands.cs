using System;
using System.Collections.Generic;
using System.Linq;
using AcadPropertyBridge;
using Autodesk.AutoCAD.DatabaseServices;
using Elrotia.Domain.Lighting;
using Elrotia.Domain.Plan;
using Obvovio.Core.Lighting;

namespace Elrotia.AcadPlugin;

/// <summary>
/// The lighting context of a room outline: its title, its frame (axes along its longest wall, in
/// metres), its stored lighting and the luminaires placed in it, and the luminaire catalogue.
/// </summary>
public class LightingCommands
{
    /// <summary>The luminaire catalogue shared by the lighting commands.</summary>
    public static LuminaireStore Store => LuminaireStore.Shared;

    /// <summary>A room's lighting context.</summary>
    public class RoomContext
    {
        public ObjectId Id { get; init; }
        public Room Room { get; init; } = null!;
        public string Title { get; init; } = "";
        public RoomFrame Frame { get; init; } = null!;
        public RoomLighting Light { get; init; } = new();
        /// <summary>The luminaires of the room in frame coordinates (metres) and their turn in degrees.</summary>
        public List<(double X, double Y, double AngleDeg)> OnPlan { get; init; } = new();
    }

    /// <summary>The same context as the luminaire commands name it.</summary>
    public sealed class LightFixture : RoomContext { }

    /// <summary>The luminaire blocks that belong to the room of the given handle.</summary>
    public static List<ObjectId> FindLuminaireBlocks(Database db, string roomHandle)
    {
        var list = new List<ObjectId>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
            if (!id.IsErased && tr.GetObject(id, OpenMode.ForRead) is BlockReference br && LightControlCommands.ReadRoomHandle(br) == roomHandle)
                list.Add(id);
        tr.Commit();
        return list;
    }

    /// <summary>The lighting context of a room outline; null when the id is no room.</summary>
    public static LightFixture? BuildRoomContext(Database db, ObjectId room)
    {
        if (room.IsNull || room.IsErased) return null;
        double k = PlanRouteBuilder.GetDrawingUnitScale(db);
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        if (tr.GetObject(room, OpenMode.ForRead) is not Polyline pl || pl.NumberOfVertices < 3 || RoomCommands.ReadRoom(pl, db) is not { } r)
        {
            tr.Commit();
            return null;
        }
        var frame = RoomFrame.From(Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint2dAt(i)).Select(p => (p.X * k, p.Y * k)).ToList());
        var light = RoomCommands.LoadRoomLighting(tr, pl) ?? new RoomLighting();
        var onPlan = new List<(double, double, double)>();
        foreach (var id in FindLuminaireBlocks(db, room.Handle.ToString()))
        {
            var br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
            var (x, y) = frame.ToRoom(br.Position.X * k, br.Position.Y * k);
            onPlan.Add((x, y, (br.Rotation - frame.Angle) * 180 / Math.PI));
        }
        tr.Commit();
        string title = (r.Number.Length > 0 ? r.Number + " " : "") + (r.Name.Length > 0 ? r.Name : "помещение");
        return new LightFixture { Id = room, Room = r, Title = title, Frame = frame, Light = light, OnPlan = onPlan };
    }

    public static LightFixture? Describe(Database db, ObjectId room) => BuildRoomContext(db, room);
    public static LightFixture? FindLightFrame(Database db, ObjectId room) => BuildRoomContext(db, room);
}
