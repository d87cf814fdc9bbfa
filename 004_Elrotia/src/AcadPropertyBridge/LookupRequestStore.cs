/*
 * Keeps at most one pending object request, holding a handle, an optional point and its UTC time.
 * StoreRequest replaces the request, or clears it when the handle is null. TakeRequest clears it
 * on every call, then returns the object id only if the request is at most five seconds old and
 * the handle resolves to an object that is not erased in the given database.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AcadPropertyBridge;

/// <summary>Запрос на объект по handle; действует 5 секунд и забирается один раз.</summary>
internal static class LookupRequestStore
{
    private static (long Handle, Point3d? Point, DateTime At)? _request;

    public static void StoreRequest(long? handle, Point3d? point)
    {
        _request = handle is { } h ? (h, point, DateTime.UtcNow) : null;
    }

    public static (ObjectId Id, Point3d? Point)? TakeRequest(Database db)
    {
        (long Handle, Point3d? Point, DateTime At)? request = _request;
        _request = null;
        // The age check uses the request's own time, so 5.0 seconds still passes and 5.001 does
        // not.
        if (request is not { } r || (DateTime.UtcNow - r.At).TotalSeconds > 5) return null;
        if (!db.TryGetObjectId(new Handle(r.Handle), out ObjectId id) || id.IsErased) return null;
        return (id, r.Point);
    }
}
