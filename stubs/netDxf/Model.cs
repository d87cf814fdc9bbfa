// Stand-in for the netDxf library (not served here): the document, tables and entities that
// 002_ElrotiaDrawing's DxfSchemeRenderer calls, written from those calls and the public DXF format.
using netDxf.Entities;
using netDxf.Tables;

namespace netDxf
{
    public readonly struct Vector2(double x, double y)
    {
        public double X { get; } = x;
        public double Y { get; } = y;
    }

    /// <summary>AutoCAD Color Index colour.</summary>
    public sealed class AciColor(short index)
    {
        public short Index { get; } = index;
        public static AciColor Red => new(1);
        public static AciColor Blue => new(5);
        /// <summary>Colour 7: white on a dark background, black on a light one.</summary>
        public static AciColor Default => new(7);
    }

    /// <summary>Line weights in hundredths of a millimetre.</summary>
    public enum Lineweight : short { ByLayer = -1, W25 = 25, W35 = 35, W50 = 50 }

    public sealed class DxfDocument
    {
        public List<TextStyle> TextStyles { get; } = [];
        public List<Layer> Layers { get; } = [];
        public List<EntityObject> Entities { get; } = [];

        /// <summary>Writes the drawing as an ASCII DXF file.</summary>
        public void Save(string file)
        {
            using var w = new StreamWriter(file, false, new System.Text.UTF8Encoding(false));
            DxfWriter.Write(this, w);
        }
    }
}

namespace netDxf.Tables
{
    public sealed class Layer(string name)
    {
        public string Name { get; } = name;
        public AciColor Color { get; set; } = AciColor.Default;
        /// <summary>Kept on the layer; the R12 file format has no line weights, so it is not written.</summary>
        public Lineweight Lineweight { get; set; } = Lineweight.ByLayer;
    }

    public sealed class TextStyle(string name, string font)
    {
        public string Name { get; } = name;
        public string FontFile { get; } = font;
    }
}

namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        public Layer Layer { get; set; } = new("0");
    }

    public sealed class Line(Vector2 start, Vector2 end) : EntityObject
    {
        public Vector2 StartPoint { get; } = start;
        public Vector2 EndPoint { get; } = end;
    }

    public sealed class Circle(Vector2 center, double radius) : EntityObject
    {
        public Vector2 Center { get; } = center;
        public double Radius { get; } = radius;
    }

    public sealed class Polyline2DVertex(double x, double y)
    {
        public Vector2 Position { get; } = new(x, y);
    }

    public sealed class Polyline2D(IEnumerable<Polyline2DVertex> vertexes, bool isClosed) : EntityObject
    {
        public List<Polyline2DVertex> Vertexes { get; } = [.. vertexes];
        public bool IsClosed { get; } = isClosed;
    }

    public enum TextAlignment { BaselineLeft, TopLeft, TopCenter, MiddleLeft, MiddleCenter, MiddleRight }

    public sealed class Text(string value, Vector2 position, double height) : EntityObject
    {
        public string Value { get; } = value;
        public Vector2 Position { get; } = position;
        public double Height { get; } = height;
        public TextStyle? Style { get; set; }
        public TextAlignment Alignment { get; set; } = TextAlignment.BaselineLeft;
        /// <summary>Degrees, counter-clockwise.</summary>
        public double Rotation { get; set; }
    }
}
