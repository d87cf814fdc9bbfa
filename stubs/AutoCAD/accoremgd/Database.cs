// Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD .NET API), part 2: the in-memory Database, its tables and records, layouts.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
namespace Autodesk.AutoCAD.DatabaseServices;

public sealed partial class Database : RXObject
{
    internal readonly Dictionary<long, DBObject> ByHandle = new();
    private long _next = 1;
    private static long _ptr;
    internal BlockTable Blocks; internal LayerTable Layers; internal TextStyleTable Styles; internal DimStyleTable DimStyles;
    internal LinetypeTable Linetypes; internal RegAppTable RegApps; internal DBDictionary Nod;

    /// <summary>
    /// The noDocument flag is ignored. When buildDefaultDrawing is false, the tables and the
    /// named-object dictionary stay null until a file is read.
    /// </summary>
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        TransactionManager = new TransactionManager(this);
        // Each database gets the next value of a shared counter here, not the address of a native
        // object as in AutoCAD.
        UnmanagedObject = (IntPtr)System.Threading.Interlocked.Increment(ref _ptr);
        if (buildDefaultDrawing) BuildDefault();
    }

    internal void BuildDefault()
    {
        Blocks = Root(new BlockTable()); Layers = Root(new LayerTable()); Styles = Root(new TextStyleTable()); DimStyles = Root(new DimStyleTable());
        Linetypes = Root(new LinetypeTable()); RegApps = Root(new RegAppTable()); Nod = Root(new DBDictionary());
        foreach (var n in new[] { "ACAD_GROUP", "ACAD_LAYOUT", "ACAD_TABLESTYLE" }) Nod.SetAt(n, new DBDictionary());
        Layers.Add(new LayerTableRecord { Name = "0" });
        foreach (var n in new[] { "ByBlock", "ByLayer", "Continuous" }) Linetypes.Add(new LinetypeTableRecord { Name = n });
        Styles.Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
        DimStyles.Add(new DimStyleTableRecord { Name = "Standard" });
        RegApps.Add(new RegAppTableRecord { Name = "ACAD" });
        ((DBDictionary)TableStyleDictionaryId.Obj).SetAt("Standard", new TableStyle { Name = "Standard" });
        AddSpace(BlockTableRecord.ModelSpace, "Model", 0);
        AddSpace(BlockTableRecord.PaperSpace, "Layout1", 1);
        Clayer = Layers["0"]; Textstyle = Styles["Standard"]; Dimstyle = DimStyles["Standard"]; Tablestyle = TableStyleDictionaryId.Obj is DBDictionary d ? d.GetAt("Standard") : default;
        Celtype = Linetypes["ByLayer"];
    }
    private T Root<T>(T o) where T : DBObject { AddObject(o, default); return o; }
    internal void AddSpace(string block, string layout, int tab)
    {
        var btr = new BlockTableRecord { Name = block };
        Blocks.Add(btr);
        var l = new Layout { LayoutName = layout, TabOrder = tab, BlockTableRecordId = btr.ObjectId, ModelType = tab == 0 };
        ((DBDictionary)LayoutDictionaryId.Obj).SetAt(layout, l);
        btr.LayoutId = l.ObjectId;
    }

    /// Gives the object and everything it owns a handle in this database.
    internal void AddObject(DBObject o, ObjectId owner)
    {
        if (o.Db != null && o.Db != this) throw new Runtime.Exception(ErrorStatus.WrongDatabase);
        o.Owner = owner;
        if (o.Db == null) { o.Db = this; o.H = _next++; ByHandle[o.H] = o; }
        foreach (var c in o.Children().Where(c => c != null && c.Db == null).ToList()) AddObject(c, o.ObjectId);
        if (o is Table t) t.RecomputeTableBlock(true);
        ObjectAppended?.Invoke(this, new ObjectEventArgs(o));
    }
    internal void AddLoaded(DBObject o, long h) { o.Db = this; o.H = h; ByHandle[h] = o; _next = Math.Max(_next, h + 1); }
    internal void Detach(DBObject o)
    {
        if (o.Owner.Obj is BlockTableRecord b) b.Ents.Remove(o.ObjectId);
        else if (o.Owner.Obj is SymbolTable t) t.Items.Remove(o.ObjectId);
        else if (o.Owner.Obj is DBDictionary d) d.Remove(o.ObjectId);
        o.Erased = true;
    }
    internal void RaiseErased(DBObject o, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(o, erased));
    internal void RaiseModified(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));

    public event ObjectEventHandler ObjectAppended;
    public event ObjectEventHandler ObjectModified;
    public event ObjectErasedEventHandler ObjectErased;
    public event DatabaseIOEventHandler BeginSave;
    public event DatabaseIOEventHandler SaveComplete;

    public TransactionManager TransactionManager { get; }
    public IntPtr UnmanagedObject { get; }
    public bool IsDisposed { get; private set; }
    /// <summary>
    /// This only sets the flag, whereas AutoCAD also releases the database's native object.
    /// </summary>
    public override void Dispose() => IsDisposed = true;
    public string Filename { get; internal set; } = "";
    /// <summary>
    /// This is fixed at AC1032, whereas AutoCAD reports the version of the file that was read.
    /// </summary>
    public DwgVersion OriginalFileVersion => DwgVersion.AC1032;
    public Handle Handseed => new Handle(_next);
    internal ObjectId ModelSpaceId => Blocks[BlockTableRecord.ModelSpace];
    internal DBDictionary GroupDictionary => (DBDictionary)GroupDictionaryId.Obj;

    public ObjectId BlockTableId => Blocks.ObjectId;
    public ObjectId LayerTableId => Layers.ObjectId;
    public ObjectId TextStyleTableId => Styles.ObjectId;
    public ObjectId DimStyleTableId => DimStyles.ObjectId;
    public ObjectId LinetypeTableId => Linetypes.ObjectId;
    public ObjectId RegAppTableId => RegApps.ObjectId;
    public ObjectId NamedObjectsDictionaryId => Nod.ObjectId;
    public ObjectId GroupDictionaryId => Nod.GetAt("ACAD_GROUP");
    public ObjectId LayoutDictionaryId => Nod.GetAt("ACAD_LAYOUT");
    public ObjectId TableStyleDictionaryId => Nod.GetAt("ACAD_TABLESTYLE");
    public ObjectId LayerZero => Layers["0"];
    public ObjectId ContinuousLinetype => Linetypes["Continuous"];
    public ObjectId ByLayerLinetype => Linetypes["ByLayer"];
    internal ObjectId Clayer { get; set; }
    public ObjectId Textstyle { get; set; }
    public ObjectId Dimstyle { get; set; }
    public ObjectId Tablestyle { get; set; }
    public ObjectId Celtype { get; set; }
    public Color Cecolor { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    public LineWeight Celweight { get; set; } = LineWeight.ByLayer;
    public double Celtscale { get; set; } = 1;
    public double Textsize { get; set; } = 2.5;
    internal double Ltscale { get; set; } = 1;
    public bool LineWeightDisplay { get; set; }
    public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
    public AnnotationScale Cannoscale { get; set; } = new AnnotationScale { Name = "1:1", PaperUnits = 1, DrawingUnits = 1 };
    public DatabaseSummaryInfo SummaryInfo { get; set; } = new DatabaseSummaryInfo();
    public bool TryGetObjectId(Handle h, out ObjectId id)
    {
        id = ByHandle.TryGetValue(h.Value, out var o) ? o.ObjectId : ObjectId.Null;
        return !id.IsNull;
    }

    /// <summary>
    /// This only makes the style current here, whereas AutoCAD copies the style's values into the
    /// database's dimension variables.
    /// </summary>
    public void SetDimstyleData(DimStyleTableRecord style) => Dimstyle = style.ObjectId;

    /// Copies objects (and what they own) of this database under an owner of another database (or this one).
    public void WblockCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping map, DuplicateRecordCloning cloning, bool deferTranslation) => CloneInto(ids, owner, map);
    /// <summary>
    /// Any target database is accepted here, whereas AutoCAD requires a deep clone to stay within
    /// one database.
    /// </summary>
    public void DeepCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping map, bool deferTranslation) => CloneInto(ids, owner, map);
    private static void CloneInto(ObjectIdCollection ids, ObjectId owner, IdMapping map)
    {
        var target = owner.Database;
        foreach (var id in ids)
        {
            var src = id.Obj;
            if (src is SymbolTableRecord && owner.Obj is SymbolTable && src.Db != target) { map.Map[id] = target.Import(id); continue; }
            var c = (DBObject)src.Clone();
            if (src.Db != target) target.FixRefs(c);
            if (c is Entity e && owner.Obj is BlockTableRecord b) b.AppendEntity(e);
            else if (owner.Obj is DBDictionary d) d.SetAt(src.Db.NameInOwner(src) ?? "*" + c.GetHashCode(), c);
            map.Map[id] = c.ObjectId;
        }
    }
    /// A copy from another database: its layer, regapps and referenced records (blocks, styles) are found by name here, or copied in.
    private void FixRefs(DBObject o)
    {
        if (o is Entity e) e.LayerName = EnsureLayer(e.LayerName);
        foreach (var (app, _) in o.XD) EnsureRegApp(app);
        foreach (var p in Props(o.GetType()).Where(p => p.PropertyType == typeof(ObjectId))) p.SetValue(o, Import((ObjectId)p.GetValue(o)));
        foreach (var c in o.Children()) FixRefs(c);
    }
    private ObjectId Import(ObjectId id)
    {
        if (id.IsNull || id.Database == this) return id;
        if (id.Obj is TableStyle ts)
        {
            var dict = (DBDictionary)TableStyleDictionaryId.Obj;
            return dict.Contains(ts.Name) ? dict.GetAt(ts.Name) : dict.SetAt(ts.Name, (DBObject)ts.Clone());
        }
        if (id.Obj is not SymbolTableRecord r) return ObjectId.Null;
        SymbolTable table = r.Owner.Obj switch { BlockTable => Blocks, LayerTable => Layers, TextStyleTable => Styles, DimStyleTable => DimStyles, LinetypeTable => Linetypes, _ => RegApps };
        if (table.Has(r.Name)) return table[r.Name];
        var copy = (SymbolTableRecord)r.Clone();
        table.Add(copy);
        FixRefs(copy);
        if (r is BlockTableRecord b) CloneInto(new ObjectIdCollection(b.Ents.Where(i => !i.IsErased).ToArray()), copy.ObjectId, new IdMapping());
        return copy.ObjectId;
    }
    internal string NameInOwner(DBObject o) => o.Owner.Obj is DBDictionary d ? d.NameAt(o.ObjectId) : null;
    internal string EnsureLayer(string name)
    {
        if (!string.IsNullOrEmpty(name) && !Layers.Has(name)) Layers.Add(new LayerTableRecord { Name = name });
        return string.IsNullOrEmpty(name) ? "0" : name;
    }
    internal void EnsureRegApp(string name) { if (!RegApps.Has(name)) RegApps.Add(new RegAppTableRecord { Name = name }); }

    /// New database holding copies of the given entities, moved so that basePoint becomes the origin.
    public Database Wblock(ObjectIdCollection ids, Point3d basePoint)
    {
        var w = new Database(true, true);
        var map = new IdMapping();
        CloneInto(ids, w.ModelSpaceId, map);
        var m = Matrix3d.Displacement(Point3d.Origin - basePoint);
        foreach (var p in map) ((Entity)p.Value.Obj).TransformBy(m);
        return w;
    }

    /// Attaches a drawing as an external reference block (its content is read in and kept as the block's entities).
    public ObjectId AttachXref(string fileName, string blockName)
    {
        var btr = new BlockTableRecord { Name = blockName, PathName = fileName };
        Blocks.Add(btr);
        using var src = new Database(false, true);
        src.ReadDwgFile(fileName, FileShare.Read, true, null);
        var ids = new ObjectIdCollection();
        foreach (var id in (BlockTableRecord)src.ModelSpaceId.Obj) ids.Add(id);
        CloneInto(ids, btr.ObjectId, new IdMapping());
        return btr.ObjectId;
    }

    /// <summary>
    /// This does nothing in this stub, whereas AutoCAD finishes reading the file and can release
    /// it.
    /// </summary>
    public void CloseInput(bool closeFile) { }
    /// <summary>
    /// The share mode, code-page flag and password are ignored.
    /// </summary>
    public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password) => ReadPlain(fileName);
    /// <summary>
    /// The requested version is ignored.
    /// </summary>
    public void SaveAs(string fileName, DwgVersion version)
    {
        BeginSave?.Invoke(this, new DatabaseIOEventArgs(fileName));
        WritePlain(fileName);
        Filename = fileName;
        SaveComplete?.Invoke(this, new DatabaseIOEventArgs(fileName));
    }
}


public sealed class AnnotationScale
{
    internal string Name { get; set; }
    internal double PaperUnits { get; set; }
    internal double DrawingUnits { get; set; }
    public double Scale => DrawingUnits == 0 ? 1 : PaperUnits / DrawingUnits;
}

public sealed class DatabaseSummaryInfo
{
    internal Dictionary<string, string> Custom = new();
}
public sealed class DatabaseSummaryInfoBuilder
{
    private readonly DatabaseSummaryInfo _i;
    public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo info) { _i = new DatabaseSummaryInfo { Custom = new(info.Custom) }; }
    public System.Collections.IDictionary CustomPropertyTable => new DictView(_i.Custom);
    public DatabaseSummaryInfo ToDatabaseSummaryInfo() => new DatabaseSummaryInfo { Custom = new(_i.Custom) };
    private sealed class DictView : System.Collections.Hashtable
    {
        private readonly Dictionary<string, string> _d;
        public DictView(Dictionary<string, string> d) { _d = d; foreach (var p in d) base[p.Key] = p.Value; }
        public override object this[object key] { get => base[key]; set { base[key] = value; _d[(string)key] = value?.ToString(); } }
        public override void Add(object key, object value) { base.Add(key, value); _d[(string)key] = value?.ToString(); }
        public override void Remove(object key) { base.Remove(key); _d.Remove((string)key); }
    }
}

public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
{
    public const string ModelSpace = "*Model_Space";
    internal const string PaperSpace = "*Paper_Space";
    internal List<ObjectId> Ents = new();
    public ObjectId AppendEntity(Entity e)
    {
        if (e.Db == null) Db.AddObject(e, ObjectId); else e.Owner = ObjectId;
        if (string.IsNullOrEmpty(e.LayerName)) e.LayerName = "0";
        Ents.Add(e.ObjectId);
        return e.ObjectId;
    }
    public IEnumerator<ObjectId> GetEnumerator() => Ents.Where(i => !i.IsErased).ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    internal override IEnumerable<DBObject> Children() => Ents.Select(i => i.Obj);
    internal override void CloneParts() => Ents = new();
    public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
    public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
    public bool IsFromExternalReference => !string.IsNullOrEmpty(PathName);
    /// <summary>
    /// Here this only checks that the file exists, whereas AutoCAD reports whether the reference
    /// was actually loaded.
    /// </summary>
    public bool IsResolved => !IsFromExternalReference || File.Exists(PathName);
    /// <summary>
    /// This is fixed at false, so no block is ever treated as dynamic.
    /// </summary>
    public bool IsDynamicBlock => false;
    internal string PathName { get; set; } = "";
    public string Comments { get; set; } = "";
    public Point3d Origin { get; set; }
    public ObjectId LayoutId { get; set; }
    public UnitsValue Units { get; set; } = UnitsValue.Millimeters;
    /// <summary>
    /// Both flags are ignored: only references placed directly in a block record are counted,
    /// whereas AutoCAD can also report nested references.
    /// </summary>
    public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
        new(Db.ByHandle.Values.OfType<BlockReference>().Where(r => !r.Erased && r.BlockTableRecord == ObjectId && r.Owner.Obj is BlockTableRecord).Select(r => r.ObjectId).ToArray());
    public ObjectIdCollection GetAnonymousBlockIds() => new();
}

public sealed class LayerTableRecord : SymbolTableRecord
{
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
    public bool IsOff { get; set; }
    public bool IsLocked { get; set; }
    public bool IsPlottable { get; set; } = true;
    public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
    public string Description { get; set; } = "";
}

public sealed class LinetypeTableRecord : SymbolTableRecord
{
    internal double[] Dashes = Array.Empty<double>();
    public string AsciiDescription { get; set; } = "";
    public double PatternLength { get; set; }
    public int NumDashes { get => Dashes.Length; set => Array.Resize(ref Dashes, value); }
    public void SetDashLengthAt(int i, double length) => Dashes[i] = length;
    internal override void CloneParts() => Dashes = (double[])Dashes.Clone();
}

public sealed class TextStyleTableRecord : SymbolTableRecord
{
    public string FileName { get; set; } = "";
    public double TextSize { get; set; }
    public double XScale { get; set; } = 1;
    public double ObliquingAngle { get; set; }
    public Autodesk.AutoCAD.GraphicsInterface.FontDescriptor Font { get; set; } = new("", false, false, 0, 0);
}

public sealed class DimStyleTableRecord : SymbolTableRecord
{
    public double Dimtxt { get; set; } = 2.5;
    public double Dimasz { get; set; } = 2.5;
    public double Dimscale { get; set; } = 1;
    public double Dimgap { get; set; } = 0.625;
    public double Dimexo { get; set; } = 0.625;
    public double Dimexe { get; set; } = 1.25;
    public double Dimdle { get; set; }
    public double Dimtsz { get; set; }
    public double Dimlfac { get; set; } = 1;
    public int Dimdec { get; set; } = 2;
    public int Dimadec { get; set; }
    public int Dimtad { get; set; }
    public int Dimzin { get; set; }
    public char Dimdsep { get; set; } = '.';
    public bool Dimtih { get; set; }
    public bool Dimtoh { get; set; }
    public bool Dimtix { get; set; }
    public bool Dimtofl { get; set; }
    public bool Dimsah { get; set; }
    public ObjectId Dimtxsty { get; set; }
    public ObjectId Dimblk { get; set; }
}

public class PlotSettings : DBObject
{
    public PlotSettings(bool modelType) { ModelType = modelType; }
    public bool ModelType { get; set; }
    internal string PlotConfigurationName { get; set; } = "None";
    internal string CanonicalMediaName { get; set; } = "";
    public string CurrentStyleSheet { get; internal set; } = "";
    internal PlotType PlotType { get; set; } = PlotType.Layout;
    internal PlotRotation PlotRotation { get; set; }
    internal PlotPaperUnit PlotPaperUnits { get; set; } = PlotPaperUnit.Millimeters;
    internal Extents2d PlotWindowArea { get; set; }
    internal Point2d PlotOrigin { get; set; }
    internal bool PlotCentered { get; set; }
    internal bool UseStandardScale { get; set; } = true;
    internal StdScaleType StdScaleType { get; set; } = StdScaleType.StdScale1To1;
    internal CustomScale CustomPrintScale { get; set; } = new CustomScale(1, 1);
    /// Paper size in millimetres, from the media name ("420mm x 297mm").
    internal Point2d PlotPaperSize => PlotSettingsValidator.MediaSize(CanonicalMediaName) ?? new Point2d(297, 210);
    public void CopyFrom(PlotSettings o)
    {
        ModelType = o.ModelType; PlotConfigurationName = o.PlotConfigurationName; CanonicalMediaName = o.CanonicalMediaName; CurrentStyleSheet = o.CurrentStyleSheet;
        PlotType = o.PlotType; PlotRotation = o.PlotRotation; PlotPaperUnits = o.PlotPaperUnits; PlotWindowArea = o.PlotWindowArea; PlotOrigin = o.PlotOrigin;
        PlotCentered = o.PlotCentered; UseStandardScale = o.UseStandardScale; StdScaleType = o.StdScaleType; CustomPrintScale = o.CustomPrintScale;
    }
}

public sealed class Layout : PlotSettings
{
    public Layout() : base(false) { }
    public string LayoutName { get; set; } = "";
    public int TabOrder { get; set; }
    public ObjectId BlockTableRecordId { get; set; }
}

public sealed class LayoutManager
{
    private readonly Dictionary<Database, string> _current = new();
    public static LayoutManager Current { get; } = new();
    private static Database Db => HostApplicationServices.WorkingDatabase;
    private static DBDictionary Dict => (DBDictionary)Db.LayoutDictionaryId.Obj;
    public string CurrentLayout
    {
        get => _current.TryGetValue(Db, out var n) ? n : "Model";
        set { if (!LayoutExists(value)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, value); _current[Db] = value; }
    }
    internal bool LayoutExists(string name) => Dict.Contains(name);
    internal ObjectId GetLayoutId(string name) => Dict.Contains(name) ? Dict.GetAt(name) : ObjectId.Null;
    public ObjectId CreateLayout(string name)
    {
        if (LayoutExists(name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, name);
        int n = 0; while (Db.Blocks.Has(BlockTableRecord.PaperSpace + n)) n++;
        Db.AddSpace(BlockTableRecord.PaperSpace + n, name, Dict.Count);
        return Dict.GetAt(name);
    }
}

public sealed class ViewTableRecord : SymbolTableRecord
{
    public Point2d CenterPoint { get; set; }
    public double Height { get; set; } = 297;
    public double Width { get; set; } = 420;
    public Point3d Target { get; set; }
    public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    public double ViewTwist { get; set; }
}
