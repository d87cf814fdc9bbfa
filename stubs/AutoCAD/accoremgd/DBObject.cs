// Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD .NET API), part 1: ids, database, objects, transactions, XData, dictionaries, symbol tables.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode { ForRead = 0, ForWrite = 1 }

public struct Handle : IEquatable<Handle>
{
    public Handle(long value) { Value = value; }
    public long Value { get; }
    public bool Equals(Handle o) => Value == o.Value;
    public override bool Equals(object o) => o is Handle h && h.Value == Value;
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
    public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
    public override string ToString() => Value.ToString("X");
}

public struct ObjectId : IEquatable<ObjectId>
{
    internal readonly DBObject Obj;
    internal ObjectId(DBObject o) { Obj = o; }
    public static ObjectId Null => default;
    public bool IsNull => Obj == null;
    public bool IsValid => Obj != null && Obj.Database != null;
    public bool IsErased => Obj != null && Obj.IsErased;
    public Handle Handle => Obj?.Handle ?? default;
    public Database Database => Obj?.Database;
    public RXClass ObjectClass => Obj == null ? null : RXClass.Of(Obj.GetType());
    internal DBObject GetObject(OpenMode mode, bool openErased)
    {
        if (Obj == null) throw new Runtime.Exception(ErrorStatus.NullObjectId);
        if (Obj.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
        Obj.Open(mode);
        return Obj;
    }
    public bool Equals(ObjectId o) => ReferenceEquals(Obj, o.Obj);
    public override bool Equals(object o) => o is ObjectId i && Equals(i);
    public override int GetHashCode() => Obj == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Obj);
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    public override string ToString() => "(" + Handle + ")";
}

public class ObjectIdCollection : System.Collections.ObjectModel.Collection<ObjectId>
{
    public ObjectIdCollection() { }
    public ObjectIdCollection(ObjectId[] ids) { foreach (var i in ids) Add(i); }
}

public class DBObjectCollection : System.Collections.ObjectModel.Collection<DBObject>, IDisposable
{
    public void Dispose() { }
}

public struct TypedValue : IEquatable<TypedValue>
{
    public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
    public short TypeCode { get; }
    public object Value { get; }
    public bool Equals(TypedValue o) => TypeCode == o.TypeCode && Equals(Value, o.Value);
    public override bool Equals(object o) => o is TypedValue t && Equals(t);
    public override int GetHashCode() => HashCode.Combine(TypeCode, Value);
    public override string ToString() => "(" + TypeCode + "," + Value + ")";
}

public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
{
    private readonly List<TypedValue> _items = new();
    public ResultBuffer(params TypedValue[] values) { _items.AddRange(values); }
    public void Add(TypedValue v) => _items.Add(v);
    public TypedValue[] AsArray() => _items.ToArray();
    public IEnumerator<TypedValue> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    public void Dispose() { }
}

public enum DxfCode
{
    Invalid = -9999, Operator = -4, Start = 0, Text = 1, BlockName = 2, LayerName = 8, XCoordinate = 10, Real = 40, Int16 = 70, Int32 = 90,
    ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001, ExtendedDataControlString = 1002, ExtendedDataLayerName = 1003,
    ExtendedDataBinaryChunk = 1004, ExtendedDataHandle = 1005, ExtendedDataXCoordinate = 1010, ExtendedDataWorldXCoordinate = 1011,
    ExtendedDataReal = 1040, ExtendedDataDist = 1041, ExtendedDataScale = 1042, ExtendedDataInteger16 = 1070, ExtendedDataInteger32 = 1071,
}

public class ObjectEventArgs : EventArgs
{
    internal ObjectEventArgs(DBObject o) { DBObject = o; }
    public DBObject DBObject { get; }
}
public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
public class ObjectErasedEventArgs : ObjectEventArgs
{
    internal ObjectErasedEventArgs(DBObject o, bool erased) : base(o) { Erased = erased; }
    public bool Erased { get; }
}
public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);
public class DatabaseIOEventArgs : EventArgs
{
    internal DatabaseIOEventArgs(string fileName) { FileName = fileName; }
    public string FileName { get; }
}
public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);

/// Base of every database-resident object; its identity is its ObjectId.
public abstract class DBObject : GraphicsInterface.Drawable
{
    internal Database Db;
    internal long H;
    internal OpenMode Mode = OpenMode.ForWrite;
    internal bool Erased;
    internal List<(string App, List<TypedValue> Data)> XD = new();
    internal ObjectId Owner;
    internal ObjectId ExtDict;

    public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(this);
    public ObjectId Id => ObjectId;
    public Handle Handle => new Handle(H);
    public Database Database => Db;
    public ObjectId OwnerId { get => Owner; set => Owner = value; }
    public bool IsErased => Erased;
    public bool IsWriteEnabled => Mode == OpenMode.ForWrite;
    public bool IsDisposed { get; private set; }
    public ObjectId ExtensionDictionary => ExtDict;
    internal ObjectId FieldId;
    public bool HasFields => !FieldId.IsNull && !FieldId.IsErased;
    public ObjectId GetField() => HasFields ? FieldId : throw new Runtime.Exception(ErrorStatus.KeyNotFound, "no field");
    /// <summary>
    /// The list is rebuilt by scanning groups and the owning dictionary, not kept as stored
    /// reactors, so other persistent reactors AutoCAD records are never returned.
    /// </summary>
    public ObjectIdCollection GetPersistentReactorIds() => new(Db == null ? Array.Empty<ObjectId>() : Db.ByHandle.Values.Where(o => !o.Erased && (o is Group g && g.Ids.Contains(ObjectId) || o.ObjectId == Owner && o is DBDictionary)).Select(o => o.ObjectId).ToArray());
    internal static string DxfNameOf(Type t) => t.Name.ToUpperInvariant() switch
    {
        "DBTEXT" => "TEXT", "POLYLINE" => "LWPOLYLINE", "POLYLINE2D" or "POLYLINE3D" => "POLYLINE", "BLOCKREFERENCE" => "INSERT", "TABLE" => "ACAD_TABLE", "MLEADER" => "MULTILEADER",
        "ATTRIBUTEDEFINITION" => "ATTDEF", "ATTRIBUTEREFERENCE" => "ATTRIB", "DBDICTIONARY" => "DICTIONARY", "BLOCKTABLERECORD" => "BLOCK_RECORD", var n => n,
    };

    internal void Open(OpenMode mode)
    {
        if (mode == OpenMode.ForWrite && this is Entity e && e.LayerIsLocked()) throw new Runtime.Exception(ErrorStatus.OnLockedLayer);
        Mode = mode;
        Db?.TransactionManager.Touch(this, mode);
    }
    /// <summary>
    /// Unlike Open, this skips the locked-layer check, whereas AutoCAD refuses a write upgrade for
    /// an entity on a locked layer.
    /// </summary>
    public void UpgradeOpen() { Mode = OpenMode.ForWrite; Db?.TransactionManager.Touch(this, OpenMode.ForWrite); }
    public void Erase() => Erase(true);
    /// <summary>
    /// There is no check that the object is open for write, whereas AutoCAD throws when erasing an
    /// object opened only for read.
    /// </summary>
    public virtual void Erase(bool erasing)
    {
        if (Erased == erasing) return;
        Erased = erasing;
        Db?.RaiseErased(this, erasing);
    }
    public void CreateExtensionDictionary()
    {
        if (!ExtDict.IsNull) return;
        var d = new DBDictionary();
        Db.AddObject(d, ObjectId);
        ExtDict = d.ObjectId;
    }

    public ResultBuffer XData
    {
        get
        {
            if (XD.Count == 0) return null;
            var rb = new ResultBuffer();
            foreach (var (app, data) in XD) { rb.Add(new TypedValue(1001, app)); foreach (var v in data) rb.Add(v); }
            return rb;
        }
        set
        {
            if (value == null) return;
            string app = null; List<TypedValue> cur = null;
            foreach (var v in value)
            {
                if (v.TypeCode == 1001)
                {
                    app = (string)v.Value;
                    if (Db?.RegApps != null && !Db.RegApps.Has(app)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "RegApp " + app + " is not registered");
                    XD.RemoveAll(x => string.Equals(x.App, app, StringComparison.OrdinalIgnoreCase));
                    cur = new List<TypedValue>(); XD.Add((app, cur));
                }
                else cur?.Add(v);
            }
            XD.RemoveAll(x => x.Data.Count == 0);
        }
    }
    public ResultBuffer GetXDataForApplication(string app)
    {
        foreach (var (a, data) in XD)
            if (string.Equals(a, app, StringComparison.OrdinalIgnoreCase))
            {
                var rb = new ResultBuffer(new TypedValue(1001, a));
                foreach (var v in data) rb.Add(v);
                return rb;
            }
        return null;
    }

    public virtual object Clone()
    {
        var c = (DBObject)MemberwiseClone();
        c.Db = null; c.H = 0; c.Owner = default; c.ExtDict = default; c.Erased = false; c.Mode = OpenMode.ForWrite;
        c.FieldId = default;
        c.XD = XD.Select(x => (x.App, new List<TypedValue>(x.Data))).ToList();
        c.CloneParts();
        return c;
    }
    internal virtual void CloneParts() { }
    internal virtual IEnumerable<DBObject> Children() { yield break; }
    public override void Dispose() { IsDisposed = true; }
}

/// Owned ids in insertion order (block records, tables, dictionaries).
public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
{
    internal readonly List<ObjectId> Items = new();
    internal SymbolTableRecord Find(string name) => Items.Select(i => (SymbolTableRecord)i.Obj).FirstOrDefault(r => !r.Erased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
    public bool Has(string name) => Find(name) != null;
    public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, name);
    public ObjectId Add(SymbolTableRecord record)
    {
        if (Has(record.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, record.Name);
        Db.AddObject(record, ObjectId);
        Items.Add(record.ObjectId);
        return record.ObjectId;
    }
    public IEnumerator<ObjectId> GetEnumerator() => Items.Where(i => !i.IsErased).ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    internal override IEnumerable<DBObject> Children() => Items.Select(i => i.Obj);
}
public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = "";
}

public sealed class BlockTable : SymbolTable { }
public sealed class LayerTable : SymbolTable { }
public sealed class TextStyleTable : SymbolTable { }
public sealed class DimStyleTable : SymbolTable { }
public sealed class LinetypeTable : SymbolTable { }
public sealed class RegAppTable : SymbolTable { }
public sealed class RegAppTableRecord : SymbolTableRecord { }

public struct DBDictionaryEntry
{
    internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    public string Key { get; }
    public ObjectId Value { get; }
}

public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    internal List<DBDictionaryEntry> Entries = new();
    private int Find(string key) => Entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
    public int Count => Entries.Count;
    public bool Contains(string key) => Find(key) >= 0;
    public ObjectId GetAt(string key) { int i = Find(key); return i < 0 ? throw new Runtime.Exception(ErrorStatus.KeyNotFound, key) : Entries[i].Value; }
    internal string NameAt(ObjectId id) => Entries.FirstOrDefault(e => e.Value == id).Key;
    public ObjectId SetAt(string key, DBObject value)
    {
        if (value.Db == null) Db.AddObject(value, ObjectId);
        else value.Owner = ObjectId;
        int i = Find(key);
        if (i >= 0) { var old = Entries[i].Value; Entries[i] = new DBDictionaryEntry(key, value.ObjectId); if (old != value.ObjectId) old.Obj?.Erase(true); }
        else Entries.Add(new DBDictionaryEntry(key, value.ObjectId));
        return value.ObjectId;
    }
    public ObjectId Remove(string key) { int i = Find(key); if (i < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound, key); var id = Entries[i].Value; Entries.RemoveAt(i); return id; }
    public void Remove(ObjectId id) => Entries.RemoveAll(e => e.Value == id);
    public void SetName(string oldName, string newName)
    {
        int i = Find(oldName); if (i < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound, oldName);
        if (Contains(newName)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, newName);
        Entries[i] = new DBDictionaryEntry(newName, Entries[i].Value);
    }
    public IEnumerator<DBDictionaryEntry> GetEnumerator() => Entries.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    internal override IEnumerable<DBObject> Children() => Entries.Select(e => e.Value.Obj);
    internal override void CloneParts() => Entries = new();
}

public class Xrecord : DBObject
{
    private List<TypedValue> _data = new();
    public ResultBuffer Data { get => new ResultBuffer(_data.ToArray()); set => _data = value == null ? new() : value.ToList(); }
    internal override void CloneParts() => _data = new List<TypedValue>(_data);
}

public sealed class Group : DBObject
{
    internal List<ObjectId> Ids = new();
    public Group(string description, bool selectable) { Description = description; Selectable = selectable; }
    public string Description { get; set; } = "";
    internal bool Selectable = true;
    public string Name => Db?.GroupDictionary.NameAt(ObjectId);
    public bool IsAnonymous => Name?.StartsWith("*") == true;
    public void Append(ObjectId id) { if (!Ids.Contains(id)) Ids.Add(id); }
    public void Append(ObjectIdCollection ids) { foreach (var id in ids) Append(id); }
    public ObjectId[] GetAllEntityIds() => Ids.Where(i => !i.IsErased).ToArray();
    internal override void CloneParts() => Ids = new List<ObjectId>(Ids);
}

public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }
public static class UnitsConverter
{
    private static double Mm(UnitsValue u) => u switch { UnitsValue.Inches => 25.4, UnitsValue.Feet => 304.8, UnitsValue.Centimeters => 10, UnitsValue.Meters => 1000, _ => 1 };
    public static double GetConversionFactor(UnitsValue from, UnitsValue to) => from == UnitsValue.Undefined || to == UnitsValue.Undefined ? 1 : Mm(from) / Mm(to);
}

public enum DwgVersion { Current = 0, AC1032 = 33, Newest = 33 }
public enum DuplicateRecordCloning { Ignore = 1 }

public sealed class IdPair
{
    internal IdPair(ObjectId k, ObjectId v) { Key = k; Value = v; }
    public ObjectId Key { get; }
    public ObjectId Value { get; }
    public bool IsCloned => !Value.IsNull;
    /// <summary>
    /// This is fixed at true, whereas AutoCAD gives false for objects that were cloned only because
    /// a primary object owns them.
    /// </summary>
    public bool IsPrimary => true;
}
public sealed class IdMapping : IEnumerable<IdPair>, IDisposable
{
    internal readonly Dictionary<ObjectId, ObjectId> Map = new();
    public IdPair this[ObjectId key] => new IdPair(key, Map.TryGetValue(key, out var v) ? v : ObjectId.Null);
    public IEnumerator<IdPair> GetEnumerator() => Map.Select(p => new IdPair(p.Key, p.Value)).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

public class TransactionManager : RXObject
{
    internal readonly Database Db;
    internal readonly List<Transaction> Stack = new();
    internal TransactionManager(Database db) { Db = db; }
    public Transaction StartTransaction() { var t = new Transaction(this); Stack.Add(t); return t; }
    /// <summary>
    /// This is pushed on the same stack as a normal transaction, so it becomes TopTransaction,
    /// whereas AutoCAD keeps open-close transactions out of the manager's transaction stack.
    /// </summary>
    public OpenCloseTransaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(this); Stack.Add(t); return t; }
    internal Transaction TopTransaction => Stack.LastOrDefault();
    /// <summary>
    /// This does nothing in this stub, whereas AutoCAD queues a graphics update of the changed
    /// objects.
    /// </summary>
    public void QueueForGraphicsFlush() { }
    public void AddNewlyCreatedDBObject(DBObject obj, bool add) => TopTransaction?.AddNewlyCreatedDBObject(obj, add);
    internal void Touch(DBObject o, OpenMode mode) { if (mode == OpenMode.ForWrite) TopTransaction?.Written.Add(o); }
}

public class Transaction : RXObject
{
    private readonly TransactionManager _tm;
    private bool _done;
    internal readonly HashSet<DBObject> Written = new();
    private readonly List<DBObject> _created = new();
    internal Transaction(TransactionManager tm) { _tm = tm; }
    public TransactionManager TransactionManager => _tm;
    public bool IsDisposed => _done;
    public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode, false);
    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => id.GetObject(mode, openErased);
    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
    {
        if (forceOpenOnLockedLayer && id.Obj != null) { id.Obj.Mode = mode; if (mode == OpenMode.ForWrite) Written.Add(id.Obj); return id.Obj; }
        return id.GetObject(mode, openErased);
    }
    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        if (add) { _created.Add(obj); Written.Remove(obj); } else _created.Remove(obj);
    }
    public void Commit()
    {
        if (_done) return;
        // As AutoCAD does when it closes a changed table: the table's block is redone.
        foreach (var t in Written.Concat(_created).OfType<Table>().Where(t => t.Db != null && !t.Erased).ToList()) t.RecomputeTableBlock(true);
        Finish();
        foreach (var o in Written) if (o.Db != null && !_created.Contains(o)) _tm.Db.RaiseModified(o);
        var parent = _tm.TopTransaction;
        if (parent != null) { foreach (var o in _created) parent._created.Add(o); foreach (var o in Written) parent.Written.Add(o); }
    }
    /// Rolls back what the transaction created; edits of existing objects stay (no undo file here).
    public void Abort()
    {
        if (_done) return;
        Finish();
        foreach (var o in _created) _tm.Db.Detach(o);
    }
    private void Finish() { _done = true; _tm.Stack.Remove(this); foreach (var o in Written) o.Mode = OpenMode.ForRead; }
    public override void Dispose() { if (!_done) Abort(); }
}

public sealed class OpenCloseTransaction : Transaction { internal OpenCloseTransaction(TransactionManager tm) : base(tm) { } }

public static class HostApplicationServices
{
    public static Database WorkingDatabase { get; set; }
}

public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
}
