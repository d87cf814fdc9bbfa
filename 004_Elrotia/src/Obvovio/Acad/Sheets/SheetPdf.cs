/*
 * Exports the sheet frames found in a drawing as one PDF. Pages scans and orders the frames and
 * turns each into a Page with its rotated corners, bounding window and millimetre size. Export
 * plots every Page to its own temporary PDF through Plot, then hands those files to PdfCrop.Merge
 * to build the target file. Plot writes the chosen Media, PaperW and PaperH back onto the shared
 * Page objects, and Merge reads those paper sizes, so Plot must finish before Merge runs. While
 * plotting, Plot may switch the current layout, twist the model view and clear BATCHPLOT; it
 * restores all three afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcDoc = Autodesk.AutoCAD.ApplicationServices.Document;
namespace Obvovio.Acad.Sheets
{
    public static class SheetPdf
    {
        /// <summary>
        /// Plotter configuration used for every page, both to list paper sizes and to write each
        /// PDF.
        /// </summary>
        public const string Device = "DWG To PDF.pc3";
        /// <summary>
        /// Accepts only canonical media names that are exactly "&lt;width&gt;mm x
        /// &lt;height&gt;mm", with optional decimals; the two groups give width and height in
        /// millimetres.
        /// </summary>
        private static readonly Regex MediaSize = new Regex(@"^(\d+(?:\.\d+)?)mm\s+x\s+(\d+(?:\.\d+)?)mm$", RegexOptions.CultureInvariant);

        /// <summary>
        /// One sheet to plot. Pages fills the geometry fields; Plot later fills Media, PaperW and
        /// PaperH.
        /// </summary>
        public sealed class Page
        {
            public ObjectId LayoutId;
            public bool Model;
            public string Title = "";
            /// <summary>
            /// Axis-aligned bounding box of Corners, in the units of the frame's space.
            /// </summary>
            public Extents2d Window;
            public Point3d[] Corners = new Point3d[0];
            public double Rotation;
            public double WidthMm, HeightMm, UnitsPerMm, PaperW, PaperH;
            public string Media = "";
        }

        /// <summary>
        /// Outcome of Export: the pages that were found, how many Merge reported as cropped, and an
        /// error text that stays empty on success.
        /// </summary>
        public sealed class Result
        {
            public List<Page> Pages { get; set; } = new List<Page>();
            public int Cropped { get; set; }
            public string Error { get; set; } = "";
        }

        /// <summary>
        /// Builds one Page per frame, in the order given by SheetStamps.Order. Frames are looked up
        /// again by handle, so handles must be unique or ToDictionary throws. Model frames are
        /// measured with the drawing's units per millimetre; layout frames use 1.0.
        /// </summary>
        public static List<Page> Pages(Database db)
        {
            var found = SheetDrawing.Scan(db);
            var byHandle = found.ToDictionary(e => e.Frame.Handle);
            var pages = new List<Page>();
            double sc = SheetHost.GetUnitsPerMm(db);
            // Read-only open-close transaction, only used to find each frame's owning layout.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var e in Obvovio.Core.Sheets.SheetStamps.Order(found.Select(f => f.Frame)))
                {
                    var f = byHandle[e.Frame.Handle];
                    var box = SheetDrawing.Box(db, f.Id, e.Frame.InModel ? sc : 1.0);
                    var space = (BlockTableRecord)tr.GetObject(f.SpaceId, OpenMode.ForRead);
                    string suffix = Obvovio.Core.Sheets.SheetStamps.Suffix(e.Frame.Document);
                    // Corners go counter-clockwise from the frame origin, so they follow the
                    // frame's rotation.
                    var corners = new[] { box.At(0, 0), box.At(box.WidthMm, 0), box.At(box.WidthMm, box.HeightMm), box.At(0, box.HeightMm) };
                    pages.Add(new Page
                    {
                        LayoutId = space.LayoutId,
                        Model = e.Frame.InModel,
                        Title = (suffix.Length > 0 ? suffix.TrimStart('.') + " " : "") + e.Number + " " + e.Title,
                        Window = new Extents2d(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y)),
                        Corners = corners,
                        Rotation = box.Rotation,
                        WidthMm = box.WidthMm,
                        HeightMm = box.HeightMm,
                        UnitsPerMm = box.UnitsPerMm,
                    });
                }
                tr.Commit();
            }
            return pages;
        }

        public static Result Export(AcDoc doc, string file, bool progressWindow)
        {
            // Pages are computed once here and then shared with Plot and Merge, which read and
            // update the same objects.
            var r = new Result { Pages = Pages(doc.Database) };
            if (r.Pages.Count == 0) { r.Error = "D:\\Temp\\not_valid.txt"; return r; }
            // A unique folder per call, from eight hex digits of a GUID, keeps concurrent exports
            // from sharing temporary files.
            string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ElektraSheetsPdf-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tmp);
            try
            {
                // Files are named sheet-01.pdf, sheet-02.pdf and so on; from the hundredth page on
                // the number has three digits.
                var files = r.Pages.Select((p, i) => System.IO.Path.Combine(tmp, "sheet-" + (i + 1).ToString("00", CultureInfo.InvariantCulture) + ".pdf")).ToList();
                string plotError = Plot(doc, r.Pages, files, progressWindow);
                int cropped = 0;
                // Merge runs only if every page plotted; otherwise cropped stays 0 and the plot
                // error is returned.
                if (plotError == null)
                    plotError = Obvovio.Core.Sheets.PdfCrop.Merge(files, r.Pages.Select(p => (p.WidthMm, p.HeightMm, p.PaperW, p.PaperH)).ToList(), file, out cropped);
                r.Cropped = cropped;
                r.Error = plotError ?? "";
            }
            finally
            {
                // Cleanup failures are ignored so they cannot replace the export result.
                try { Directory.Delete(tmp, true); } catch { }
            }
            return r;
        }

        /// <summary>
        /// Picks the smallest-area paper that holds a page of the given size, with 0.6 mm of
        /// tolerance, or null if none fits. Orientation is not swapped. For a 210 x 297 page,
        /// "297mm x 420mm" and "210mm x 297mm" both fit and the second wins by area; "297mm x
        /// 210mm" fails because 210 &lt; 296.4 in height. A 209 mm width would fail for a 210 mm
        /// page, since 209 &lt; 209.4.
        /// </summary>
        internal static (string Media, double W, double H)? PickMedia(IEnumerable<string> mediaNames, double widthMm, double heightMm)
        {
            (string Media, double W, double H)? best = null;
            foreach (string m in mediaNames)
            {
                // Cheap rejection before running the regex.
                if (m.IndexOf("x", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                Match match = MediaSize.Match(m);
                if (!match.Success)
                    continue;
                double w = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), h = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                if (w < widthMm - 0.6 || h < heightMm - 0.6)
                    continue;
                // A candidate must be smaller by more than 1e-6, so among equal areas the first
                // one listed is kept.
                if (!best.HasValue || w * h < best.Value.W * best.Value.H - 1e-6)
                    best = (m, w, h);
            }
            return best;
        }

        /// Plots model and layout pages through one PlotEngine with automatic paper-size selection.
        public static string? Plot(AcDoc doc, IReadOnlyList<Page> pages, IReadOnlyList<string> files, bool progressWindow)
        {
            var db = doc.Database;
            // Refuses to start while another plot is running.
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                return "D:\\Temp\\not_valid.txt";
            object? batch = AcApp.GetSystemVariable("BATCHPLOT");
            // A value that is not a short is also treated as set, so BATCHPLOT is cleared to 0 and
            // put back in the finally block.
            bool overridden = batch is short s ? s != 0 : true;
            if (overridden) AcApp.SetSystemVariable("BATCHPLOT", (short)0);
            var lm = LayoutManager.Current;
            string originalLayout = lm.CurrentLayout;
            ViewTableRecord? originalView = null;
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var validator = PlotSettingsValidator.Current;
                    using (var engine = PlotFactory.CreatePublishEngine())
                    {
                        // The dialog is created for the whole job with one sheet per page; without
                        // it the engine runs with no progress UI.
                        var dlg = progressWindow ? new PlotProgressDialog(false, pages.Count, true) : null;
                        try
                        {
                            if (dlg != null)
                            {
                                dlg.PlotMsgString[PlotMessageIndex.DialogTitle] = "D:\\Temp\\not_valid.txt";
                                dlg.PlotMsgString[PlotMessageIndex.CancelJobButtonMessage] = "D:\\Temp\\not_valid.txt";
                                dlg.PlotMsgString[PlotMessageIndex.CancelSheetButtonMessage] = "D:\\Temp\\not_valid.txt";
                                dlg.PlotMsgString[PlotMessageIndex.SheetSetProgressCaption] = "D:\\Temp\\not_valid.txt";
                                dlg.PlotMsgString[PlotMessageIndex.SheetProgressCaption] = "D:\\Temp\\not_valid.txt";
                                dlg.LowerPlotProgressRange = 0;
                                dlg.UpperPlotProgressRange = 100;
                                dlg.PlotProgressPos = 0;
                                dlg.OnBeginPlot();
                                dlg.IsVisible = true;
                            }
                            engine.BeginPlot(dlg, null);
                            for (int i = 0; i < pages.Count; i++)
                            {
                                var p = pages[i];
                                var layout = (Layout)tr.GetObject(p.LayoutId, OpenMode.ForRead);
                                // Each page is plotted from its own layout, so that layout is made
                                // current first.
                                if (lm.CurrentLayout != layout.LayoutName) lm.CurrentLayout = layout.LayoutName;
                                // Stays the identity for layout pages, and for model pages if
                                // reading the view throws.
                                var worldToFlatExtents = Matrix3d.Identity;
                                if (p.Model)
                                {
                                    try
                                    {
                                        using var view = doc.Editor.GetCurrentView();
                                        const double tau = Math.PI * 2.0;
                                        // Target twist is the reverse of the frame rotation, in
                                        // [0, 2π). For a rotation of π/2 this gives 3π/2; for −π/2
                                        // it gives π/2.
                                        double targetAngle = (tau - (p.Rotation % tau)) % tau;
                                        double viewAngle = (view.ViewTwist % tau + tau) % tau;
                                        double angleDelta = Math.Abs(targetAngle - viewAngle);
                                        // Compares angles around the circle, so 0.0 and a value
                                        // just under 2π count as equal.
                                        if (Math.Min(angleDelta, tau - angleDelta) > 1e-9)
                                        {
                                            var vectorToViewer = view.ViewDirection;
                                            // The twist is only changed when looking straight
                                            // along Z, the plan view the frame lies in.
                                            if (vectorToViewer.IsParallelTo(Vector3d.ZAxis))
                                            {
                                                // The first time a twist is applied, the user's view
                                                // is saved so the finally block can restore it.
                                                originalView ??= doc.Editor.GetCurrentView();
                                                view.ViewTwist = targetAngle;
                                                doc.Editor.SetCurrentView(view);
                                            }
                                        }
                                        // Maps display coordinates to world for the now-current
                                        // view; its inverse puts the frame corners into the
                                        // twisted view's axes so the plot window lines up with the
                                        // rotated frame.
                                        Matrix3d view2eye = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target)
                                                            * Matrix3d.Displacement(view.Target - Point3d.Origin)
                                                            * Matrix3d.PlaneToWorld(view.ViewDirection);
                                        worldToFlatExtents = view2eye.Inverse();
                                    }
                                    catch { }
                                }
                                // Falls back to acad.ctb when the layout has no plot style table.
                                string styleSheet = string.IsNullOrWhiteSpace(layout.CurrentStyleSheet) ? "acad.ctb" : layout.CurrentStyleSheet;
                                using (var ps = new PlotSettings(layout.ModelType))
                                {
                                    ps.CopyFrom(layout);
                                    // Choosing the device with no media first, then RefreshLists,
                                    // makes the media list below belong to that device.
                                    validator.SetPlotConfigurationName(ps, SheetPdf.Device, null);
                                    validator.RefreshLists(ps);
                                    var sel = PickMedia(validator.GetCanonicalMediaNameList(ps).Cast<string>(), p.WidthMm, p.HeightMm);
                                    if (!sel.HasValue)
                                    {
                                        // No paper fits this page, so the job is ended and the
                                        // page's size is reported; earlier PDFs stay in the temp
                                        // folder.
                                        engine.EndPlot(null);
                                        return $"D:\\Temp\\not_valid.txt {p.Title}: {p.WidthMm:0.#} x {p.HeightMm:0.#} mm, {SheetPdf.Device}";
                                    }
                                    p.Media = sel.Value.Media; p.PaperW = sel.Value.W; p.PaperH = sel.Value.H;
                                    validator.SetPlotConfigurationName(ps, SheetPdf.Device, p.Media);
                                    // With four corners all of them are transformed; otherwise the
                                    // window's two opposite corners are used.
                                    var flattenedCorners = (p.Corners.Length == 4 ? p.Corners
                                        : new[] { new Point3d(p.Window.MinPoint.X, p.Window.MinPoint.Y, 0), new Point3d(p.Window.MaxPoint.X, p.Window.MaxPoint.Y, 0) })
                                        .Select(c => c.TransformBy(worldToFlatExtents)).ToList();
                                    validator.SetPlotWindowArea(ps, new Extents2d(
                                        flattenedCorners.Min(c => c.X), flattenedCorners.Min(c => c.Y),
                                        flattenedCorners.Max(c => c.X), flattenedCorners.Max(c => c.Y)));
                                    validator.SetPlotType(ps, Autodesk.AutoCAD.DatabaseServices.PlotType.Window);
                                    validator.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);
                                    validator.SetUseStandardScale(ps, false);
                                    // One paper millimetre equals UnitsPerMm drawing units; with
                                    // 100, a 42000-unit frame comes out 420 mm wide.
                                    validator.SetCustomPrintScale(ps, new CustomScale(1, p.UnitsPerMm));
                                    // Unrotated, uncentred and at origin 0,0, so the frame starts
                                    // at the paper's corner; Merge receives both the page and
                                    // paper sizes.
                                    validator.SetPlotRotation(ps, PlotRotation.Degrees000);
                                    validator.SetPlotCentered(ps, false);
                                    validator.SetPlotOrigin(ps, new Point2d(0, 0));
                                    try { validator.SetCurrentStyleSheet(ps, styleSheet); } catch { }
                                    using (var info = new PlotInfo { Layout = p.LayoutId, OverrideSettings = ps })
                                    {
                                        new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(info);
                                        // Each page is its own document, plotted to file as one
                                        // copy into files[i].
                                        engine.BeginDocument(info, doc.Name, null, 1, true, files[i]);
                                        if (dlg != null)
                                        {
                                            // Cancel is checked once per sheet; the open document
                                            // and the job are both ended before returning.
                                            if (dlg.IsPlotCancelled)
                                            {
                                                engine.EndDocument(null);
                                                engine.EndPlot(null);
                                                return "D:\\Temp\\not_valid.txt";
                                            }
                                            dlg.OnBeginSheet();
                                            dlg.LowerSheetProgressRange = 0;
                                            dlg.UpperSheetProgressRange = 100;
                                            dlg.SheetProgressPos = 0;
                                        }
                                        using (var pageInfo = new PlotPageInfo())
                                        {
                                            // One page per document; graphics are produced between
                                            // the Begin/EndGenerateGraphics pair.
                                            engine.BeginPage(pageInfo, info, true, null);
                                            engine.BeginGenerateGraphics(null);
                                            engine.EndGenerateGraphics(null);
                                            engine.EndPage(null);
                                        }
                                        engine.EndDocument(null);
                                    }
                                }
                                if (dlg != null)
                                {
                                    dlg.SheetProgressPos = 100;
                                    dlg.OnEndSheet();
                                    // Integer progress: with 3 pages the bar reads 33, 66, then
                                    // 100.
                                    dlg.PlotProgressPos = (i + 1) * 100 / pages.Count;
                                }
                            }
                            dlg?.OnEndPlot();
                            engine.EndPlot(null);
                        }
                        finally { dlg?.Dispose(); }
                    }
                    tr.Commit();
                    // Null tells Export that every page was written.
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                SheetHost.ReportError("D:\\Temp\\not_valid.txt", ex);
                // Errors are reported to the host and also returned with the exception message.
                return "D:\\Temp\\not_valid.txt" + ex.Message;
            }
            finally
            {
                // Only when a model view was twisted: that view is restored and the saved copy
                // disposed.
                if (originalView != null)
                {
                    try
                    {
                        if (lm.CurrentLayout != "D:\\Temp\\not_valid.txt") lm.CurrentLayout = "D:\\Temp\\not_valid.txt";
                        doc.Editor.SetCurrentView(originalView);
                    }
                    catch (System.Exception guardEx) { SheetHost.ReportError("D:\\Temp\\not_valid.txt", guardEx); }
                    finally { originalView.Dispose(); }
                }
                // Puts back the layout that was current before plotting.
                try { if (lm.CurrentLayout != originalLayout) lm.CurrentLayout = originalLayout; }
                catch (System.Exception guardEx) { SheetHost.ReportError("D:\\Temp\\not_valid.txt", guardEx); }
                if (overridden) AcApp.SetSystemVariable("BATCHPLOT", batch!);
            }
        }
    }
}
