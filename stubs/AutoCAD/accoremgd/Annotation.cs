// Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD .NET API), part 4: texts, block references with attributes, tables, multileaders.
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
namespace Autodesk.AutoCAD.DatabaseServices;

public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomCenter = 8, BaseLeft = 10 }
public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextMid = 4 }
public enum TextVerticalMode { TextBase = 0, TextVerticalMid = 2, TextTop = 3 }

/// Text metrics of the stand-in: no fonts, a glyph is 0.8 of the height wide.
internal static class TextBox
{
    public const double Glyph = 0.8, LineStep = 5.0 / 3;
    public static double Width(string s, double h, double wf = 1) => (s ?? "").Length * h * Glyph * wf;
    public static IEnumerable<Point3d> Box(Point3d origin, double w, double h, double rot, double dx, double dy)
    {
        var m = Matrix3d.Rotation(rot, Vector3d.ZAxis, origin);
        foreach (var (x, y) in new[] { (0.0, 0.0), (w, 0), (w, h), (0, h) }) yield return new Point3d(origin.X + x - dx, origin.Y + y - dy, origin.Z).TransformBy(m);
    }
}

public class DBText : Entity
{
    public string TextString { get; set; } = "";
    public Point3d Position { get; set; }
    public Point3d AlignmentPoint { get; set; }
    public double Height { get; set; } = 2.5;
    public double Rotation { get; set; }
    public double WidthFactor { get; set; } = 1;
    public double Oblique { get; set; }
    public ObjectId TextStyleId { get; set; }
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public TextHorizontalMode HorizontalMode { get; set; }
    public TextVerticalMode VerticalMode { get; set; }
    internal bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
    public AttachmentPoint Justify
    {
        get => VerticalMode == TextVerticalMode.TextBase ? AttachmentPoint.BaseLeft + (int)Math.Min(2, (int)HorizontalMode) : (AttachmentPoint)((3 - (int)VerticalMode) * 3 + 1 + Math.Min(2, (int)HorizontalMode));
        set
        {
            int v = (int)value;
            if (v >= 10) { VerticalMode = TextVerticalMode.TextBase; HorizontalMode = (TextHorizontalMode)(v - 10); }
            else { VerticalMode = (TextVerticalMode)(3 - (v - 1) / 3); HorizontalMode = (TextHorizontalMode)((v - 1) % 3); }
        }
    }
    public override void SetDatabaseDefaults(Database db) { base.SetDatabaseDefaults(db); if (db == null) return; TextStyleId = db.Textstyle; Height = db.Textsize; }
    /// Places Position from AlignmentPoint for a non-default justification, as AutoCAD does.
    public void AdjustAlignment(Database db)
    {
        if (IsDefaultAlignment) { AlignmentPoint = Position; return; }
        // The db argument goes unused here: the width is the glyph estimate, whereas AutoCAD
        // measures the text with its text style.
        double w = TextBox.Width(TextString, Height, WidthFactor);
        double dx = HorizontalMode switch { TextHorizontalMode.TextCenter or TextHorizontalMode.TextMid => w / 2, TextHorizontalMode.TextRight => w, _ => 0 };
        double dy = VerticalMode switch { TextVerticalMode.TextTop => Height, TextVerticalMode.TextVerticalMid => Height / 2, _ => 0 };
        if (HorizontalMode == TextHorizontalMode.TextMid) dy = Height / 2;
        Position = AlignmentPoint + new Vector3d(-dx, -dy, 0).RotateBy(Rotation, Vector3d.ZAxis);
    }
    internal override IEnumerable<Point3d> ExtentPoints() => TextBox.Box(Position, TextBox.Width(TextString, Height, WidthFactor), Height, Rotation, 0, 0);
    public override void TransformBy(Matrix3d m)
    {
        var dir = Vector3d.XAxis.RotateBy(Rotation, Vector3d.ZAxis).TransformBy(m);
        Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
        Height *= m.ScaleFactor; Rotation = Math.Atan2(dir.Y, dir.X);
    }
}

public sealed class AttributeDefinition : DBText
{
    public AttributeDefinition() { }
    public AttributeDefinition(Point3d position, string text, string tag, string prompt, ObjectId style) { Position = position; TextString = text; Tag = tag; Prompt = prompt; TextStyleId = style; }
    public string Tag { get; set; } = "";
    public string Prompt { get; set; } = "";
    public bool Constant { get; set; }
    public bool Invisible { get; set; }
    public bool Preset { get; set; }
    public bool LockPositionInBlock { get; set; }
}

public sealed class AttributeReference : DBText
{
    public AttributeReference() { }
    internal MText MAtt;
    public string Tag { get; set; } = "";
    public bool Invisible { get; set; }
    public bool IsMirroredInX { get; set; }
    public bool IsMirroredInY { get; set; }
    public bool IsMTextAttribute => MAtt != null;
    public MText MTextAttribute { get => (MText)MAtt?.Clone(); set => MAtt = (MText)value?.Clone(); }
    public void UpdateMTextAttribute() { if (MAtt != null) TextString = MAtt.Text; }
    internal override void CloneParts() => MAtt = (MText)MAtt?.Clone();
    public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d blockTransform)
    {
        Tag = def.Tag; TextString = def.TextString; Position = def.Position; AlignmentPoint = def.AlignmentPoint; Height = def.Height; Rotation = def.Rotation;
        WidthFactor = def.WidthFactor; HorizontalMode = def.HorizontalMode; VerticalMode = def.VerticalMode; TextStyleId = def.TextStyleId; Invisible = def.Invisible;
        LayerName = def.LayerName; Color = def.Color;
        TransformBy(blockTransform);
    }
}

public sealed class AttributeCollection : IEnumerable<ObjectId>
{
    private readonly BlockReference _owner;
    internal AttributeCollection(BlockReference owner) { _owner = owner; }
    public int Count => _owner.Atts.Count;
    public ObjectId this[int i] => _owner.Atts[i].ObjectId;
    public ObjectId AppendAttribute(AttributeReference a)
    {
        _owner.Atts.Add(a);
        // When the owner has no database, this stub only keeps the attribute in its list; AutoCAD
        // requires the block reference to be in a database before AppendAttribute.
        if (_owner.Db != null) _owner.Db.AddObject(a, _owner.ObjectId);
        return a.ObjectId;
    }
    public IEnumerator<ObjectId> GetEnumerator() => _owner.Atts.Where(a => !a.Erased).Select(a => a.ObjectId).ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class DynamicBlockReferenceProperty
{
    public string PropertyName { get; }
    public object Value { get; set; }
    public bool ReadOnly { get; }
    public bool Show { get; }
    public short UnitsType { get; }
    /// <summary>
    /// Always an empty array in this stub; AutoCAD lists the values a dynamic property may take.
    /// </summary>
    public object[] GetAllowedValues() => Array.Empty<object>();
}
public sealed class DynamicBlockReferencePropertyCollection : List<DynamicBlockReferenceProperty> { }

public enum FieldCodeFlags { FieldCode = 1, AddMarkers = 16 }
/// A text field; the stand-in evaluates CustomDP.* (drawing custom properties) and writes the result into its owner's text.
public sealed class Field : DBObject
{
    public string Code { get; set; } = "";
    public string GetFieldCode(FieldCodeFlags flags) => (flags & FieldCodeFlags.AddMarkers) != 0 || !Code.StartsWith("%<") ? Code : Code[2..^2];
    /// <summary>
    /// The context argument is ignored, and only CustomDP codes are replaced; any other field code
    /// stays in the text exactly as written, where AutoCAD evaluates it.
    /// </summary>
    public void Evaluate(int context, Database db)
    {
        var s = Regex.Replace(Code, @"%<\\AcVar CustomDP\.([^>%\\]+)[^>]*>%", m => db.SummaryInfo.Custom.TryGetValue(m.Groups[1].Value.Trim(), out var v) ? v : "####");
        if (Owner.Obj is DBText t) t.TextString = s; else if (Owner.Obj is MText mt) mt.Contents = s;
    }
}

public class BlockReference : Entity
{
    internal List<AttributeReference> Atts = new();
    public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
    public Point3d Position { get; set; }
    public ObjectId BlockTableRecord { get; set; }
    public ObjectId DynamicBlockTableRecord => BlockTableRecord;
    /// Dynamic blocks are not modelled: no block is dynamic, the property collection is empty.
    public bool IsDynamicBlock => false;
    public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection { get; } = new();
    public string Name => (BlockTableRecord.Obj as BlockTableRecord)?.Name ?? "";
    public double Rotation { get; set; }
    public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public AttributeCollection AttributeCollection => new(this);
    public Matrix3d BlockTransform
    {
        get
        {
            var origin = (BlockTableRecord.Obj as BlockTableRecord)?.Origin ?? Point3d.Origin;
            var s = ScaleFactors; var sc = Matrix3d.FromAxes(Vector3d.XAxis * s.X, Vector3d.YAxis * s.Y, Vector3d.ZAxis * s.Z, default);
            return Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * sc * Matrix3d.Displacement(Point3d.Origin - origin);
        }
    }
    internal virtual IEnumerable<Entity> Content() => (BlockTableRecord.Obj as BlockTableRecord)?.Ents.Where(i => !i.IsErased).Select(i => i.Obj).OfType<Entity>().Where(e => e is not AttributeDefinition) ?? Enumerable.Empty<Entity>();
    internal override IEnumerable<Point3d> ExtentPoints()
    {
        var m = BlockTransform;
        foreach (var e in Content())
        {
            Extents3d x; try { x = e.GeometricExtents; } catch (Runtime.Exception) { continue; }
            x.TransformBy(m); yield return x.MinPoint; yield return x.MaxPoint;
        }
        foreach (var a in Atts.Where(a => !a.Erased && !a.Invisible)) foreach (var p in a.ExtentPoints()) yield return p;
        yield return Position;
    }
    public override void TransformBy(Matrix3d m)
    {
        var dir = Vector3d.XAxis.RotateBy(Rotation, Vector3d.ZAxis).TransformBy(m);
        double k = m.ScaleFactor;
        Position = Position.TransformBy(m); Rotation = Math.Atan2(dir.Y, dir.X);
        ScaleFactors = new Scale3d(ScaleFactors.X * k, ScaleFactors.Y * k, ScaleFactors.Z * k);
        foreach (var a in Atts) a.TransformBy(m);
    }
    public override void Explode(DBObjectCollection result)
    {
        var m = BlockTransform;
        // Content() leaves out attribute definitions and the attribute references are not added,
        // so neither reaches result; AutoCAD's Explode returns the block's attribute definitions
        // among the pieces.
        foreach (var e in Content()) { var c = e.GetTransformedCopy(m); if (c.LayerName == "0") c.LayerName = LayerName; result.Add(c); }
    }
    internal override IEnumerable<DBObject> Children() => Atts;
    /// Its attributes go (and come back) with it, as they are owned by it.
    public override void Erase(bool erasing) { base.Erase(erasing); foreach (var a in Atts) a.Erase(erasing); }
    internal override void CloneParts() => Atts = Atts.Select(a => (AttributeReference)a.Clone()).ToList();

}

public class MText : Entity
{
    public string Contents { get; set; } = "";
    /// Contents without MText format codes.
    public string Text => Regex.Replace(Regex.Replace(Contents ?? "", @"\\P", "\n"), @"\\[A-Za-z][^;\\{}]*;|[{}]|\\[A-Za-z]", "");
    public Point3d Location { get; set; }
    public double TextHeight { get; set; } = 2.5;
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    internal Vector3d Direction { get => Vector3d.XAxis.RotateBy(Rotation, Vector3d.ZAxis); set => Rotation = Math.Atan2(value.Y, value.X); }
    public double LineSpacingFactor { get; set; } = 1;
    public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
    public ObjectId TextStyleId { get; set; }
    public bool BackgroundFill { get; set; }
    public bool UseBackgroundColor { get; set; }
    public double BackgroundScaleFactor { get; set; } = 1.5;
    private string[] Lines => Text.Split('\n');
    public double ActualWidth { get { double w = Lines.Max(l => TextBox.Width(l, TextHeight)); return Width > 0 ? Math.Min(w, Math.Max(Width, TextHeight)) : w; } }
    public double ActualHeight
    {
        get
        {
            // Wrapped lines are counted from the glyph-width estimate, as line width over the wrap
            // width rounded up, not at word breaks as AutoCAD wraps them.
            int n = Width > 0 ? Lines.Sum(l => Math.Max(1, (int)Math.Ceiling(TextBox.Width(l, TextHeight) / Math.Max(Width, TextHeight)))) : Lines.Length;
            return TextHeight + (n - 1) * TextHeight * TextBox.LineStep * LineSpacingFactor;
        }
    }
    public override void SetDatabaseDefaults(Database db) { base.SetDatabaseDefaults(db); if (db == null) return; TextStyleId = db.Textstyle; TextHeight = db.Textsize; }
    internal override IEnumerable<Point3d> ExtentPoints()
    {
        double w = ActualWidth, h = ActualHeight; int a = (int)Attachment; if (a > 9) a -= 3;
        double dx = (a - 1) % 3 * w / 2, dy = h - (a - 1) / 3 * h / 2;
        return TextBox.Box(Location, w, h, Rotation, dx, dy);
    }
    public override void TransformBy(Matrix3d m)
    {
        var dir = Direction.TransformBy(m); double k = m.ScaleFactor;
        Location = Location.TransformBy(m); TextHeight *= k; Width *= k; Height *= k; Rotation = Math.Atan2(dir.Y, dir.X);
    }
    public override void Explode(DBObjectCollection result)
    {
        // Each line is placed below Location as for TopLeft, whatever Attachment is, and Width
        // wrapping is not applied; AutoCAD puts the pieces where the text is drawn.
        var l = Lines;
        for (int i = 0; i < l.Length; i++)
            result.Add(new DBText { TextString = l[i], Height = TextHeight, Rotation = Rotation, TextStyleId = TextStyleId, LayerName = LayerName, Color = Color, Position = Location + new Vector3d(0, -TextHeight - i * TextHeight * TextBox.LineStep, 0).RotateBy(Rotation, Vector3d.ZAxis) });
    }
}

public enum ContentType { MTextContent = 2 }
public enum TextAttachmentType { AttachmentBottomOfBottom = 7, AttachmentBottomLine = 8 }
public enum LeaderDirectionType { LeftLeader = 1, RightLeader = 2 }
public enum TextAlignmentType { LeftAlignment = 0, RightAlignment = 2 }
public enum TextAttachmentDirection { AttachmentHorizontal = 0 }

/// Multileader: leaders of leader lines (vertex lists), and an MText label placed at TextLocation.
public sealed class MLeader : Entity
{
    internal List<(int Leader, List<Point3d> Pts)> LinesV = new();
    internal Dictionary<LeaderDirectionType, TextAttachmentType> Attach = new();
    private int _leaders;
    private MText _mtext;
    public ContentType ContentType { get; set; } = ContentType.MTextContent;
    public MText MText { get => _mtext == null ? null : (MText)_mtext.Clone(); set => _mtext = value == null ? null : (MText)value.Clone(); }
    public Point3d TextLocation { get => _mtext?.Location ?? default; set { _mtext ??= new MText(); _mtext.Location = value; } }
    public ObjectId TextStyleId { get; set; }
    public double TextHeight { get; set; } = 2.5;
    public bool EnableLanding { get; set; } = true;
    public bool EnableDogleg { get; set; } = true;
    public double LandingGap { get; set; }
    public double ArrowSize { get; set; } = 2.5;
    public TextAlignmentType TextAlignmentType { get; set; }
    public TextAttachmentDirection TextAttachmentDirection { get; set; }
    public int LeaderLineCount => LinesV.Count;
    public void SetTextAttachmentType(TextAttachmentType t, LeaderDirectionType d) => Attach[d] = t;
    public int AddLeader() => _leaders++;
    public int AddLeaderLine(int leaderIndex) { LinesV.Add((leaderIndex, new List<Point3d>())); return LinesV.Count - 1; }
    public int AddLeaderLine(Point3d point) { LinesV.Add((AddLeader(), new List<Point3d> { point })); return LinesV.Count - 1; }
    public void AddFirstVertex(int line, Point3d p) => LinesV[line].Pts.Insert(0, p);
    public void AddLastVertex(int line, Point3d p) => LinesV[line].Pts.Add(p);
    public Point3d GetFirstVertex(int line) => LinesV[line].Pts[0];
    public Point3d GetLastVertex(int line) => LinesV[line].Pts[^1];
    public System.Collections.ArrayList GetLeaderIndexes() => new(LinesV.Select(l => l.Leader).Distinct().ToList());
    public System.Collections.ArrayList GetLeaderLineIndexes(int leader) => new(Enumerable.Range(0, LinesV.Count).Where(i => LinesV[i].Leader == leader).ToList());
    public void RemoveLeader(int leader) => LinesV.RemoveAll(l => l.Leader == leader);
    /// <summary>
    /// Empty body: the direction is dropped, where AutoCAD sets the dogleg direction of that
    /// leader.
    /// </summary>
    public void SetDogleg(int leader, Vector3d direction) { }
    internal override IEnumerable<Point3d> ExtentPoints() => LinesV.SelectMany(l => l.Pts).Concat(_mtext?.ExtentPoints() ?? Enumerable.Empty<Point3d>());
    public override void TransformBy(Matrix3d m)
    {
        foreach (var l in LinesV) for (int i = 0; i < l.Pts.Count; i++) l.Pts[i] = l.Pts[i].TransformBy(m);
        _mtext?.TransformBy(m); TextHeight *= m.ScaleFactor;
    }
    internal override void CloneParts() { LinesV = LinesV.Select(l => (l.Leader, l.Pts.ToList())).ToList(); Attach = new(Attach); _mtext = (MText)_mtext?.Clone(); }
    public override void Explode(DBObjectCollection result)
    {
        foreach (var l in LinesV) for (int i = 0; i + 1 < l.Pts.Count; i++) result.Add(new Line(l.Pts[i], l.Pts[i + 1]) { LayerName = LayerName });
        if (_mtext != null) { var t = (MText)_mtext.Clone(); t.LayerName = LayerName; result.Add(t); }
    }
}
