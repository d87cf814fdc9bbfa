// Stand-in for Autodesk.AutoCAD.EditorInput (AutoCAD .NET API): the editor's prompts, answered by the host's answerer (null = cancelled).
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
namespace Autodesk.AutoCAD.EditorInput;

public enum PromptStatus { None = 5000, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }
[Flags] public enum UserInputControls { NullResponseAccepted = 1, NoZeroResponseAccepted = 2, NoNegativeResponseAccepted = 4, Accept3dCoordinates = 0x80 }

public sealed class KeywordCollection
{
    private readonly List<(string Global, string Local, string Display)> _k = new();
    public void Add(string globalName) => Add(globalName, globalName, globalName);
    public void Add(string globalName, string localName, string displayName) => _k.Add((globalName, localName, displayName));
    internal string Match(string s) => _k.FirstOrDefault(k => string.Equals(k.Global, s, StringComparison.OrdinalIgnoreCase) || string.Equals(k.Local, s, StringComparison.OrdinalIgnoreCase)).Global
        ?? _k.FirstOrDefault(k => s.Length > 0 && k.Local.StartsWith(s, StringComparison.OrdinalIgnoreCase)).Global;
    internal string Display => _k.Count == 0 ? "" : " [" + string.Join("/", _k.Select(k => k.Display)) + "]";
}

public abstract class PromptOptions
{
    protected PromptOptions(string message) { Message = message; }
    public string Message { get; set; }
    public KeywordCollection Keywords { get; } = new();
    public bool AppendKeywordsToMessage { get; set; } = true;
    internal string Text => Message + (AppendKeywordsToMessage ? Keywords.Display : "");
}
public class PromptPointOptions : PromptOptions
{
    public PromptPointOptions(string message) : base(message) { }
    public bool AllowNone { get; set; }
}
public sealed class PromptAngleOptions : PromptOptions
{
    public PromptAngleOptions(string message) : base(message) { }
    public double DefaultValue { get; set; }
    public bool UseDefaultValue { get; set; }
}
public sealed class PromptStringOptions : PromptOptions
{
    public PromptStringOptions(string message) : base(message) { }
    public bool AllowSpaces { get; set; }
}
public sealed class PromptEntityOptions : PromptOptions
{
    internal readonly List<(Type T, bool Exact)> Allowed = new();
    internal string Reject;
    public PromptEntityOptions(string message) : base(message) { }
    public bool AllowNone { get; set; }
    public void SetRejectMessage(string message) => Reject = message;
    public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add((type, exactMatch));
}
public sealed class PromptSelectionOptions
{
    public string MessageForAdding { get; set; } = "Select objects: ";
    public bool SingleOnly { get; set; }
}

public class PromptResult
{
    internal PromptResult(PromptStatus s, string str) { Status = s; StringResult = str; }
    public PromptStatus Status { get; }
    public string StringResult { get; }
}
public sealed class PromptPointResult : PromptResult { internal PromptPointResult(PromptStatus s, Point3d v, string kw = null) : base(s, kw) { Value = v; } public Point3d Value { get; } }
public sealed class PromptDoubleResult : PromptResult { internal PromptDoubleResult(PromptStatus s, double v, string kw = null) : base(s, kw) { Value = v; } public double Value { get; } }
public sealed class PromptEntityResult : PromptResult
{
    internal PromptEntityResult(PromptStatus s, ObjectId id, string kw = null) : base(s, kw) { ObjectId = id; }
    public ObjectId ObjectId { get; }
}
public sealed class PromptSelectionResult
{
    internal PromptSelectionResult(PromptStatus s, SelectionSet v) { Status = s; Value = v; }
    public PromptStatus Status { get; }
    public SelectionSet Value { get; }
}

public sealed class SelectedObject
{
    internal SelectedObject(ObjectId id) { ObjectId = id; }
    public ObjectId ObjectId { get; }
}
public sealed class SelectionSet : IEnumerable<SelectedObject>
{
    private readonly ObjectId[] _ids;
    internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.ToArray(); }
    public int Count => _ids.Length;
    public SelectedObject this[int i] => new(_ids[i]);
    public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    public IEnumerator<SelectedObject> GetEnumerator() => _ids.Select(i => new SelectedObject(i)).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// Selection filter on entity type (0), text (1), block name (2), layer (8) and XData application (1001), with -4 &lt;or/&lt;and/&lt;not groups.
public sealed class SelectionFilter
{
    private readonly TypedValue[] _v;
    public SelectionFilter(TypedValue[] values) { _v = values; }
    internal bool Match(Entity e) { int i = 0; return All(e, ref i, null); }
    private bool All(Entity e, ref int i, string end)
    {
        bool and = end != "or>", any = false, res = and;
        while (i < _v.Length)
        {
            var t = _v[i++]; bool m;
            if (t.TypeCode == -4)
            {
                var op = ((string)t.Value).Trim().ToLowerInvariant();
                if (op == end) break;
                m = op switch { "<or" => All(e, ref i, "or>"), "<and" => All(e, ref i, "and>"), "<not" => !All(e, ref i, "not>"), _ => true };
            }
            else m = One(e, t);
            any = true;
            res = and ? res && m : res || m;
        }
        return any ? res : true;
    }
    private static bool Wild(string pattern, string s) => (pattern ?? "").Split(',').Any(p => System.Text.RegularExpressions.Regex.IsMatch(s ?? "", "^" + System.Text.RegularExpressions.Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
    private static bool One(Entity e, TypedValue t) => t.TypeCode switch
    {
        0 => Wild((string)t.Value, DBObject.DxfNameOf(e.GetType())),
        1 => Wild((string)t.Value, e is DBText d ? d.TextString : e is MText m ? m.Contents : null),
        2 => e is BlockReference b && Wild((string)t.Value, b.Name),
        8 => Wild((string)t.Value, e.Layer),
        1001 => e.GetXDataForApplication((string)t.Value) != null || ((string)t.Value).Contains('*') && e.XD.Any(x => Wild((string)t.Value, x.App)),
        _ => true,
    };
}

public sealed class PointMonitorEventArgs : EventArgs
{
    internal PointMonitorEventArgs(Point3d p) { Context = new InputPointContext(p); }
    public InputPointContext Context { get; }
    public void AppendToolTipText(string text) { }
}
public sealed class InputPointContext
{
    internal InputPointContext(Point3d p) { ComputedPoint = p; }
    public Point3d ComputedPoint { get; }
}
public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

public sealed class Editor
{
    /// Set by the host: gets the prompt text, returns the user's answer line, or null when there is none (cancelled).
    public static Func<string, string> Answerer { get; set; }
    /// Where prompts and messages go (the host's standard output by default).
    public static TextWriter Output { get; set; } = Console.Out;
    private readonly Document _doc;
    private ObjectId[] _implied = Array.Empty<ObjectId>();
    internal Editor(Document doc) { _doc = doc; }
    public Document Document => _doc;
    public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
    public bool IsQuiescent => !_doc.CommandInProgressFlag;
    public event PointMonitorEventHandler PointMonitor;
    public event EventHandler EnteringQuiescentState;
    internal void RaiseQuiescent() => EnteringQuiescentState?.Invoke(this, EventArgs.Empty);

    public void WriteMessage(string format, params object[] args) => Output.Write(args == null || args.Length == 0 ? format : string.Format(format, args));

    private string Ask(string text)
    {
        Output.Write(text.StartsWith("\n") ? text : "\n" + text);
        var a = Answerer?.Invoke(text);
        Output.WriteLine((text.EndsWith(" ") ? "" : " ") + (a ?? "*Cancel*"));
        return a;
    }
    private static bool Num(string s, out double v) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    internal static bool TryPoint(string s, out Point3d p)
    {
        p = default; var parts = s.Split(',');
        if (parts.Length < 2 || parts.Length > 3) return false;
        var v = new double[3];
        for (int i = 0; i < parts.Length; i++) if (!Num(parts[i].Trim(), out v[i])) return false;
        p = new Point3d(v[0], v[1], v[2]); return true;
    }

    public PromptPointResult GetPoint(PromptPointOptions o)
    {
        while (true)
        {
            var a = Ask(o.Text); if (a == null) return new(PromptStatus.Cancel, default);
            a = a.Trim();
            if (a.Length == 0) return new(PromptStatus.None, default);
            if (TryPoint(a, out var p)) return new(PromptStatus.OK, p);
            var k = o.Keywords.Match(a); if (k != null) return new(PromptStatus.Keyword, default, k);
            WriteMessage("\nPoint or option keyword required.");
        }
    }
    public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(new PromptPointOptions(message));

    public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
    public PromptResult GetString(PromptStringOptions o)
    {
        var a = Ask(o.Text); if (a == null) return new(PromptStatus.Cancel, null);
        if (!o.AllowSpaces && a.Contains(' ')) a = a[..a.IndexOf(' ')];
        return new(PromptStatus.OK, a);
    }
    /// Angle in degrees; returned in radians.
    public PromptDoubleResult GetAngle(PromptAngleOptions o)
    {
        while (true)
        {
            var a = Ask(o.Text); if (a == null) return new(PromptStatus.Cancel, 0);
            a = a.Trim();
            if (a.Length == 0) return o.UseDefaultValue ? new(PromptStatus.OK, o.DefaultValue) : new(PromptStatus.None, 0);
            if (Num(a, out var deg)) return new(PromptStatus.OK, deg * Math.PI / 180);
            var k = o.Keywords.Match(a); if (k != null) return new(PromptStatus.Keyword, 0, k);
            WriteMessage("\nRequires valid numeric angle.");
        }
    }

    private IEnumerable<Entity> Space(bool allLayouts = false) => _doc.Database.Blocks.Items.Select(b => (BlockTableRecord)b.Obj)
        .Where(b => !b.Erased && (allLayouts ? b.IsLayout : b.ObjectId == _doc.Database.ModelSpaceId)).SelectMany(b => b.Ents).Where(i => !i.IsErased).Select(i => (Entity)i.Obj);
    internal static ObjectId ByHandle(Database db, string s) =>
        long.TryParse(s.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h) && db.TryGetObjectId(new Handle(h), out var id) && !id.IsErased && id.Obj is Entity ? id : ObjectId.Null;

    /// Answer: an entity handle.
    public PromptEntityResult GetEntity(PromptEntityOptions o)
    {
        while (true)
        {
            var a = Ask(o.Text); if (a == null) return new(PromptStatus.Cancel, default);
            a = a.Trim();
            if (a.Length == 0) return new(PromptStatus.None, default);
            var id = ByHandle(_doc.Database, a);
            if (id.IsNull) { var k = o.Keywords.Match(a); if (k != null) return new(PromptStatus.Keyword, default, k); WriteMessage("\nNothing selected."); continue; }
            if (o.Allowed.Count > 0 && !o.Allowed.Any(c => c.Exact ? c.T == id.Obj.GetType() : c.T.IsInstanceOfType(id.Obj))) { WriteMessage(o.Reject ?? "\nWrong object type."); continue; }
            return new(PromptStatus.OK, id);
        }
    }

    private PromptSelectionResult Result(IEnumerable<Entity> ents, SelectionFilter f)
    {
        var ids = ents.Where(e => f == null || f.Match(e)).Select(e => e.ObjectId).ToArray();
        return ids.Length == 0 ? new(PromptStatus.Error, null) : new(PromptStatus.OK, new SelectionSet(ids));
    }
    public PromptSelectionResult GetSelection(PromptSelectionOptions o) => GetSelection(o, null);
    /// Answer: ALL, or entity handles separated by spaces or commas.
    public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter filter)
    {
        var a = Ask(o.MessageForAdding ?? "Select objects: ");
        if (a == null) return new(PromptStatus.Cancel, null);
        a = a.Trim();
        if (string.Equals(a, "ALL", StringComparison.OrdinalIgnoreCase)) return Result(Space(), filter);
        var ents = a.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(h => ByHandle(_doc.Database, h)).Where(i => !i.IsNull).Select(i => (Entity)i.Obj).Distinct();
        if (o.SingleOnly) ents = ents.Take(1);
        return Result(ents.ToList(), filter);
    }
    public PromptSelectionResult SelectAll() => Result(Space(true), null);
    public PromptSelectionResult SelectImplied()
    {
        var ids = _implied.Where(i => !i.IsErased).ToArray();
        return ids.Length == 0 ? new(PromptStatus.Error, null) : new(PromptStatus.OK, new SelectionSet(ids));
    }
    public void SetImpliedSelection(ObjectId[] ids) { _implied = ids ?? Array.Empty<ObjectId>(); _doc.RaiseImplied(); }

    /// A jig asks one point from the host, then samples and updates once.
    public PromptResult Drag(Jig jig)
    {
        var prompts = new JigPrompts(this);
        var s = jig.Sampler(prompts);
        if (prompts.Last == null) return new(PromptStatus.Error, null);
        if (prompts.Last.Status == PromptStatus.OK && s != SamplerStatus.Cancel) jig.DoUpdate();
        return new(s == SamplerStatus.Cancel ? PromptStatus.Cancel : prompts.Last.Status, prompts.Last.StringResult);
    }
    internal PromptPointResult JigPoint(JigPromptPointOptions o)
    {
        var r = GetPoint(o);
        if (r.Status == PromptStatus.OK) PointMonitor?.Invoke(this, new PointMonitorEventArgs(r.Value));
        return r;
    }

    private ViewTableRecord _view = new();
    public ViewTableRecord GetCurrentView() => new() { CenterPoint = _view.CenterPoint, Height = _view.Height, Width = _view.Width, Target = _view.Target, ViewDirection = _view.ViewDirection, ViewTwist = _view.ViewTwist };
    public void SetCurrentView(ViewTableRecord v) => _view = new() { CenterPoint = v.CenterPoint, Height = v.Height, Width = v.Width, Target = v.Target, ViewDirection = v.ViewDirection, ViewTwist = v.ViewTwist };
    public void Regen() { }
    public void UpdateScreen() { }
}

public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }
public sealed class JigPromptPointOptions : PromptPointOptions
{
    public JigPromptPointOptions(string message) : base(message) { }
    public UserInputControls UserInputControls { get; set; }
}
public sealed class JigPrompts
{
    private readonly Editor _ed;
    internal PromptPointResult Last;
    internal JigPrompts(Editor ed) { _ed = ed; }
    public PromptPointResult AcquirePoint(JigPromptPointOptions o) => Last = _ed.JigPoint(o);
}
public abstract class Jig
{
    protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
    internal abstract void DoUpdate();
}
public abstract class EntityJig : Jig
{
    protected EntityJig(Entity entity) { Entity = entity; }
    public Entity Entity { get; }
    public Entity GetEntity() => Entity;
    protected abstract bool Update();
    internal override void DoUpdate() => Update();
}
public abstract class DrawJig : Jig
{
    protected abstract bool WorldDraw(GraphicsInterface.WorldDraw draw);
    internal override void DoUpdate() => WorldDraw(new GraphicsInterface.WorldDraw());
}
