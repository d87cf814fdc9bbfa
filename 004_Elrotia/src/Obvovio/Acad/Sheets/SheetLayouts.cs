/*
 * Creates AutoCAD paper-space layouts that carry a sheet frame block, either framing a rectangle
 * of model space or going onto an existing layout. FromModel maps two model corners into rotated
 * sheet axes and fits a sheet format to them. It then creates a uniquely named layout, sets up
 * plotting, keeps a single base viewport and adds a locked viewport on a non-plotting layer. After
 * that transaction commits, it briefly makes the layout current to turn the viewport on, and only
 * then inserts the frame. OnLayout sizes the format from the layout's own viewports, and Describe
 * renders sheet entries as one line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obvovio.Core.Sheets;

namespace Obvovio.Acad.Sheets;

public static class SheetLayouts
{
    public static readonly IReadOnlyList<int> Scales = new[] { 50, 100, 200, 250, 500, 1000, 2000 };

    // Слой видовых экранов листов; непечатный.
    public const string ViewportLayer = "OBVOVIO_Видовые экраны";

    /// <summary>
    /// Takes a and b as opposite corners of the model area and angle as the sheet's rotation;
    /// unitsPerMm of zero or less means the drawing's own value is used. Returns a failed result if
    /// the frame block cannot be ensured or no format fits.
    /// </summary>
    public static PlaceResult FromModel(
        Database db, Point3d a, Point3d b, string title, double unitsPerMm = 0, double angle = 0)
    {
        if (!SheetFrameBlock.Ensure(db))
            return PlaceResult.Fail("Блок рамки не загружен, см. журнал AutoCAD.");

        // The value is drawing units per paper millimetre: with ppm 100, a model span of 20000
        // units becomes a 200 mm viewport shown at custom scale 0.01.
        double ppm = unitsPerMm > 0 ? unitsPerMm : SheetHost.GetUnitsPerMm(db);

        var size = SheetFrameBlock.ToSheetAxes(a, angle);
        var far = SheetFrameBlock.ToSheetAxes(b, angle);

        SheetFit? fit = SheetFrameBlock.Fit(db, size, far, ppm, out string problem);
        if (fit == null)
            return PlaceResult.Fail(problem);

        // Width and height are taken in the rotated sheet axes, so a rotated area is measured
        // along the sheet's own edges; center becomes the viewport's view center.
        double vw = Math.Abs(size.X - far.X), vh = Math.Abs(size.Y - far.Y);
        Point2d center = new((size.X + far.X) / 2, (size.Y + far.Y) / 2);

        string name = UniqueName(db, title);
        // The layout exists as soon as this returns, before the transaction below opens it for
        // setup.
        ObjectId layout = LayoutManager.Current.CreateLayout(name);

        ObjectId paper, viewport, inserted; bool created;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var lay = (Layout)tr.GetObject(layout, OpenMode.ForWrite);
            Configure(lay);
            ApplyPlot(lay, fit.Format);
            paper = lay.BlockTableRecordId;

            var block = (BlockTableRecord)tr.GetObject(paper, OpenMode.ForWrite);
            bool first = true;
            // The first viewport found is kept and moved to layer zero if its layer differs from
            // the resource string; every later viewport is erased, so only the new one is added.
            foreach (ObjectId id in block)
            {
                if (id.ObjectClass.DxfName != "VIEWPORT")
                    continue;
                if (first)
                {
                    var f4 = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    if (f4.Layer != global::Resources.StringTable.StringAt335())
                    {
                        f4.UpgradeOpen();
                        f4.LayerId = db.LayerZero;
                    }
                    first = false;
                }
                else
                    tr.GetObject(id, OpenMode.ForWrite).Erase();
            }

            EnsureLayer(tr, db);
            double w = vw / ppm, h = vh / ppm;
            // Puts the viewport's lower-left corner at (-OffsetX, -OffsetY) in paper millimetres;
            // for example, OffsetX 20 and w 200 give a center X of 80.
            var from = new Point3d(-fit.OffsetX + w / 2, -fit.OffsetY + h / 2, 0);
            var vp = new Viewport
            {
                CenterPoint = from,
                Width = w, Height = h,
                Layer = ViewportLayer
            };
            {
                // Properties are reset to ByLayer before the entity joins the paper block, so its
                // look follows the non-plotting layer.
                AcadPropertyBridge.ByLayerStyle.ResetToByLayer(vp);
                block.AppendEntity(vp);
            }
            tr.AddNewlyCreatedDBObject(vp, true);
            vp.ViewDirection = Vector3d.ZAxis;
            vp.ViewTarget = Point3d.Origin;
            // Rotates the view opposite to angle, normalised into [0, 2π): angle π/2 gives 3π/2,
            // angle 0 gives 0, and -π/2 gives π/2.
            vp.TwistAngle = ((2 * Math.PI - angle % (2 * Math.PI)) % (2 * Math.PI));
            vp.ViewCenter = center;
            vp.CustomScale = 1 / ppm;
            vp.Locked = true;
            viewport = vp.ObjectId;

            tr.Commit();
        }

        // Runs after the commit, because it opens the viewport in its own transaction while the
        // new layout is current.
        ActivateViewport(db, name, viewport);

        (inserted, created) = SheetFrameBlock.Insert(
            db, paper, Point3d.Origin, fit.Format, title.Trim(), 1, 0);

        var result = SheetFrameBlock.BuildPlaceResult(db, inserted, fit.Format, created, title);
        result.Layout = name;
        result.Report +=
            $"; лист модели «{name}», масштаб 1:{SheetHost.Denominator(db, ppm)}";
        return result;
    }

/// <summary>
/// Fails when the layout is missing or is the model layout. When format is null, it is chosen from
/// the viewports already on the sheet, and the frame goes at sheetMin or the origin.
/// </summary>
public static PlaceResult OnLayout(
        Database db, string layoutName, string title, SheetFormat? format = null, Point3d? sheetMin = null)
    {
        if (!SheetFrameBlock.Ensure(db))
            return PlaceResult.Fail("Блок рамки не загружен, см. журнал AutoCAD.");

        ObjectId paper;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            if (!layouts.Contains(layoutName))
                return PlaceResult.Fail($"Лист «{layoutName}» не найден.");

            var lay = (Layout)tr.GetObject(layouts.GetAt(layoutName), OpenMode.ForRead);
            if (lay.ModelType)
                return PlaceResult.Fail("У схемы или чертежа уже есть лист модели.");
            paper = lay.BlockTableRecordId;

            if (format == null)
            {
                var fitted = new List<Extents3d>();
                bool firstViewport = true;
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(paper, OpenMode.ForRead))
                {
                    if (id.ObjectClass.DxfName != "VIEWPORT")
                        continue;
                    // The first viewport is skipped; only the remaining ones decide the sheet
                    // size.
                    if (firstViewport)
                    {
                        firstViewport = false;
                        continue;    // первый вид — сам лист
                    }
                    // A viewport whose extents throw is left out of the size check instead of
                    // aborting the placement.
                    try { fitted.Add(((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents); }
                    catch { } // битая геометрия — в проверку не попадает
                }

                if (fitted.Count > 0)
                {
                    // Width and height are those of one bounding box around all collected
                    // viewports.
                    double w = fitted.Max(e => e.MaxPoint.X) - fitted.Min(e => e.MinPoint.X);
                    double hgt = fitted.Max(e => e.MaxPoint.Y) - fitted.Min(e => e.MinPoint.Y);
                    SheetFit? fit = SheetFormats.Fit(w, hgt, 5);
                    format = fit?.Format;
                }
            }

            tr.Commit();
        }

        // Falls back to the first format whose name starts with "A4" when none was given or
        // fitted; First throws if no such format exists.
        format ??= SheetFormats.All.First(f => f.Name.StartsWith("A4", StringComparison.Ordinal));

        (ObjectId inserted, bool created2) = SheetFrameBlock.Insert(
            db, paper, sheetMin ?? Point3d.Origin, format, title.Trim(), 1, 0);
        var result = SheetFrameBlock.BuildPlaceResult(db, inserted, format, created2, title);
        result.Layout = layoutName;
        return result;
    }

    public static string UniqueName(Database db, string title)
    {
        // Characters in this set and runs of whitespace are both replaced by the same resource
        // string.
        string baseName = Regex.Replace((title ?? "").Trim(), @"[\\/:*?""<>|;]", global::Resources.StringTable.StringAt46());
        baseName = Regex.Replace(baseName, @"\s+", global::Resources.StringTable.StringAt46()).Trim();
        if (baseName.Length == 0)
            baseName = "Лист";
        if (baseName.Length > 64)        // ограничение имени листа в AutoCAD
            baseName = baseName[..64].Trim();

        // Existing layout names are compared case-insensitively, so "plan" blocks "Plan".
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(
                db.LayoutDictionaryId, OpenMode.ForRead))
            {
                taken.Add(entry.Key);
            }
            tr.Commit();
        }

        string name = baseName;
        // If "Plan" and "Plan (2)" are both taken, the result is "Plan (3)"; numbering starts at
        // 2.
        for (int n = 2; taken.Contains(name); n++)
            name = $"{baseName} ({n})";
        return name;
    }

    private static void Configure(Layout layout)
    {
        // A parameterless CopyFrom is invoked through reflection only if Layout exposes one;
        // otherwise nothing happens, and any failure is reported rather than thrown.
        try
        {
            typeof(Layout).GetMethod(
                "CopyFrom", Type.EmptyTypes)?.Invoke(layout, null);
        }
        catch (Exception ex)
        {
            SheetHost.ReportError("копирование настроек вкладки модели", ex);
        }
    }

    private static void ApplyPlot(Layout layout, SheetFormat format)
    {
        try
        {
            var pv = PlotSettingsValidator.Current;
            pv.SetPlotConfigurationName(layout, "DWF6 ePlot", null);
            pv.RefreshLists(layout);
            string? media = null;
            foreach (string m in pv.GetCanonicalMediaNameList(layout).Cast<string>())
            {
                // Reads the first "W x H" pair from a media name, accepting x, Cyrillic х or * as
                // separator; for example, "..._(210.00_x_297.00_MM)" yields 210 and 297.
                var rx = Regex.Match(m, @"(\d+(?:[.,]\d+)?)[\s_]*[xх*][\s_]*(\d+(?:[.,]\d+)?)", RegexOptions.IgnoreCase);
                if (!rx.Success)
                    continue;
                double mw = double.Parse(rx.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                double mh = double.Parse(rx.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                // Both sides must be within 1 mm of the format in the same order, so a swapped
                // width and height does not match.
                if (Math.Abs(mw - format.Width) > 1 || Math.Abs(mh - format.Height) > 1)
                    continue;
                // The first match is kept unless a later one contains "PDFDocumentPaperSize",
                // which then replaces it.
                if (media == null || m.IndexOf("PDFDocumentPaperSize", StringComparison.OrdinalIgnoreCase) >= 0)
                    media = m;
            }
            // When no media matches, the rest of the plot settings keep their defaults.
            if (media == null)
                return;

            pv.SetCanonicalMediaName(layout, media);
            pv.SetPlotPaperUnits(layout, PlotPaperUnit.Millimeters);
            pv.SetPlotRotation(layout, PlotRotation.Degrees000);
            pv.SetPlotType(layout, PlotType.Layout);
            pv.SetUseStandardScale(layout, true);
            pv.SetStdScaleType(layout, StdScaleType.StdScale1To1);
        }
        catch (Exception ex)
        {
            SheetHost.ReportError($"вывод листа {format.Name}", ex);
        }
    }

    private static void ActivateViewport(Database db, string layoutName, ObjectId viewport)
    {
        // Switches to the layout, turns the viewport on, then always tries to restore the previous
        // layout; errors in either step are reported instead of propagating.
        var lm = LayoutManager.Current;
        string previous = lm.CurrentLayout;
        try
        {
            lm.CurrentLayout = layoutName;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var vp = (Viewport)tr.GetObject(viewport, OpenMode.ForWrite);
                vp.On = true;
                tr.Commit();
            }
        }
        catch (Exception ex)
        {
            SheetHost.ReportError("активация видового экрана листа", ex);
        }
        finally
        {
            try
            {
                if (lm.CurrentLayout != previous)
                    lm.CurrentLayout = previous;
            }
            catch (Exception ex)
            {
                SheetHost.ReportError("возврат прежнего листа", ex);
            }
        }
    }

    /// <summary>
    /// Uses the caller's transaction and upgrades the layer table only when the layer is missing,
    /// so repeated calls add the layer once.
    /// </summary>
    private static void EnsureLayer(Transaction tr, Database db)
    {
        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (table.Has(ViewportLayer))
            return;

        table.UpgradeOpen();
        var record = new LayerTableRecord { Name = ViewportLayer, IsPlottable = false };
        table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// For each entry it writes an optional document prefix, the number, the quoted title, and
    /// either "модель" or the space name between two resource strings. Entries are joined with ",
    /// ".
    /// </summary>
    public static string Describe(IEnumerable<SheetEntry> order)
    {
        var text = new StringBuilder();
        foreach (SheetEntry entry in order)
        {
            if (text.Length > 0)
                text.Append(", ");
            string suffix = SheetStamps.Suffix(entry.Frame.Document);
            // The suffix is used without its leading dots and is followed by the resource
            // separator; an empty suffix adds nothing.
            text.Append(suffix.Length > 0 ? suffix.TrimStart('.') + global::Resources.StringTable.StringAt46() : "")
                .Append(entry.Number)
                .Append(" «").Append(entry.Title).Append("» (")
                .Append(entry.Frame.InModel
                    ? "модель"
                    : global::Resources.StringTable.CachedString713() + entry.Frame.Space + global::Resources.StringTable.CachedString637())
                .Append(')');
        }
        return text.ToString();
    }
}
