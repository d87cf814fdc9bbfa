// Stand-in for Autodesk.AutoCAD.GraphicsInterface (AutoCAD .NET API): drawables, jig drawing and transients are recorded, not rendered.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Geometry
{
    public class IntegerCollection : System.Collections.ObjectModel.Collection<int> { }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable : RXObject { }

    public readonly struct FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily) { TypeFace = typeFace; Bold = bold; Italic = italic; }
        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
    }

    public sealed class WorldGeometry
    {
        internal readonly List<Drawable> Drawn = new();
        /// <summary>
        /// Only records the drawable. AutoCAD draws it.
        /// </summary>
        public bool Draw(Drawable d) { Drawn.Add(d); return true; }
    }
    public class WorldDraw
    {
        internal WorldDraw() { }
        public WorldGeometry Geometry { get; } = new();
    }

    public enum TransientDrawingMode { DirectTopmost = 2 }

    /// Keeps the transient graphics the plug-in shows.
    public sealed class TransientManager
    {
        internal readonly List<Drawable> Shown = new();
        public static TransientManager CurrentTransientManager { get; } = new();
        /// <summary>
        /// Mode, sub-mode and viewports are ignored. The drawable is recorded, not displayed.
        /// </summary>
        public bool AddTransient(Drawable d, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers) { if (Shown.Contains(d)) return false; Shown.Add(d); return true; }
        public bool EraseTransient(Drawable d, IntegerCollection viewportNumbers) => Shown.Remove(d);
    }
}
