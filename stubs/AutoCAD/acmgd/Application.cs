// Stand-in for Autodesk.AutoCAD.ApplicationServices.Application and Autodesk.AutoCAD.Windows (AutoCAD .NET UI API).
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        private static readonly List<ContextMenuExtension> Menus = new();
        public static DocumentCollection DocumentManager => CoreApp.DocumentManager;
        public static Autodesk.AutoCAD.Windows.Window MainWindow => CoreApp.MainWindow;
        public static event EventHandler Idle { add => CoreApp.Idle += value; remove => CoreApp.Idle -= value; }
        public static event Autodesk.AutoCAD.ApplicationServices.Core.SystemVariableChangedEventHandler SystemVariableChanged { add => CoreApp.SystemVariableChanged += value; remove => CoreApp.SystemVariableChanged -= value; }
        public static object GetSystemVariable(string name) => CoreApp.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => CoreApp.SetSystemVariable(name, value);
        public static bool? ShowModalWindow(System.Windows.Window window) => window.ShowDialog();
        public static void ShowModelessWindow(System.Windows.Window window) => window.Show();
        public static System.Windows.Forms.DragDropEffects DoDragDrop(object source, object data, System.Windows.Forms.DragDropEffects allowed, Autodesk.AutoCAD.Windows.DropTarget target)
        {
            var e = new System.Windows.Forms.DragEventArgs(data as System.Windows.Forms.IDataObject ?? new System.Windows.Forms.DataObject(data), 0, 0, 0, allowed, allowed);
            target.OnDrop(e);
            return allowed;
        }
        /// The COM automation object; the console host has none.
        public static object AcadApplication => null;
        public static void AddDefaultContextMenuExtension(ContextMenuExtension m) => Menus.Add(m);
        public static void RemoveDefaultContextMenuExtension(ContextMenuExtension m) => Menus.Remove(m);
        public static void AddObjectContextMenuExtension(RXClass cls, ContextMenuExtension m) => Menus.Add(m);
        public static void RemoveObjectContextMenuExtension(RXClass cls, ContextMenuExtension m) => Menus.Remove(m);
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public abstract class DropTarget
    {
        public virtual void OnDrop(System.Windows.Forms.DragEventArgs e) { }
    }

    public class Menu
    {
        public List<MenuItem> MenuItems { get; } = new();
    }
    public sealed class MenuItem : Menu
    {
        public MenuItem(string text) { Text = text; }
        public string Text { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Checked { get; set; }
        public bool Visible { get; set; } = true;
        public System.Drawing.Icon Icon { get; set; }
        public event EventHandler Click;
    }
    public sealed class ContextMenuExtension : Menu
    {
        public string Title { get; set; }
        public event EventHandler Popup;
    }

    [Flags] public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }
    [Flags] public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, PauseAutoRollupForChildModalDialog = 0x400 }
    public sealed class PaletteSetStateEventArgs : EventArgs { }
    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    public sealed class Palette
    {
        internal Palette(string name, object content) { Name = name; Content = content; }
        public string Name { get; set; }
        internal object Content { get; }
    }

    /// A dockable palette window; the console host only keeps its state.
    public class PaletteSet
    {
        private readonly List<Palette> _palettes = new();
        private bool _visible;
        public PaletteSet(string name, Guid toolId) { Name = name; Id = toolId; }
        public PaletteSet(string name, string cmd, Guid toolId) : this(name, toolId) { }
        public string Name { get; set; }
        public Guid Id { get; }
        public int Count => _palettes.Count;
        public bool Visible { get => _visible; set { if (_visible == value) return; _visible = value; StateChanged?.Invoke(this, new PaletteSetStateEventArgs()); } }
        public System.Drawing.Size Size { get; set; } = new(300, 600);
        public System.Drawing.Size MinimumSize { get; set; }
        public DockSides Dock { get; set; }
        public DockSides DockEnabled { get; set; } = DockSides.Left | DockSides.Right | DockSides.Top | DockSides.Bottom;
        public PaletteSetStyles Style { get; set; }
        public bool KeepFocus { get; set; }
        public bool AutoRollUp { get; set; }
        public event PaletteSetStateEventHandler StateChanged;
        public Palette Add(string name, System.Windows.Forms.Control control) { var p = new Palette(name, control); _palettes.Add(p); return p; }
        public Palette this[int i] => _palettes[i];
        public void Activate(int index) { }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// The window of a drawing; the console host shows none (zero handle and size).
    public sealed class DocumentWindow
    {
        public IntPtr Handle { get; }
        public System.Windows.Point DeviceIndependentLocation { get; }
        public System.Windows.Size DeviceIndependentSize { get; }
    }
    public static class DocumentWindowExtension
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, DocumentWindow> Windows = new();
        extension(Document doc)
        {
            public DocumentWindow Window => Windows.GetValue(doc, _ => new DocumentWindow());
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public static class EditorPointExtension
    {
        /// Screen point to world: the console host has no view, screen units are drawing units.
        public static Autodesk.AutoCAD.Geometry.Point3d PointToWorld(this Editor editor, System.Windows.Point p) => new(p.X, p.Y, 0);
    }
}
