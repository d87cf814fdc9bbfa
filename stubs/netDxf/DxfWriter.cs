// Stand-in for netDxf's DXF writer: writes a DxfDocument as an ASCII DXF file in the R12 (AC1009)
// layout: HEADER, TABLES (LTYPE, LAYER, STYLE), BLOCKS, ENTITIES, EOF. Texts and names outside
// ASCII are written as \U+XXXX escapes, so the file is plain ASCII.
using System.Globalization;
using System.Text;
using netDxf.Entities;
using netDxf.Tables;

namespace netDxf;

internal static class DxfWriter
{
    public static void Write(DxfDocument doc, TextWriter w)
    {
        void P(int code, object value) => w.Write($"{code,3}\n{Str(value)}\n");

        var layers = new List<Layer> { new("0") };
        foreach (var l in doc.Layers.Concat(doc.Entities.Select(e => e.Layer)))
            if (!layers.Any(x => string.Equals(x.Name, l.Name, StringComparison.OrdinalIgnoreCase))) layers.Add(l);
        var styles = new List<TextStyle> { new("STANDARD", "txt") };
        foreach (var s in doc.TextStyles.Concat(doc.Entities.OfType<Text>().Select(t => t.Style).OfType<TextStyle>()))
            if (!styles.Any(x => string.Equals(x.Name, s.Name, StringComparison.OrdinalIgnoreCase))) styles.Add(s);

        var pts = doc.Entities.SelectMany(Extent).ToList();
        if (pts.Count == 0) pts.Add(new Vector2(0, 0));

        Section("HEADER");
        // This stub always writes R12 (AC1009) and gives no entity a handle; netDxf itself saves
        // only AutoCAD 2000 (AC1015) and later versions, and its files carry handles.
        P(9, "$ACADVER"); P(1, "AC1009");
        P(9, "$DWGCODEPAGE"); P(3, "ANSI_1251");
        P(9, "$INSBASE"); Point(10, new Vector2(0, 0));
        P(9, "$EXTMIN"); Point(10, new Vector2(pts.Min(p => p.X), pts.Min(p => p.Y)));
        P(9, "$EXTMAX"); Point(10, new Vector2(pts.Max(p => p.X), pts.Max(p => p.Y)));
        P(0, "ENDSEC");

        Section("TABLES");
        Table("LTYPE", 1);
        P(0, "LTYPE"); P(2, "CONTINUOUS"); P(70, 0); P(3, "Solid line"); P(72, 65); P(73, 0); P(40, 0.0);
        P(0, "ENDTAB");
        Table("LAYER", layers.Count);
        foreach (var l in layers) { P(0, "LAYER"); P(2, l.Name); P(70, 0); P(62, l.Color.Index); P(6, "CONTINUOUS"); }
        P(0, "ENDTAB");
        Table("STYLE", styles.Count);
        foreach (var s in styles)
        {
            P(0, "STYLE"); P(2, s.Name); P(70, 0); P(40, 0.0); P(41, 1.0); P(50, 0.0); P(71, 0); P(42, 2.5);
            P(3, s.FontFile); P(4, "");
        }
        P(0, "ENDTAB");
        P(0, "ENDSEC");

        Section("BLOCKS");
        P(0, "ENDSEC");

        Section("ENTITIES");
        foreach (var e in doc.Entities)
        {
            switch (e)
            {
                case Line l:
                    Head("LINE", e); Point(10, l.StartPoint); Point(11, l.EndPoint);
                    break;
                case Circle c:
                    Head("CIRCLE", e); Point(10, c.Center); P(40, c.Radius);
                    break;
                case Polyline2D pl:
                    Head("POLYLINE", e); P(66, 1); Point(10, new Vector2(0, 0)); P(70, pl.IsClosed ? 1 : 0);
                    foreach (var v in pl.Vertexes) { Head("VERTEX", e); Point(10, v.Position); P(70, 0); }
                    Head("SEQEND", e);
                    break;
                case Text t:
                    var (h, v2) = Align(t.Alignment);
                    Head("TEXT", e); Point(10, t.Position); P(40, t.Height); P(1, t.Value);
                    if (t.Rotation != 0) P(50, t.Rotation);
                    P(7, t.Style?.Name ?? "STANDARD");
                    if (h != 0) P(72, h);
                    if (h != 0 || v2 != 0) Point(11, t.Position);
                    if (v2 != 0) P(73, v2);
                    break;
            }
        }
        P(0, "ENDSEC");
        P(0, "EOF");

        void Section(string name) { P(0, "SECTION"); P(2, name); }
        void Table(string name, int count) { P(0, "TABLE"); P(2, name); P(70, count); }
        void Head(string type, EntityObject e) { P(0, type); P(8, e.Layer.Name); }
        void Point(int code, Vector2 v) { P(code, v.X); P(code + 10, v.Y); P(code + 20, 0.0); }
    }

    /// <summary>Horizontal (72) and vertical (73) justification codes of a TEXT entity.</summary>
    private static (int H, int V) Align(TextAlignment a) => a switch
    {
        TextAlignment.TopLeft => (0, 3),
        TextAlignment.TopCenter => (1, 3),
        TextAlignment.MiddleLeft => (0, 2),
        TextAlignment.MiddleCenter => (1, 2),
        TextAlignment.MiddleRight => (2, 2),
        _ => (0, 0),
    };

    private static IEnumerable<Vector2> Extent(EntityObject e) => e switch
    {
        Line l => [l.StartPoint, l.EndPoint],
        Circle c => [new(c.Center.X - c.Radius, c.Center.Y - c.Radius), new(c.Center.X + c.Radius, c.Center.Y + c.Radius)],
        Polyline2D p => p.Vertexes.Select(v => v.Position),
        Text t => [t.Position],
        _ => [],
    };

    private static string Str(object value) => value switch
    {
        double d => d.ToString("0.0###########", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => Escape(value?.ToString() ?? ""),
    };

    /// <summary>Characters outside printable ASCII become \U+XXXX, as DXF readers decode them.</summary>
    private static string Escape(string s)
    {
        var b = new StringBuilder(s.Length);
        foreach (char ch in s)
            if (ch >= 0x20 && ch < 0x7F) b.Append(ch);
            else if (ch >= 0x20) b.Append("\\U+").Append(((int)ch).ToString("X4"));
        return b.ToString();
    }
}
