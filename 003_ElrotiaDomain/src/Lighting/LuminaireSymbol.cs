using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elrotia.Domain.Lighting;

/// <summary>A luminaire's plan symbol. <see cref="Lines"/> are relative to the symbol's centre.</summary>
public sealed record SymbolGeometry(
    SymbolShape Shape,
    double Length, double Width,
    IReadOnlyList<(double rx1, double ry1, double rx2, double ry2)> Lines)
{
    // "180x10" for a rectangle, "O20" for a circle
    public string Key => Shape == SymbolShape.Circle
        ? $"O{Length:0.#}"
        : $"{Length:0.#}x{Width:0.#}";
}

/// <summary>
/// The plan symbol for an inserted luminaire. A luminaire without a width is drawn as a circle with two parallel chords;
/// any other as a rectangle with two lines across its short side. Outside real-size mode the symbol gets a fixed size
/// chosen by the luminaire's aspect ratio.</summary>
public static class LuminaireSymbol
{
    /// <param name="realSize">Draw the symbol at the luminaire's own dimensions.</param>
    public static SymbolGeometry Build(double lengthMm, double widthMm, bool realSize)
    {
        // No width: the symbol is a circle.
        var oneLine = widthMm <= 0;

        double length, width;
        if (realSize)
        {
            length = Math.Max(1, lengthMm);
            width = oneLine ? length : Math.Max(1, widthMm);
        }
        else if (oneLine)
        {
            length = width = 5;
        }
        else
        {
            var aspect = Math.Max(lengthMm, widthMm) / Math.Max(1, Math.Min(lengthMm, widthMm));

            double a; int factor;
            if (aspect < 1.5) { factor = 6; a = factor; }
            else if (aspect < 2.5) { factor = 6; a = 3; }
            else { factor = 10; a = 2.5; }
            length = factor; width = a;
        }

        if (oneLine)
        {
            // two chords 20% of the diameter either side of the centre
            var r = length / 2;
            var k = 0.2 * length;
            var h = Math.Sqrt(r * r - k * k);
            return new(SymbolShape.Circle, length, length, new[] { (-k, -h, -k, h), (k, -h, k, h) });
        }

        if (width > length) (length, width) = (width, length);
        var inset = length / width < 1.5 ? length / 4 : 0.15 * length;
        var half = length / 2 - inset;
        return new(SymbolShape.Rect, length, width, new[] { (-half, -width / 2, -half, width / 2), (half, -width / 2, half, width / 2) });
    }

    /// <summary>Builds the symbol for a key such as "O20" or "180x10"; null where the key holds no positive size.</summary>
    public static SymbolGeometry? UgoFromKey(string key)
    {
        if (key.StartsWith("O", StringComparison.Ordinal))
        {
            var diameter = ParseDimension(key.Substring(1));
            return diameter > 0 ? Build(diameter, 0, false) : null;
        }

        var parts = key.Split('x');
        if (parts.Length != 2) return null;
        var length = ParseDimension(parts[0]);
        var width = ParseDimension(parts[1]);
        return length > 0 && width > 0 ? Build(length, width, false) : null;
    }

    /// <summary>Reads a size written with '.', ',' or '_' as the decimal separator; 0 where it is not a number.</summary>
    internal static double ParseDimension(string text) =>
        double.TryParse(text.Replace('_', '.').Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
}

public sealed class RoomFrame
{
    /// <summary>Plan position of room-frame (0,0). Room → plan is (px,py)=(ox+x·cosθ−y·sinθ, oy+x·sinθ+y·cosθ).</summary>
    public double OriginX { get; }
    public double OriginY { get; }
    /// <summary>Plan rotation of the room frame, radians in (−π/4, π/4], taken from the polygon's longest edge.</summary>
    public double Angle { get; }
    /// <summary>Extent along the frame's +room-x.</summary>
    public double A { get; }
    /// <summary>Extent along the frame's +room-y.</summary>
    public double B { get; }
    /// <summary>The polygon in room-frame coordinates, shifted so that minX/minY is (0,0).</summary>
    public IReadOnlyList<(double X, double Y)> Outline { get; }
    /// <summary>Shoelace area of the plan polygon.</summary>
    public double AreaM2 { get; }
    /// <summary>Euclidean circumference of the plan polygon.</summary>
    public double PerimeterM { get; }
    public bool IsRectangle => Math.Abs(AreaM2 - A * B) < 0.005 * A * B;

    private RoomFrame(double ox, double oy, double angle, double a, double b,
                      List<(double X, double Y)> outline, double area, double perimeter)
        => (OriginX, OriginY, Angle, A, B, Outline, AreaM2, PerimeterM) = (ox, oy, angle, a, b, outline, area, perimeter);

    public static RoomFrame From(IReadOnlyList<(double X, double Y)> pts)
    {
        if (pts.Count < 3)
            throw new ArgumentException("too few points on the plan polygon");

        double best = -1, angle = 0, area = 0, perimeter = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var from = pts[i];
            var to = pts[(i + 1) % pts.Count];
            var dx = to.X - from.X; var dy = to.Y - from.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            area += from.X * to.Y - to.X * from.Y;
            perimeter += len;
            if (len > best + 1e-9)
            {
                best = len;
                angle = Math.Atan2(dy, dx);
            }
        }
        while (angle > Math.PI / 4) angle -= Math.PI / 2;
        while (angle <= -Math.PI / 4) angle += Math.PI / 2;

        var (c, s) = (Math.Cos(angle), Math.Sin(angle));
        var rotated = pts.Select(p => (X: p.X * c + p.Y * s, Y: -p.X * s + p.Y * c)).ToList();
        var minX = rotated.Min(p => p.X);
        var minY = rotated.Min(p => p.Y);
        var a = rotated.Max(p => p.X) - minX;
        var b = rotated.Max(p => p.Y) - minY;
        var outline = rotated.Select(p => (X: p.X - minX, Y: p.Y - minY)).ToList();
        // to plan coordinates of the room frame's origin: invert the shift then the rotation
        var ox = minX * c - minY * s;
        var oy = minX * s + minY * c;
        return new(ox, oy, angle, a, b, outline, Math.Abs(area) / 2, perimeter);
    }

    /// <summary>room-frame → plan</summary>
    public (double X, double Y) ToPlan(double x, double y) =>
        (OriginX + x * Math.Cos(Angle) - y * Math.Sin(Angle), OriginY + x * Math.Sin(Angle) + y * Math.Cos(Angle));

    /// <summary>plan → room-frame</summary>
    public (double X, double Y) ToRoom(double x, double y)
    {
        var (dx, dy) = (x - OriginX, y - OriginY);
        return (dx * Math.Cos(Angle) + dy * Math.Sin(Angle), -dx * Math.Sin(Angle) + dy * Math.Cos(Angle));
    }

    /// <summary>The room as the lighting calculation sees it; the outline goes along only where the room is not a rectangle.</summary>
    public LightRoom Room(double heightM, double workPlaneM, double rhoCeiling, double rhoWalls, double rhoFloor)
    {
        var a = A; var b = B;
        return new(a, b, heightM, workPlaneM, rhoCeiling, rhoWalls, rhoFloor, IsRectangle ? null : Outline);
    }
}

public sealed record Finish(Surface Surface, string Name, double Rho, bool Verified = true)
{
    public string Label => $"{Name} · {Rho:0.##}" + (Verified ? "" : " (soft)");
}

public static class Finishes
{
    public static IEnumerable<Finish> For(Surface s) => All.Where(b => b.Surface == s);

    public static IReadOnlyList<Finish> All { get; } =
    [
        new(Surface.Ceiling, "white glass", 0.75),
        new(Surface.Ceiling, "'exposed' ceiling", 0.60),
        new(Surface.Ceiling, "concrete", 0.40),
        new(Surface.Ceiling, "subsurface", 0.20),
        new(Surface.Ceiling, "ceiling of masonry wall (=wall masonry — approximation)", 0.05, false),
        new(Surface.Walls, "plaster board, dry", 0.70),
        new(Surface.Walls, "white plaster", 0.55),
        new(Surface.Walls, "concrete face", 0.40),
        new(Surface.Walls, "masonry", 0.35),
        new(Surface.Walls, "plaster on stone", 0.25),
        new(Surface.Walls, "smooth with cement primer, limestone-tetracalcium primer", 0.10),
        new(Surface.Walls, "unplastered partition wall from TON 73453 elements", 0.15),
        new(Surface.Walls, "wood ceiling, brushed?", 0.70, false),
        new(Surface.Floor, "wood floors — lightly stained", 0.45, false),
        new(Surface.Floor, "wood floors, light-coloured", 0.35),
        new(Surface.Floor, "wood floors, lacquered", 0.35, false),
        new(Surface.Floor, "wood floors, dark", 0.30, false),
        new(Surface.Floor, "fabric floor, light-coloured", 0.25),
        new(Surface.Floor, "fabric floor, dark-coloured", 0.25),
        new(Surface.Floor, "concrete floor, polished", 0.18),
        new(Surface.Floor, "floor concrete", 0.20),
    ];
}

public sealed class RoomLighting
{
    public int? NormNo { get; set; }        // the norm's own number, not a position into LightingNorms.Rows
    public string NormVariant { get; set; } = "";
    public string NormPlane { get; set; } = "";
    public bool NoDaylight { get; set; }
    public bool Over40 { get; set; }
    public bool Sanitary { get; set; }
    public LightingNorms.Environment Environment { get; set; }
    public double RhoCeiling { get; set; } = 0.70;
    public double RhoWalls { get; set; } = 0.50;
    public double RhoFloor { get; set; } = 0.20;
    public LightingDesign? Design { get; set; }
    public LightingControl Control { get; set; }

    public RoomLighting Clone() => JsonSerializer.Deserialize<RoomLighting>(JsonSerializer.Serialize(this))!;

    [JsonIgnore]
    public NormRow? Norm => NormNo is { } n
        // the row with the same variant and plane, else the first row with that number
        ? LightingNorms.Rows.FirstOrDefault(r => r.No == n && r.Variant == NormVariant && r.Plane == NormPlane)
          ?? LightingNorms.Rows.FirstOrDefault(r => r.No == n)
        : null;

    public void SetNorm(NormRow? r) { NormNo = r?.No; NormVariant = r?.Variant ?? ""; NormPlane = r?.Plane ?? ""; }

    [JsonIgnore]
    public double? RequiredLx => Norm?.EGeneralLx is { } e ? LightingNorms.Step(e, StepsUp) : null;
    /// <summary>One tier above the norm's base illuminance where any of the room's conditions applies.</summary>
    [JsonIgnore]
    public int StepsUp => NoDaylight || Over40 || Sanitary ? 1 : 0;

    [JsonIgnore]
    public string NormText
    {
        get
        {
            if (Norm is not { } n) return "no norm selected";
            if (n.EGeneralLx is not { } e) return $"{n.Title} (CSN {n.ECombined})";
            var req = $"{e:0} lx" + (StepsUp > 0 ? $" → {RequiredLx:0} lx (+1)" : "");
            var text = $"{req}, rovina {n.Plane}"
                + (n.DiscomfortM is { } m ? $", M_{(n.MIsGlareP ? "P" : "")}≤{m:0}" : "")
                + (n.Pulsation is { Length: > 0 } z ? $", blikání {z}" : "")
                + (n.ECylLx is { } c ? $", cyl. {c:0} lx" : "");
            if (n.OptimalResidential) text += ". Optimal annual-average illuminances";
            if (n.AverageNorm) text += ". Current enterprise‑average card; no lift replacement.";
            else if (LightingCriterion.ByProjectChoice(n)) text += ". By project; no UGO values asserted.";
            return text;
        }
    }
}

public sealed class LightingDesign
{
    public int Rows { get; set; }
    public int PerRow { get; set; }
    public int Count { get; set; }
    public double MountingM { get; set; }
    public double WorkPlaneM { get; set; }
    public double Kz { get; set; }
    public double RequiredLx { get; set; }
    public double EMinLx { get; set; }
    public double EAvgLx { get; set; }
    public double? MarginM { get; set; }
    public double PowerW { get; set; }
    public double PowerDensityWm2 { get; set; }
    public bool RealSize { get; set; }
    public int? ReceiverId { get; set; }
    public int? EmergencyReceiverId { get; set; }
    public string LuminaireFile { get; set; } = "";
    public string LuminaireName { get; set; } = "";
}
