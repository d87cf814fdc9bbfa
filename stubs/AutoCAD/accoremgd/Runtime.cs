// Stand-in for Autodesk.AutoCAD.Runtime (AutoCAD .NET API): command attributes, extension application, errors, RX classes.
namespace Autodesk.AutoCAD.Runtime;

[Flags]
public enum CommandFlags { Modal = 0, UsePickSet = 2, Redraw = 4, NoHistory = 0x10, NoUndoMarker = 0x20, Session = 0x200000 }

/// A function AutoLISP calls by name, as "(name args...)": the method takes a ResultBuffer of the arguments.
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class LispFunctionAttribute : Attribute
{
    public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
    public string GlobalName { get; }
}

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
    public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
    /// <summary>
    /// Never set, so always null here. AutoCAD's attribute also has constructors that take a group
    /// name as the first argument.
    /// </summary>
    public string GroupName { get; }
    public string GlobalName { get; }
    public CommandFlags Flags { get; }
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class CommandClassAttribute : Attribute
{
    public CommandClassAttribute(Type type) { Type = type; }
    public Type Type { get; }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class ExtensionApplicationAttribute : Attribute
{
    public ExtensionApplicationAttribute(Type type) { Type = type; }
    public Type Type { get; }
}

public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

public enum ErrorStatus { NotApplicable = 3, InvalidInput = 5, KeyNotFound = 15, DuplicateKey = 22, WasErased = 84, NullObjectId = 85, OnLockedLayer = 89, PermanentlyErased = 99, DuplicateRecordName = 126, InvalidDwgVersion = 52, FileNotFound = 17, WrongDatabase = 10 }

public class Exception : System.Exception
{
    public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
    internal Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
    public ErrorStatus ErrorStatus { get; }
}

public sealed class RXClass
{
    private static readonly Dictionary<Type, RXClass> All = new();
    private readonly Type _type;
    private RXClass(Type t) { _type = t; }
    internal static RXClass Of(Type t) { lock (All) return All.TryGetValue(t, out var c) ? c : All[t] = new RXClass(t); }
    public string Name => "AcDb" + _type.Name;
    public string DxfName => DatabaseServices.DBObject.DxfNameOf(_type);
    public bool IsDerivedFrom(RXClass other) => other._type.IsAssignableFrom(_type);
    public override string ToString() => Name;
}

public abstract class DisposableWrapper : IDisposable
{
    public virtual void Dispose() { }
}

public abstract class RXObject : DisposableWrapper
{
    public static RXClass GetClass(Type type) => RXClass.Of(type);
}
