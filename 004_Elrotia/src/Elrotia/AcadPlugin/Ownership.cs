using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Elrotia.AcadPlugin;

/// <summary>Whether a block belongs to a table: lies inside it, or stands right above it.</summary>
internal static class Ownership
{
    public static bool Contains(Extents3d e, Point3d p)
        => p.X >= e.MinPoint.X && p.X <= e.MaxPoint.X && p.Y >= e.MinPoint.Y && p.Y <= e.MaxPoint.Y;

    /// <summary>The table <paramref name="table"/> lies below the block <paramref name="owner"/>, overlapping it in X.</summary>
    public static bool Floor(Extents3d table, Extents3d owner)
        => table.MaxPoint.Y <= owner.MinPoint.Y && table.MinPoint.X < owner.MaxPoint.X && table.MaxPoint.X > owner.MinPoint.X;
}
