// Stand-in for Autodesk.AutoCAD.DatabaseServices table API (AutoCAD .NET API): Table entity with rows, columns, cells, merges; table styles.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
namespace Autodesk.AutoCAD.DatabaseServices;

public enum CellAlignment { TopCenter = 2, MiddleLeft = 4, MiddleCenter = 5 }
public enum RowType { DataRow = 1, TitleRow = 2, HeaderRow = 4 }
public enum FormatOption { FormatOptionNone = 0, None = 0 }

public sealed class TableStyle : DBObject
{
    internal Dictionary<int, double> Heights = new();
    internal Dictionary<int, CellAlignment> Aligns = new();
    internal Dictionary<int, ObjectId> TextStyles = new();
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public double HorizontalCellMargin { get; set; } = 1.5;
    public double VerticalCellMargin { get; set; } = 1.5;
    public void SetTextHeight(double h, int rowTypes) { foreach (var r in Types(rowTypes)) Heights[r] = h; }
    public void SetAlignment(CellAlignment a, int rowTypes) { foreach (var r in Types(rowTypes)) Aligns[r] = a; }
    public void SetTextStyle(ObjectId style, int rowTypes) { foreach (var r in Types(rowTypes)) TextStyles[r] = style; }
    public double TextHeight(RowType r) => Heights.TryGetValue((int)r, out var h) ? h : 4.5;
    public CellAlignment Alignment(RowType r) => Aligns.TryGetValue((int)r, out var a) ? a : r == RowType.DataRow ? CellAlignment.TopCenter : CellAlignment.MiddleCenter;
    public ObjectId TextStyle(RowType r) => TextStyles.TryGetValue((int)r, out var s) ? s : ObjectId.Null;
    public ObjectId PostTableStyleToDatabase(Database db, string name) { Name = name; return ((DBDictionary)db.TableStyleDictionaryId.Obj).SetAt(name, this); }
    private static IEnumerable<int> Types(int mask) => new[] { 1, 2, 4 }.Where(t => (mask & t) != 0);
    internal override void CloneParts() { Heights = new(Heights); Aligns = new(Aligns); TextStyles = new(TextStyles); }
}

public sealed class CellRange
{
    private CellRange(int r1, int c1, int r2, int c2) { TopRow = r1; LeftColumn = c1; BottomRow = r2; RightColumn = c2; }
    public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
    {
        if (topRow < 0 || leftColumn < 0 || bottomRow >= table.NR || rightColumn >= table.NC || bottomRow < topRow || rightColumn < leftColumn) throw new Runtime.Exception(ErrorStatus.InvalidInput);
        return new CellRange(topRow, leftColumn, bottomRow, rightColumn);
    }
    internal int TopRow { get; }
    internal int LeftColumn { get; }
    internal int BottomRow { get; }
    internal int RightColumn { get; }
}

public enum DataType { Double = 2 }
public enum UnitType { Unitless = 0 }
public readonly record struct DataTypeParameter(DataType DataType, UnitType UnitType);

public sealed class CellContent
{
    public DataTypeParameter DataType { get; set; }
    public string DataFormat { get; set; } = "";
    public string TextString { get; set; } = "";
    public double? TextHeight { get; set; }
    public ObjectId TextStyleId { get; set; }
    public bool HasFormula => TextString.StartsWith("%<\\AcExpr", StringComparison.Ordinal);
}

public sealed class CellContentsCollection : IEnumerable<CellContent>
{
    internal readonly List<CellContent> Items;
    internal CellContentsCollection(List<CellContent> items) { Items = items; }
    public int Count => Items.Count;
    public CellContent this[int i] => Items[i];
    public IEnumerator<CellContent> GetEnumerator() => Items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

internal sealed class CellData
{
    public List<CellContent> Contents = new() { new CellContent() };
    public CellAlignment? Alignment;
    public Color Background;
    /// <summary>
    /// Copies each content's text, height and text style, but not its data type or data format.
    /// AutoCAD keeps those when a table is copied.
    /// </summary>
    public CellData Copy() => new() { Contents = Contents.Select(c => new CellContent { TextString = c.TextString, TextHeight = c.TextHeight, TextStyleId = c.TextStyleId }).ToList(), Alignment = Alignment, Background = Background };
}

public sealed class Cell
{
    private readonly Table _t; private readonly int _r, _c;
    internal Cell(Table t, int r, int c) { _t = t; _r = r; _c = c; }
    private CellData D => _t.Data[_r][_c];
    public string TextString { get => D.Contents.Count == 0 ? "" : D.Contents[0].TextString; set { if (D.Contents.Count == 0) D.Contents.Add(new CellContent()); D.Contents[0].TextString = value ?? ""; } }
    /// <summary>
    /// The format option is ignored and the stored text comes back unformatted. AutoCAD formats the
    /// cell's value according to the option.
    /// </summary>
    public string GetTextString(FormatOption option) => TextString;
    public double? TextHeight { get => D.Contents.FirstOrDefault()?.TextHeight ?? _t.StyleHeight(_r); set { foreach (var c in D.Contents) c.TextHeight = value; } }
    public ObjectId TextStyleId { get => D.Contents.FirstOrDefault()?.TextStyleId ?? ObjectId.Null; set { foreach (var c in D.Contents) c.TextStyleId = value; } }
    public CellAlignment? Alignment { get => D.Alignment ?? _t.Style?.Alignment(_t.RowTypeOf(_r)); set => D.Alignment = value; }
    public Color BackgroundColor { get => D.Background; set => D.Background = value; }
    public CellContentsCollection Contents => new(D.Contents);
    public DataTypeParameter DataType { get => D.Contents.FirstOrDefault()?.DataType ?? default; set { foreach (var c in D.Contents) c.DataType = value; } }
    public string DataFormat { get => D.Contents.FirstOrDefault()?.DataFormat ?? ""; set { foreach (var c in D.Contents) c.DataFormat = value; } }
}

public sealed class CellCollection
{
    private readonly Table _t;
    internal CellCollection(Table t) { _t = t; }
    public Cell this[int row, int column] => row < 0 || column < 0 || row >= _t.NR || column >= _t.NC ? throw new Runtime.Exception(ErrorStatus.InvalidInput) : new Cell(_t, row, column);
}

/// A table row (named TableRow: the plug-in never names the type, and "Row" clashes with its own Row).
public sealed class TableRow
{
    private readonly Table _t; private readonly int _i;
    internal TableRow(Table t, int i) { _t = t; _i = i; }
    public double Height { get => _t.RowH[_i]; set => _t.RowH[_i] = value; }
    public string Style { get => _t.RowStyle[_i]; set => _t.RowStyle[_i] = value; }
}
public sealed class Column
{
    private readonly Table _t; private readonly int _i;
    internal Column(Table t, int i) { _t = t; _i = i; }
    public double Width { get => _t.ColW[_i]; set => _t.ColW[_i] = value; }
}
public sealed class RowsCollection : IEnumerable<TableRow>
{
    private readonly Table _t;
    internal RowsCollection(Table t) { _t = t; }
    public int Count => _t.NR;
    public TableRow this[int i] => new(_t, i);
    public IEnumerator<TableRow> GetEnumerator() => Enumerable.Range(0, Count).Select(i => this[i]).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
public sealed class ColumnsCollection : IEnumerable<Column>
{
    private readonly Table _t;
    internal ColumnsCollection(Table t) { _t = t; }
    public int Count => _t.NC;
    public Column this[int i] => new(_t, i);
    public IEnumerator<Column> GetEnumerator() => Enumerable.Range(0, Count).Select(i => this[i]).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

internal readonly record struct Merge(int R1, int C1, int R2, int C2) { public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2; }

/// Table entity: Position is its top-left corner; rows run down, columns run right. As in AutoCAD, a table is a block
/// reference to its own anonymous block (*T1, *T2...) holding its graphics, made when it joins a database and redone on
/// RecomputeTableBlock and when a transaction that changed it commits.
public sealed class Table : BlockReference
{
    internal List<List<CellData>> Data = new();
    internal List<double> RowH = new(), ColW = new();
    internal List<string> RowStyle = new();
    internal List<Merge> Merges = new();
    public Table() : base(Point3d.Origin, ObjectId.Null) { }
    internal int NR => RowH.Count;
    internal int NC => ColW.Count;
    public ObjectId TableStyle { get; set; }
    internal TableStyle Style => TableStyle.Obj as TableStyle;
    internal RowType RowTypeOf(int r) => RowStyle[r] switch { "_TITLE" => RowType.TitleRow, "_HEADER" => RowType.HeaderRow, "_DATA" => RowType.DataRow, _ => r == 0 ? RowType.TitleRow : r == 1 ? RowType.HeaderRow : RowType.DataRow };
    internal double? StyleHeight(int r) => Style?.TextHeight(RowTypeOf(r));
    public CellCollection Cells => new(this);
    public RowsCollection Rows => new(this);
    public ColumnsCollection Columns => new(this);
    public double Width => ColW.Sum();
    public double Height => RowH.Sum();
    public void SetSize(int rows, int columns)
    {
        if (rows < 1 || columns < 1) throw new Runtime.Exception(ErrorStatus.InvalidInput);
        double rh = RowH.Count > 0 ? RowH[^1] : 10, cw = ColW.Count > 0 ? ColW[^1] : 25;
        while (RowH.Count < rows) { RowH.Add(rh); RowStyle.Add(""); Data.Add(new List<CellData>()); }
        while (RowH.Count > rows) { RowH.RemoveAt(RowH.Count - 1); RowStyle.RemoveAt(RowStyle.Count - 1); Data.RemoveAt(Data.Count - 1); }
        while (ColW.Count < columns) ColW.Add(cw);
        while (ColW.Count > columns) ColW.RemoveAt(ColW.Count - 1);
        foreach (var row in Data) { while (row.Count < columns) row.Add(new CellData()); while (row.Count > columns) row.RemoveAt(row.Count - 1); }
        Merges.RemoveAll(m => m.R2 >= rows || m.C2 >= columns);
    }
    public void MergeCells(CellRange r)
    {
        var m = new Merge(r.TopRow, r.LeftColumn, r.BottomRow, r.RightColumn);
        if (Merges.Any(o => o.R1 <= m.R2 && m.R1 <= o.R2 && o.C1 <= m.C2 && m.C1 <= o.C2)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "cells already merged");
        Merges.Add(m);
    }
    public void UnmergeCells(CellRange r) => Merges.RemoveAll(o => o.R1 <= r.BottomRow && r.TopRow <= o.R2 && o.C1 <= r.RightColumn && r.LeftColumn <= o.C2);
    /// <summary>
    /// forceUpdate is ignored: whenever the table is in a database, its block is emptied and filled
    /// again.
    /// </summary>
    public void RecomputeTableBlock(bool forceUpdate)
    {
        if (Db == null) return;
        var tm = Db.TransactionManager;
        if (BlockTableRecord.Obj is not BlockTableRecord b || b.Db != Db || b.Erased)
        {
            int n = 1; while (Db.Blocks.Has("*T" + n)) n++;
            b = new BlockTableRecord { Name = "*T" + n };
            Db.Blocks.Add(b); tm.AddNewlyCreatedDBObject(b, true);
            BlockTableRecord = b.ObjectId;
        }
        foreach (var id in b.Ents.ToList()) Db.Detach(id.Obj);
        foreach (var e in Graphics(Point3d.Origin, 0, "0")) { b.AppendEntity(e); tm.AddNewlyCreatedDBObject(e, true); }
    }
    /// Its block goes (and comes back) with it: AutoCAD keeps no anonymous block that nothing references.
    public override void Erase(bool erasing)
    {
        base.Erase(erasing);
        if (BlockTableRecord.Obj is not BlockTableRecord b) return;
        b.Erase(erasing); foreach (var id in b.Ents) id.Obj.Erase(erasing);
    }
    internal override IEnumerable<Entity> Content() => Enumerable.Empty<Entity>();
    internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; yield return Position + new Vector3d(Width, -Height, 0).RotateBy(Rotation, Vector3d.ZAxis); }
    public override void TransformBy(Matrix3d m)
    {
        double k = m.ScaleFactor; base.TransformBy(m);
        ScaleFactors = new Scale3d(1);
        for (int i = 0; i < NR; i++) RowH[i] *= k;
        for (int i = 0; i < NC; i++) ColW[i] *= k;
        foreach (var c in Data.SelectMany(r => r)) foreach (var t in c.Contents) if (t.TextHeight.HasValue) t.TextHeight *= k;
    }
    public override void Explode(DBObjectCollection result) { foreach (var e in Graphics(Position, Rotation, LayerName)) result.Add(e); }
    /// Grid lines and one MText a cell (merged cells once, spanning their range), the top-left corner at the given point.
    private IEnumerable<Entity> Graphics(Point3d at, double rotation, string layer)
    {
        var rot = Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin);
        Point3d P(double x, double y) => at + new Vector3d(x, -y, 0).TransformBy(rot);
        double W = Width, y0 = 0;
        // Row and column lines run the full width and height, through merged ranges too. AutoCAD
        // leaves out the borders inside a merge.
        for (int i = 0; i <= NR; i++) { yield return new Line(P(0, y0), P(W, y0)) { LayerName = layer }; if (i < NR) y0 += RowH[i]; }
        double x0 = 0;
        for (int j = 0; j <= NC; j++) { yield return new Line(P(x0, 0), P(x0, Height)) { LayerName = layer }; if (j < NC) x0 += ColW[j]; }
        for (int i = 0; i < NR; i++)
            for (int j = 0; j < NC; j++)
            {
                var mg = Merges.FirstOrDefault(m => m.Contains(i, j));
                if (Merges.Any(m => m.Contains(i, j)) && (mg.R1 != i || mg.C1 != j)) continue;
                var cell = Cells[i, j]; if (string.IsNullOrEmpty(cell.TextString)) continue;
                double x = ColW.Take(j).Sum(), y = RowH.Take(i).Sum();
                // Text is placed one unit in from the cell's top-left corner, whatever the cell's
                // alignment, margins or background color. AutoCAD applies all of these.
                yield return new MText { Contents = cell.TextString, TextHeight = cell.TextHeight ?? 2.5, Location = P(x + 1, y + 1), Rotation = rotation, LayerName = layer, TextStyleId = cell.TextStyleId };
            }
    }
    internal override void CloneParts()
    {
        base.CloneParts();
        BlockTableRecord = default;
        Data = Data.Select(r => r.Select(c => c.Copy()).ToList()).ToList(); RowH = RowH.ToList(); ColW = ColW.ToList(); RowStyle = RowStyle.ToList(); Merges = Merges.ToList();
    }
}
