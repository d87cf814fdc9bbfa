// Stand-in for Autodesk.AutoCAD.Colors (AutoCAD .NET API): true colours and ACI indexes.
namespace Autodesk.AutoCAD.Colors;

public enum ColorMethod : byte { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3, None = 0xC8 }

public sealed class Color : IEquatable<Color>
{
    private Color(ColorMethod m, short index, byte r, byte g, byte b) { ColorMethod = m; ColorIndex = index; Red = r; Green = g; Blue = b; }
    public ColorMethod ColorMethod { get; }
    /// ACI index (256 by layer, 0 by block); for a true colour, the nearest of the basic ACI colours.
    public short ColorIndex { get; }
    internal byte Red { get; }
    internal byte Green { get; }
    internal byte Blue { get; }
    public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
    private static readonly (byte R, byte G, byte B)[] Basic = { (0, 0, 0), (255, 0, 0), (255, 255, 0), (0, 255, 0), (0, 255, 255), (0, 0, 255), (255, 0, 255), (255, 255, 255), (128, 128, 128), (192, 192, 192) };
    public static Color FromColorIndex(ColorMethod method, short index)
    {
        if (method == ColorMethod.ByLayer || index == 256) return new Color(ColorMethod.ByLayer, 256, 0, 0, 0);
        if (method == ColorMethod.ByBlock || index == 0) return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
        // Indexes 10 to 255, and any index out of range, all get mid grey here, whereas AutoCAD
        // gives each ACI index its own palette colour.
        var c = index > 0 && index < Basic.Length ? Basic[index] : (R: (byte)128, G: (byte)128, B: (byte)128);
        return new Color(ColorMethod.ByAci, index, c.R, c.G, c.B);
    }
    public static Color FromRgb(byte r, byte g, byte b)
    {
        short best = 7; int bd = int.MaxValue;
        for (short i = 1; i < Basic.Length; i++) { var c = Basic[i]; int d = (c.R - r) * (c.R - r) + (c.G - g) * (c.G - g) + (c.B - b) * (c.B - b); if (d < bd) { bd = d; best = i; } }
        return new Color(ColorMethod.ByColor, best, r, g, b);
    }
    internal string Code => ColorMethod == ColorMethod.ByColor ? $"rgb:{Red},{Green},{Blue}" : ColorIndex.ToString();
    internal static Color Parse(string s)
    {
        if (s.StartsWith("rgb:")) { var p = s[4..].Split(','); return FromRgb(byte.Parse(p[0]), byte.Parse(p[1]), byte.Parse(p[2])); }
        return FromColorIndex(ColorMethod.ByAci, short.Parse(s));
    }
    public bool Equals(Color o) => o is not null && o.ColorMethod == ColorMethod && o.ColorIndex == ColorIndex && o.Red == Red && o.Green == Green && o.Blue == Blue;
    public override bool Equals(object o) => Equals(o as Color);
    public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex, Red, Green, Blue);
    public override string ToString() => ColorMethod switch { ColorMethod.ByLayer => "BYLAYER", ColorMethod.ByBlock => "BYBLOCK", ColorMethod.ByColor => $"{Red},{Green},{Blue}", _ => ColorIndex.ToString() };
}
