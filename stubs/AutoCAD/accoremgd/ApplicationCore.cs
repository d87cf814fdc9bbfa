// Stand-in for Autodesk.AutoCAD.ApplicationServices.Core.Application and Autodesk.AutoCAD.Internal.Utils (AutoCAD .NET API).
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Windows
{
    /// The main application window; the console host has none (Handle 0).
    public sealed class Window
    {
        public IntPtr Handle { get; internal set; }
        public string Text { get; set; } = "AutoCAD";
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// A window message seen before AutoCAD handles it (the console host has no message loop).
    public struct WindowMessage { public int message; public IntPtr lParam; }
    public sealed class PreTranslateMessageEventArgs : EventArgs
    {
        internal PreTranslateMessageEventArgs(WindowMessage m) { Message = m; }
        public WindowMessage Message { get; }
        public bool Handled { get; set; }
    }
    public delegate void PreTranslateMessageEventHandler(object sender, PreTranslateMessageEventArgs e);
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
        public bool Changed => true;
    }
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public static class Application
    {
        private static readonly Dictionary<string, object> Vars = new(StringComparer.OrdinalIgnoreCase)
        {
            ["BATCHPLOT"] = (short)0, ["CMDECHO"] = (short)1, ["FILEDIA"] = (short)1, ["CRASHNODUMP"] = 0, ["OSMODE"] = (short)0, ["PICKFIRST"] = (short)1,
            ["LWDISPLAY"] = (short)0, ["CLAYER"] = "0", ["DWGPREFIX"] = "", ["DWGNAME"] = "Drawing1.dwg", ["PRODUCT"] = "AutoCAD", ["ACADVER"] = "25.0s",
            ["INSUNITS"] = (short)4, ["MEASUREMENT"] = (short)1, ["DIMSCALE"] = 1.0, ["LTSCALE"] = 1.0, ["TEXTSIZE"] = 2.5, ["CANNOSCALEVALUE"] = 1.0,
        };
        public static DocumentCollection DocumentManager { get; } = new();
        public static Autodesk.AutoCAD.Windows.Window MainWindow { get; } = new();
        public static Version Version => new(25, 0);
        public static event EventHandler Idle;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;
        public static event PreTranslateMessageEventHandler PreTranslateMessage;
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// Database-bound variables come from the active drawing; the rest from the session table.
        public static object GetSystemVariable(string name)
        {
            var db = DocumentManager.MdiActiveDocument?.Database ?? HostApplicationServices.WorkingDatabase;
            switch (name.ToUpperInvariant())
            {
                case "CLAYER" when db != null: return ((SymbolTableRecord)db.Clayer.Obj)?.Name ?? "0";
                case "INSUNITS" when db != null: return (short)db.Insunits;
                case "TEXTSIZE" when db != null: return db.Textsize;
                case "LTSCALE" when db != null: return db.Ltscale;
                case "CANNOSCALEVALUE" when db != null: return db.Cannoscale.Scale;
                case "DWGNAME": return Path.GetFileName(DocumentManager.MdiActiveDocument?.Name ?? "Drawing1.dwg");
                case "DWGPREFIX": { var f = DocumentManager.MdiActiveDocument?.Name; return f == null || !Path.IsPathRooted(f) ? "" : Path.GetDirectoryName(f) + Path.DirectorySeparatorChar; }
            }
            return Vars.TryGetValue(name, out var v) ? v : throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown system variable " + name);
        }
        public static void SetSystemVariable(string name, object value)
        {
            var db = DocumentManager.MdiActiveDocument?.Database ?? HostApplicationServices.WorkingDatabase;
            switch (name.ToUpperInvariant())
            {
                case "CLAYER" when db != null: db.Clayer = db.Layers[(string)value]; break;
                case "INSUNITS" when db != null: db.Insunits = (UnitsValue)Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
                case "TEXTSIZE" when db != null: db.Textsize = Convert.ToDouble(value, CultureInfo.InvariantCulture); break;
                case "LTSCALE" when db != null: db.Ltscale = Convert.ToDouble(value, CultureInfo.InvariantCulture); break;
                default:
                    if (Vars.TryGetValue(name, out var old) && old != null && value != null && old.GetType() != value.GetType())
                        try { value = Convert.ChangeType(value, old.GetType(), CultureInfo.InvariantCulture); } catch { throw new Runtime.Exception(ErrorStatus.InvalidInput, name); }
                    // An unknown name is simply added to the session table here, whereas AutoCAD
                    // rejects a variable it does not define.
                    Vars[name] = value; break;
            }
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }
        /// Shows a window object by its own Show method (the console host has no window system).
        public static void ShowModelessWindow(IntPtr owner, object window, bool persistSizeAndPosition) => window?.GetType().GetMethod("Show", Type.EmptyTypes)?.Invoke(window, null);
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public delegate void CommandCallback();
    public static class Utils
    {
        /// Commands registered at run time; the host runs them by name like [CommandMethod]s.
        internal static readonly Dictionary<string, (string Group, CommandFlags Flags, CommandCallback Run)> Added = new(StringComparer.OrdinalIgnoreCase);
        public static void AddCommand(string groupName, string globalName, string localName, CommandFlags flags, CommandCallback function) => Added[globalName] = (groupName, flags, function);
        /// <summary>
        /// This does nothing in this stub, whereas AutoCAD moves keyboard focus to the drawing
        /// view.
        /// </summary>
        public static void SetFocusToDwgView() { }
    }
}
