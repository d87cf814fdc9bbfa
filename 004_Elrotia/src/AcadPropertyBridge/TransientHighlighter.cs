/*
 * Shows one route preview as a thick cyan polyline in AutoCAD transient graphics, and removes it
 * on request or when the next command starts. Shown and _doc hold the current preview and the
 * document whose event is hooked. Render clears any previous preview first, so at most one preview
 * is shown and the handler is attached once at a time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Elrotia.AcadPlugin;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace AcadPropertyBridge
{
    internal static class TransientHighlighter
    {
        private static readonly List<Drawable> Shown = new List<Drawable>();

        private static Document _doc;

        public static void ShowPreview(Document doc, IReadOnlyList<Point3d> path)
        {
            // Nothing is drawn in the core console or for fewer than two points.
            if (ElrotiaPlugin.CoreConsole || path.Count < 2)
                return;
            Render(doc, path);
        }

        /// <summary>
        /// Kept non-inlined so this body, which uses the transient graphics API, is compiled only
        /// when called, after the console check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Render(Document doc, IReadOnlyList<Point3d> path)
        {
            ClearPreview();
            Polyline polyline = new Polyline();
            for (int i = 0; i < path.Count; i++)
                polyline.AddVertexAt(i, new Point2d(path[i].X, path[i].Y), 0.0, 0.0, 0.0);
            polyline.ColorIndex = 4;
            // Width is 0.6 paper millimetres in model units.
            double num = 0.6 * DrawingScale.ModelUnitsPerPaperMm(doc.Database);
            polyline.ConstantWidth = num;
            TransientManager.CurrentTransientManager.AddTransient(polyline,
                TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
            Shown.Add(polyline);
            _doc = doc;
            doc.CommandWillStart += OnCommandWillStart;
            doc.Editor.UpdateScreen();
        }

        private static void OnCommandWillStart(object sender, CommandEventArgs e)
        {
            ClearPreview();
        }

        public static void ClearPreview()
        {
            if (Shown.Count == 0)
                return;
            // Erase failures are ignored so the list is still cleared and the event still
            // unhooked.
            try
            {
                foreach (Drawable current in Shown)
                {
                    TransientManager.CurrentTransientManager.EraseTransient(current, new IntegerCollection());
                    current.Dispose();
                }
            }
            catch
            {
            }

            Shown.Clear();
            if (_doc != null)
            {
                _doc.CommandWillStart -= OnCommandWillStart;
                try
                {
                    _doc.Editor.UpdateScreen();
                }
                catch
                {
                }
            }

            _doc = null;
        }
    }
}
