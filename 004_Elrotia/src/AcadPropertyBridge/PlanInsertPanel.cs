/*
 * Lets palette items be dragged into an AutoCAD drawing and inserted there. A drag of receivers
 * (with an optional panel) or of a library file starts a Windows Forms drag with an AutoCAD drop
 * target. On drop, the target works out a world point from the cursor, stores the payload in
 * static pending state, and queues a command for the next Idle. For receivers that state is the
 * single _pending slot, which the EL_EP_DROP command reads and clears, asking for a click when no
 * point was found. For files it is LibraryCommands.PendingFile and PendingPoint, set before
 * EL_LIB_INSERT is sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.WPF;
using Elrotia.WPF.ViewModels;
using Elrotia.WPF.Views;
using Obvovio.Core.Support;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using DataFormats = System.Windows.Forms.DataFormats;
using DragDropEffects = System.Windows.Forms.DragDropEffects;
using DragEventArgs = System.Windows.Forms.DragEventArgs;

namespace AcadPropertyBridge
{
    /// <summary>Перетаскивание с палитры в чертёж AutoCAD: состав ЩО или файл библиотеки.</summary>
    internal static class DragDropHelper
    {
        /// <summary>Ждущая вставка после перетаскивания: состав, щит и точка дропа (если определилась).</summary>
        private static (System.Collections.Generic.IReadOnlyList<Elrotia.Domain.Models.ElectricalReceiver> receivers, Elrotia.Domain.Models.Panel panel, Autodesk.AutoCAD.Geometry.Point3d? point)? _pending;
        /// <summary>Уведомление о перетаскивании без точки показывается один раз.</summary>
        private static bool _noDragShown;

        /// <summary>
        /// These user32 imports are used only by DragPointImpl and ClassNameOf to find the window
        /// under the cursor, its class name and its client rectangle in screen coordinates.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
        private static extern nint WindowFromPoint(ScreenPoint point);

        [DllImport("user32.dll", EntryPoint = "IsChild")]
        private static extern bool IsChild(nint parent, nint child);

        [DllImport("user32.dll", EntryPoint = "GetClientRect")]
        private static extern bool GetClientRect(nint wnd, out WindowRect rect);

        [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
        private static extern bool ClientToScreen(nint wnd, ref ScreenPoint point);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(nint wnd, StringBuilder name, int maxCount);

        private static bool DragPointImpl(Autodesk.AutoCAD.ApplicationServices.Document doc, int screenX, int screenY, out Point3d point, out string hit)
        {
            // The point is taken from the current cursor position; screenX and screenY only feed
            // the logged description.
            var p = System.Windows.Forms.Cursor.Position;
            var wnd = WindowFromPoint(new ScreenPoint { X = p.X, Y = p.Y });
            var cls = ClassNameOf(wnd);
            System.Nullable<Elrotia.Domain.Plan.DropPoint.ScreenRect> rect = null;
            // A screen rectangle is built only when there is a window under the cursor, its class
            // name starts with "Afx", it is a child of the document window, and its client
            // rectangle can be read; otherwise rect stays null and is passed on as such.
            if (wnd != System.IntPtr.Zero && cls.StartsWith("Afx", System.StringComparison.Ordinal)
                && IsChild(doc.Window.Handle, wnd) && GetClientRect(wnd, out var r))
            {
                // ClientToScreen starts from client (0,0), so tl becomes the screen position of
                // the client area's top-left corner; for example, a client rect of 0,0,800,600
                // with tl at (100,50) gives ScreenRect(100, 50, 800, 600).
                var tl = new ScreenPoint();
                ClientToScreen(wnd, ref tl);
                rect = new Elrotia.Domain.Plan.DropPoint.ScreenRect(tl.X, tl.Y, r.Right - r.Left, r.Bottom - r.Top);
            }
            var uiClient = Elrotia.Domain.Plan.DropPoint.ViewClient(p.X, p.Y, rect);
            hit = Elrotia.Domain.Plan.DropPoint.Describe(screenX, screenY, p.X, p.Y, rect, uiClient) + " " + cls;
            point = Point3d.Origin;
            // With no view-client coordinate, the method returns false and point stays at the
            // origin, so callers must check the result rather than the point.
            if (!uiClient.HasValue) return false;
            // The view-client pixel is converted to world coordinates by the editor, and Z is then
            // forced to 0 so the insertion lies in the XY plane.
            var w = doc.Editor.PointToWorld(new System.Windows.Point(uiClient.Value.Item1, uiClient.Value.Item2));
            point = new Point3d(w.X, w.Y, 0.0);
            // The world point is appended to the log text with up to three decimals, e.g. "→
            // 12.5;-3.125".
            hit += $" → {point.X:0.###};{point.Y:0.###}";
            return true;
        }

        private static string ClassNameOf(nint wnd)
        {
            // The buffer holds 128 characters, so longer class names come back cut to that length.
            var name = new StringBuilder(128);
            GetClassName(wnd, name, 128);
            return name.ToString();
        }

        private static void ShowNoDragNotice(string action)
        {
            // The static flag is set on the first call and never cleared here, so the notice
            // appears at most once while the module is loaded, whichever drag source triggers it.
            if (_noDragShown) return;
            _noDragShown = true;
            Elrotia.WPF.Views.Ask.Choice("Перетаскивание в AutoCAD", "Точка вставки не определилась. Перетаскивать — только по поверхности окна AutoCAD (видовые экраны, не лента/палитры).\r\nИсточник: " + action, new string[] { "OK" });
        }

        /// <summary>Запуск команды на ближайшем Idle, если активная вкладка не сменилась.</summary>
        private static void StartLibraryParseDeferred(Autodesk.AutoCAD.ApplicationServices.Document doc, string command)
        {
            // The handler unsubscribes itself before doing anything, so it runs on one Idle only;
            // it is declared first so the lambda can refer to itself.
            EventHandler w = null;
            w = (s, e) =>
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= w;
                try
                {
                    // If the document closed or another tab became active between the drop and
                    // Idle, the command is dropped rather than run in the wrong drawing, and the
                    // pending data stays stored.
                    if (doc.IsDisposed || Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != doc)
                    {
                        AppendLog($"авто-вставка из библиотеки: вкладка сменилась — «{command.Trim()}» отменена"); return;
                    }
                    AppendLog($"авто-вставка из библиотеки: «{command.Trim()}»");
                    // The trailing space in the command string acts as Enter on the AutoCAD
                    // command line; the flags activate the document, do not wrap up an inactive
                    // one, and do not echo the command.
                    doc.SendStringToExecute(command, true, false, false);
                }
                catch (System.Exception ex) { Elrotia.WPF.Dbg.Error("авто-вставка библиотеки из drag&drop", ex); }
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += w;
        }

        /// <summary>Читать и очистить ждущее перетаскивание (команда EL_EP_DROP).</summary>
        public static (System.Collections.Generic.IReadOnlyList<Elrotia.Domain.Models.ElectricalReceiver> receivers, Elrotia.Domain.Models.Panel panel, Autodesk.AutoCAD.Geometry.Point3d? point)? TakePendingDrop()
        {
            // Reading and clearing in one step means each pending drop is inserted at most once; a
            // second drop before the command runs overwrites the first.
            var p = _pending; _pending = null; return p;
        }

        /// <summary>Диагностика пути «перетаскивание→вставка»: хранятся последние записи журнала.</summary>
        internal static void AppendLog(string message)
        {
            try
            {
                // Any exception, including one from reading or writing the file, is swallowed so
                // logging never interrupts the drag.
                var dir = System.IO.Path.Combine(ModuleData.Folder, "daemon");
                var path = System.IO.Path.Combine(dir, "plan-drop.log");
                var lines = System.IO.File.Exists(path) ? System.IO.File.ReadAllLines(path) : new string[0];
                // Only the last 50 old lines are kept before the new one is added, so the file
                // holds at most 51 lines; with 80 lines, the first 30 are skipped.
                var keep = lines.Skip(System.Math.Max(0, lines.Length - 50)).ToList();
                // Each entry starts with the local time in the sortable "u" format.
                keep.Add(System.DateTime.Now.ToString("u") + " " + message);
                System.IO.File.WriteAllLines(path, keep);
            }
            catch { /* диагностика не должна ронять UI */ }
        }

        /// <summary>Точка экрана (WindowFromPoint, ClientToScreen).</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ScreenPoint { public int X, Y; }

        /// <summary>Прямоугольник клиентской области окна (GetClientRect).</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowRect { public int Left, Top, Right, Bottom; }

        /// <summary>Перетаскивание состава узла плана в чертёж AutoCAD: для щита — весь его состав, иначе приёмники узла.</summary>
        public static void DropPlanNode(System.Windows.Forms.Control source, PlanNode node)
        {
            // A Panel node with a panel uses the full panel list from PlanInsertPalette; any other
            // node, or a Panel node without a panel, uses its own Receivers.
            var list = node.Kind == PlanNodeKind.Panel && node.Panel != null ? Elrotia.AcadPlugin.PlanInsertPalette.GetReceiversForPanel(node.Panel) : node.Receivers;
            var panel = node.Kind == PlanNodeKind.Panel ? node.Panel : null;
            StartReceiverDrag(source, list, panel, node.Title);
        }

        /// <summary>Перетаскивание приёмников (и щита) в чертёж: точку дропа запоминает ReceiverDropTarget, вставку выполняет команда EL_EP_DROP.</summary>
        public static void StartReceiverDrag(System.Windows.Forms.Control source, System.Collections.Generic.IReadOnlyList<Elrotia.Domain.Models.ElectricalReceiver> receivers, Elrotia.Domain.Models.Panel panel, string title)
        {
            // Nothing is dragged when there are no receivers and no panel, so an empty node never
            // queues a command.
            if (receivers.Count == 0 && panel == null) return;
            try
            {
                // Any WPF mouse capture is released before the Windows Forms drag begins.
                Mouse.Capture(null);
                var data = new System.Windows.Forms.DataObject(DataFormats.Text, Resources.StringTable.GetString821() + title);
                // The drag data is only text for display; the receivers and panel travel in the
                // drop target instance itself.
                Application.DoDragDrop(source, data, DragDropEffects.Copy, new ReceiverDropTarget(receivers, panel));
            }
            catch (System.InvalidCastException)
            {
                // An InvalidCastException from the drag call is treated as a drop without a usable
                // point and only shows the one-time notice.
                ShowNoDragNotice("Состав ЩО");
            }
            catch (System.Exception ex)
            {
                Dbg.Error("ЩО Перетащить в чертёж", ex);
            }
        }

        /// <summary>Перетаскивание узла библиотеки в чертёж: команда EL_LIB_INSERT возьмёт выбранный файл (PendingFile) и точку дропа (PendingPoint).</summary>
        public static void StartFileDrag(System.Windows.Forms.Control source, string filePath)
        {
            try
            {
                Mouse.Capture(null);
                // The text payload ends with the file name without its extension; the full path
                // goes to FileDropTarget.
                var data = new System.Windows.Forms.DataObject(DataFormats.Text, Resources.StringTable.GetString821() + Path.GetFileNameWithoutExtension(filePath));
                Application.DoDragDrop(source, data, DragDropEffects.Copy, new FileDropTarget(filePath));
            }
            catch (System.InvalidCastException)
            {
                ShowNoDragNotice("Библиотека");
            }
            catch (System.Exception ex)
            {
                Dbg.Error("библиотека Перетащить в чертёж", ex);
            }
        }

        /// <summary>
        /// Keeps the receivers and panel captured at drag start and turns a drop into a pending
        /// insert plus a deferred EL_EP_DROP.
        /// </summary>
        private sealed class ReceiverDropTarget : Autodesk.AutoCAD.Windows.DropTarget
        {
            private readonly System.Collections.Generic.IReadOnlyList<Elrotia.Domain.Models.ElectricalReceiver> receivers;
            private readonly Elrotia.Domain.Models.Panel panel;

            public ReceiverDropTarget(System.Collections.Generic.IReadOnlyList<Elrotia.Domain.Models.ElectricalReceiver> receivers, Elrotia.Domain.Models.Panel panel)
            {
                this.receivers = receivers;
                this.panel = panel;
            }

            public override void OnDrop(DragEventArgs e)
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active document the drop is ignored and nothing is stored as pending.
                if (doc == null) return;
                try
                {
                    var found = DragPointImpl(doc, e.X, e.Y, out var point, out var hit);
                    // The pending entry is stored even when no point was found; a null point makes
                    // EL_EP_DROP ask for a click.
                    _pending = (receivers, panel, found ? point : (Point3d?)null);
                    AppendLog(hit);
                    StartLibraryParseDeferred(doc, "EL_EP_DROP ");
                }
                catch (System.Exception ex)
                {
                    Dbg.Error("ЩО перетаскивание в чертёж", ex);
                }
            }
        }

        /// <summary>
        /// Like ReceiverDropTarget, but it writes the file path and point to LibraryCommands'
        /// static properties instead of _pending.
        /// </summary>
        private sealed class FileDropTarget : Autodesk.AutoCAD.Windows.DropTarget
        {
            private readonly string filePath;

            public FileDropTarget(string filePath)
            {
                this.filePath = filePath;
            }

            public override void OnDrop(DragEventArgs e)
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                try
                {
                    var found = DragPointImpl(doc, e.X, e.Y, out var point, out var hit);
                    Elrotia.AcadPlugin.LibraryCommands.PendingFile = filePath;
                    // A null PendingPoint is stored when the point could not be determined.
                    Elrotia.AcadPlugin.LibraryCommands.PendingPoint = found ? point : (Point3d?)null;
                    AppendLog($"библиотека: {hit} → файл «{Path.GetFileName(filePath)}»");
                    StartLibraryParseDeferred(doc, "EL_LIB_INSERT ");
                }
                catch (System.Exception ex)
                {
                    Dbg.Error("библиотека перетаскивание в чертёж", ex);
                }
            }
        }
    }
}
namespace Elrotia.AcadPlugin
{
    /// <summary>Вставка после перетаскивания с палитры: команда забирает ждущий дроп и, если точка не определилась, запрашивает её щелчком.</summary>
    public class PlanDropCommands
    {
        [Autodesk.AutoCAD.Runtime.CommandMethod("EL_EP_DROP")]
        public void Drop()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var p = AcadPropertyBridge.DragDropHelper.TakePendingDrop();
            // With no pending drop, e.g. a manual run or a second run, the command does nothing.
            if (p == null) return;
            var ed = AcadPropertyBridge.PlanSnapshot.Capture(doc.Editor);
            // The pending drop is already cleared here, so if no snapshot is captured, that drop
            // is lost.
            if (ed == null) return;
            var point = p.Value.point;
            if (point == null)
            {
                // Palettes stay suppressed only while the point prompt is open; the using block
                // restores them afterwards.
                using (PaletteCommands.SuppressPalettes())
                {
                    var res = doc.Editor.GetPoint(new Autodesk.AutoCAD.EditorInput.PromptPointOptions("Щелчок: точка вставки состава") { AllowNone = true });
                    // Cancel aborts the insert, while Enter (allowed through AllowNone) leaves the
                    // point null and still continues to placement.
                    if (res.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Cancel) return;
                    point = res.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK ? (Point3d?)res.Value : null;
                }
                AcadPropertyBridge.DragDropHelper.AppendLog(point == null ? "библиотека/ЩО: точка вставки не определена" : $"библиотека/ЩО: точка вставки по клику {point.Value.X:0.###};{point.Value.Y:0.###}");
            }
            // PlaceReceivers gets either the dropped point, the clicked point, or null when Enter
            // was pressed.
            EpPlanCommands.PlaceReceivers(doc, ed, p.Value.receivers, p.Value.panel, point);
        }
    }
}
