namespace Elrotia.Domain.Scene3D;
/// <summary>One object in the scene. X/Y = position on the floor plan, Z = height (m),
/// Rot = rotation, W/D/H = size (m). <see cref="Room"/> is the name of the room the item
/// belongs to, or "".</summary>
/// <param name="InstallHeightM">The install height reported by the plan (m).</param>
/// <param name="Edit">How a click/drag acts on the object; <c>"plane"</c> by default.</param>
/// <param name="Wall">For a wall-mounted item, the wall geometry it rides, or null.</param>
/// <param name="ZMin">Lower bound of the item's height band (m).</param>
/// <param name="ZMax">Upper bound of the item's height band (m).</param>
/// <param name="Line">Wire polyline points, or null when the object has no wires.</param>
/// <param name="Floor">The storey index the item is on.</param>
public sealed record SceneItem(
    long Handle,
    string Kind,   // object kind
    string Label,
    int Floor,
    double X,
    double Y,
    double Z,
    double Rot,
    double W,
    double D,
    double H,      // height (m)
    string Color,  // #rrggbb
    string Info,
    string Room,
    double InstallHeightM,
    string Edit = "plane",
    double[] Wall = null,
    double ZMin = 0,
    double ZMax = 0,
    double[] Line = null);
