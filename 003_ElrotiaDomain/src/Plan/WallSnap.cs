using Elrotia.Domain.Models;

namespace Elrotia.Domain.Plan;

/// <summary>
/// איך סמל נצמד לקיר — לפי מהות, לא לפי כלי: שקע על הקיר, ציוד מוסט + גב הציוד נשען על הפנים,
/// מנוע זקוף. סמל אחד = שורה אחת.
/// </summary>
public sealed record SymbolWallRule(WallSnapKind Kind, double BackDepthMm)
{
    /// <summary>סמל זקוף — רוטציה 0 בלי קשר לכיוון הקיר.</summary>
    public bool Upright { get; init; }

    /// <summary>צפה חופשי.</summary>
    public static readonly SymbolWallRule Free = new(WallSnapKind.None, 0);

    /// <summary>"צמוד לקיר ללא הוספות" — <see cref="WallSnapKind.Flush"/> בלי מעוף ובלי גב.</summary>
    public static readonly SymbolWallRule PanelUserBlock = new(WallSnapKind.Flush, BackDepthMm: 0);

    public static readonly SymbolWallRule Panel = new(WallSnapKind.Flush, BackDepthMm: 1.5);

    /// <summary>כלל ברירת-המחדל לסמל פנימי.</summary>
    public static SymbolWallRule For(PlanSymbol s) => s switch
    {
        PlanSymbol.Socket    => new(WallSnapKind.Offset, 0),
        PlanSymbol.Heater    => new(WallSnapKind.Offset, 1.5),
        PlanSymbol.OwnPanel  => new(WallSnapKind.Flush, 1.5),
        PlanSymbol.Motor     => new(WallSnapKind.Offset, 2.5) { Upright = true },
        PlanSymbol.General   => new(WallSnapKind.Offset, 2.0) { Upright = true },
        _                    => Free,
    };

    /// <summary>איך סמל של בלוק משתמש מתיישר: שקע מוסט בלי גב, <c>OwnPanel</c> צמוד בלי מרחק;
    /// כל השאר — חופשי.</summary>
    public static SymbolWallRule ForUserBlock(PlanSymbol s) => s switch
    {
        PlanSymbol.Socket  => new(WallSnapKind.Offset, 0),
        PlanSymbol.OwnPanel => new(WallSnapKind.Flush, 0),
        _                  => Free,
    };
}

/// <summary>לכידת סמל לקיר הקרוב.</summary>
public static class WallSnap
{
    /// <returns>(מיקום, רוטציה, מספר הקיר) או null אם אין מה ללכוד.</returns>
    /// <summary>שיגור לקיר לפי כלל-מהות (<c>keepRotation</c> = זווית אחיזה).</summary>
    public static (P2 At, double Rot, int Wall)? Snap(WallIndex walls, P2 cursor, SymbolWallRule rule,
        double offsetMm, double captureMm, double paperMm, double? keepRotation = null)
    {
        if (rule.Kind == WallSnapKind.None || captureMm <= 0 || paperMm <= 0) return null;
        var hits = walls.Near(cursor, captureMm * paperMm);
        if (hits.Count == 0) return null;
        int wid = hits[0].Item1;
        var (a, b) = walls[wid];
        var snap = MounterMode.Project(cursor, a, b);
        double dx = b.X - a.X, dy = b.Y - a.Y, len = System.Math.Sqrt(dx * dx + dy * dy);
        if (len < 1e-12) return null;
        dx /= len; dy /= len;
        // נורמל לקיר; הצד נקבע לפי מיקום הסמן.
        double nx = -dy, ny = dx;
        double side = (cursor.X - snap.X) * nx + (cursor.Y - snap.Y) * ny;
        if (keepRotation is double held && System.Math.Abs(side) <= 0.05 * paperMm)   // סמן על הקיר: הצד נגזר מזווית האחיזה
        {
            if (-System.Math.Sin(held) * nx + System.Math.Cos(held) * ny < -1e-9)
            { nx = -nx; ny = -ny; }
        }
        else if (side < 0) { nx = -nx; ny = -ny; }

        double depth = (rule.Kind == WallSnapKind.Offset ? offsetMm : 0) + rule.BackDepthMm;   // Flush: רק גב
        var at  = new P2(snap.X + nx * depth * paperMm, snap.Y + ny * depth * paperMm);
        double rot = rule.Upright ? 0 : System.Math.Atan2(-nx, ny);
        if (rot < 0) rot += System.Math.PI * 2;
        return (at, rot, wid);
    }
}
