using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obvovio.Core.Sheets;
using StringTable = Resources.StringTable;

namespace Obvovio.Acad.Sheets;

/// <summary>
/// The plug-in's own sheet frame as the sheet commands use it: one frame block per format (built
/// by <see cref="SheetFrameNext"/>), inserted at a scale of drawing units per paper mm, fitted to
/// an area, re-formatted, and foreign frames replaced by it.
/// </summary>
public static class SheetFrameBlock
{
    /// <summary>The frame blocks are built per format on insertion, so the frame is always available.</summary>
    public static bool Ensure(Database db) => db != null;

    /// <summary>Whether a block name is one of the plug-in's frame blocks.</summary>
    public static bool IsOwn(string name) => !string.IsNullOrEmpty(name)
        && (name.StartsWith(StringTable.CachedString648(), StringComparison.Ordinal) || name.StartsWith(SheetFrameNext.NamePrefix, StringComparison.Ordinal));

    /// <summary>A frame found on the drawing that is the plug-in's own.</summary>
    public static bool IsDrawingFrame(FoundFrame frame) => IsOwn(frame.Block);

    /// <summary>A frame found on the drawing that carries a stamp the sheet list can read.</summary>
    public static bool IsKnownSheetBlock(FoundFrame frame) => IsOwn(frame.Block) || frame.Frame.Attributes.Count > 0;

    /// <summary>Inserts the frame of a format at <paramref name="origin"/>; returns its id and whether the format was set.</summary>
    public static (ObjectId, bool) Insert(Database db, ObjectId spaceId, Point3d origin, SheetFormat format, string title, double unitsPerMm, double angle)
    {
        var id = SheetFrameNext.InsertSmall(db, spaceId, origin, format, title, unitsPerMm);
        if (!id.IsNull && Math.Abs(angle) > 1e-9)
        {
            using var tr = db.TransactionManager.StartTransaction();
            ((Entity)tr.GetObject(id, OpenMode.ForWrite)).TransformBy(Matrix3d.Rotation(angle, Vector3d.ZAxis, origin));
            tr.Commit();
        }
        return (id, !id.IsNull);
    }

    /// <summary>The format of an own frame, read from its block name; null for any other block.</summary>
    public static SheetFormat? FormatOfPublic(BlockReference frame)
    {
        string name = frame.Name;
        if (!IsOwn(name)) return null;
        string prefix = name.StartsWith(StringTable.CachedString648(), StringComparison.Ordinal) ? StringTable.CachedString648() : SheetFrameNext.NamePrefix;
        var dims = name.Substring(prefix.Length).Split(StringTable.CachedString649(), 'x');
        return dims.Length == 2 && double.TryParse(dims[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double w)
            && double.TryParse(dims[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double h)
            ? SheetFormats.BySize(w, h) : null;
    }

    /// <summary>Gives an own frame (opened for write) another format; false when the format is already set or the frame is foreign.</summary>
    public static bool SetFormat(BlockReference frame, SheetFormat format)
    {
        if (!IsOwn(frame.Name) || FormatOfPublic(frame) == format) return false;
        var db = frame.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var block = SheetFrameNext.EnsureBlock(db, tr, format);
        if (!frame.IsWriteEnabled) frame.UpgradeOpen();
        frame.BlockTableRecord = block;
        tr.Commit();
        return true;
    }

    /// <summary>A point in the axes of a sheet turned by <paramref name="angle"/>.</summary>
    public static Point3d ToSheetAxes(Point3d p, double angle) => p.TransformBy(Matrix3d.Rotation(-angle, Vector3d.ZAxis, Point3d.Origin));

    /// <summary>The angle of the sheet axes for a view: its twist, for a plan view; 0 otherwise.</summary>
    public static double ViewAngle(Vector3d direction, double twist)
        => direction.IsParallelTo(Vector3d.ZAxis) ? (2 * Math.PI - twist % (2 * Math.PI)) % (2 * Math.PI) : 0;

    /// <summary>The smallest format whose field holds the area between two corners (in sheet axes).</summary>
    public static SheetFit? Fit(Database db, Point3d a, Point3d b, double unitsPerMm, out string why)
    {
        double w = Math.Abs(a.X - b.X) / unitsPerMm, h = Math.Abs(a.Y - b.Y) / unitsPerMm;
        var fit = SheetFormats.Fit(w, h);
        why = fit == null ? $"Область {w:0}×{h:0} мм не помещается ни на один формат листа вместе с основной надписью." : "";
        return fit;
    }

    /// <summary>The outcome of placing a frame: its id, format, sheet count and a report line.</summary>
    public static PlaceResult BuildPlaceResult(Database db, ObjectId id, SheetFormat format, bool formatSet, string title)
    {
        if (id.IsNull) return PlaceResult.Fail("Рамка не вставлена.");
        int total = SheetDrawing.Scan(db).Count;
        return new PlaceResult
        {
            Id = id, Format = format, FormatSet = formatSet, Number = total, Total = total,
            Report = $"«{title.Trim()}», формат {format.Name}" + (formatSet ? "" : " (формат не задан)"),
        };
    }

    /// <summary>Places a frame around the area between two model points; the text names the title, or a format to use.</summary>
    public static PlaceResult PlaceInModel(Database db, Point3d a, Point3d b, string title, double angle = 0)
    {
        double upm = SheetHost.GetUnitsPerMm(db);
        Point3d p = ToSheetAxes(a, angle), q = ToSheetAxes(b, angle);
        var named = SheetFormats.All.FirstOrDefault(f => f.Name == title.Trim());
        var fit = named != null ? SheetFormats.At(named, Math.Abs(p.Y - q.Y) / upm) : Fit(db, p, q, upm, out string why);
        if (fit == null) return PlaceResult.Fail(Fit(db, p, q, upm, out string reason) == null ? reason : "");
        var min = new Point3d(Math.Min(p.X, q.X) + fit.OffsetX * upm, Math.Min(p.Y, q.Y) + fit.OffsetY * upm, 0)
            .TransformBy(Matrix3d.Rotation(angle, Vector3d.ZAxis, Point3d.Origin));
        var (id, set) = Insert(db, SymbolUtilityServices.GetBlockModelSpaceId(db), min, fit.Format, title, upm, angle);
        return BuildPlaceResult(db, id, fit.Format, set, title);
    }

    /// <summary>Bottom left, width and height of a block reference.</summary>
    public static (Point3d Min, double W, double H) GetBlockBox(BlockReference br)
    {
        var e = br.GeometricExtents;
        return (new Point3d(e.MinPoint.X, e.MinPoint.Y, 0), e.MaxPoint.X - e.MinPoint.X, e.MaxPoint.Y - e.MinPoint.Y);
    }

    /// <summary>Sets the attributes of the own frames back where their block defines them (after a format or scale change).</summary>
    public static void AnchorTitles(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var f in SheetDrawing.Scan(db).Where(IsDrawingFrame))
        {
            if (tr.GetObject(f.Id, OpenMode.ForRead) is not BlockReference br) continue;
            var defs = ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<AttributeDefinition>().ToDictionary(d => d.Tag, StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId aid in br.AttributeCollection)
            {
                var ar = (AttributeReference)tr.GetObject(aid, OpenMode.ForWrite);
                if (!defs.TryGetValue(ar.Tag, out var def)) continue;
                string text = ar.TextString;
                ar.SetAttributeFromBlock(def, br.BlockTransform);
                ar.TextString = text;
            }
        }
        tr.Commit();
    }

    /// <summary>The sheet title written in a frame's stamp; empty when there is none.</summary>
    public static string TitleFromStamp(Database db, ObjectId id)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        string title = "";
        if (tr.GetObject(id, OpenMode.ForRead) is BlockReference br)
            foreach (ObjectId aid in br.AttributeCollection)
                if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar && string.Equals(ar.Tag, StringTable.CachedString530(), StringComparison.OrdinalIgnoreCase))
                    title = ar.TextString.Trim();
        tr.Commit();
        return title;
    }

    /// <summary>A title guessed from a foreign frame's attributes: a name-like tag, else the longest text.</summary>
    public static string GuessTitle(List<KeyValuePair<string, string>> attributes)
    {
        var named = attributes.FirstOrDefault(a => a.Value.Trim().Length > 0 && new[] { "NAME", "TITLE", "НАИМ", "НАЗВ" }.Any(k => a.Key.ToUpperInvariant().Contains(k)));
        if (named.Key != null) return named.Value.Trim();
        return attributes.Select(a => a.Value.Trim()).Where(v => v.Length > 0 && !v.All(c => char.IsDigit(c) || c == '-' || c == '.'))
            .OrderByDescending(v => v.Length).FirstOrDefault() ?? "";
    }

    public static PlaceResult Replace(Database db, BlockReference old, string title) => Replace(db, old.ObjectId, title);

    /// <summary>Replaces a foreign frame by an own frame of the nearest format at the same place, and erases the old one.</summary>
    public static PlaceResult Replace(Database db, ObjectId oldId, string title)
    {
        Point3d min; double w, h; ObjectId space;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var br = (BlockReference)tr.GetObject(oldId, OpenMode.ForRead);
            (min, w, h) = GetBlockBox(br);
            space = br.OwnerId;
            tr.Commit();
        }
        double upm = SheetHost.GetUnitsPerMm(db);
        var size = SheetFormats.Nearest(w / upm, h / upm);
        var format = size is { } s ? SheetFormats.BySize(s.W, s.H) : null;
        if (format == null) return PlaceResult.Fail($"Рамка {w / upm:0}×{h / upm:0} мм не совпадает ни с одним форматом.");
        var (id, set) = Insert(db, space, min, format, title, upm, 0);
        if (!id.IsNull)
        {
            using var tr = db.TransactionManager.StartTransaction();
            tr.GetObject(oldId, OpenMode.ForWrite).Erase();
            tr.Commit();
        }
        return BuildPlaceResult(db, id, format, set, title);
    }

    /// <summary>How many foreign frames the drawing holds.</summary>
    public static int CountOld(Database db) => SheetDrawing.Scan(db).Count(f => !IsOwn(f.Block));

    /// <summary>Replaces every foreign frame by an own frame; returns the frames converted and those left (no format matched).</summary>
    public static (int, int) ConvertOld(Database db)
    {
        int done = 0, left = 0;
        foreach (var f in SheetDrawing.Scan(db).Where(f => !IsOwn(f.Block)).ToList())
        {
            string title = TitleFromStamp(db, f.Id);
            if (title.Length == 0) title = GuessTitle(f.Frame.Attributes.ToList());
            if (Replace(db, f.Id, title).Ok) done++; else left++;
        }
        return (done, left);
    }
}
