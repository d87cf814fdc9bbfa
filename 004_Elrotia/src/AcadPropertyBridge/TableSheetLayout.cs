using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elrotia.WPF.Views;
using Obvovio.Acad.Sheets;
using Obvovio.Core.Sheets;
using Resources;

namespace AcadPropertyBridge;

/// <summary>
/// Lays generated tables out on sheet frames: the layout record of a generated group (mode,
/// frames, title), the layout XData of each table, the sheet columns in model space, and the
/// few values a command keeps in the named object dictionary.
/// </summary>
internal static class TableSheetLayout
{
    /// <summary>How a generated group was laid out: its mode, its sheet frames and the title on them.</summary>
    public sealed record GroupLayout(string Mode, List<ObjectId> Frames, string Title);

    /// <summary>The tables laid out over sheets: their ids, one origin per sheet, units per paper mm, title and warnings.</summary>
    public sealed record TableSheets(List<ObjectId> Ids, List<Point3d> Sheets, double K, string Title, List<string> Warnings);

    private const string GroupApp = "OBVOVIO_GLAYOUT";
    private const string TableApp = "OBVOVIO_TLAYOUT";
    private const double SheetGap = 10.0;
    /// <summary>Tables are set on A3 landscape sheets.</summary>
    private static SheetFormat Format => SheetFormats.All.First(f => f.Name == "A3");

    private static void EnsureRegApp(Transaction tr, Database db, string name)
    {
        var table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (table.Has(name)) return;
        table.UpgradeOpen();
        var record = new RegAppTableRecord { Name = name };
        table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>Reads the layout stored on a group; null when it has none.</summary>
    public static GroupLayout? ReadGroupData(Transaction tr, Group group)
    {
        using var rb = group.GetXDataForApplication(GroupApp);
        if (rb == null) return null;
        var values = rb.AsArray();
        var texts = values.Where(v => v.TypeCode == 1000).Select(v => (string)v.Value).ToList();
        var frames = new List<ObjectId>();
        foreach (var v in values.Where(v => v.TypeCode == 1005))
            if (group.Database.TryGetObjectId(new Handle(long.Parse((string)v.Value, NumberStyles.HexNumber)), out var id)) frames.Add(id);
        return new GroupLayout(texts.ElementAtOrDefault(0) ?? "", frames, texts.ElementAtOrDefault(1) ?? "");
    }

    /// <summary>Stores the layout on a group (mode, title, frame handles).</summary>
    public static void WriteGroupData(Transaction tr, Group group, GroupLayout layout)
    {
        EnsureRegApp(tr, group.Database, GroupApp);
        var values = new List<TypedValue> { new(1001, GroupApp), new(1000, layout.Mode), new(1000, layout.Title) };
        values.AddRange(layout.Frames.Where(id => !id.IsNull).Select(id => new TypedValue(1005, id.Handle.ToString())));
        group.XData = new ResultBuffer(values.ToArray());
    }

    /// <summary>
    /// Marks a table for the sheet layout: units per paper mm, fixed columns, header and footer
    /// rows, rows that start a group (a split keeps them with what follows) and the table kind.
    /// </summary>
    public static void WriteLayoutXData(Transaction tr, Database db, Table table, double k, int fixedColumns, int headerRows, int footerRows, IEnumerable<int>? groupRows, string kind)
    {
        EnsureRegApp(tr, db, TableApp);
        var values = new List<TypedValue> { new(1001, TableApp), new(1040, k), new(1070, (short)fixedColumns), new(1070, (short)headerRows), new(1070, (short)footerRows), new(1000, kind ?? "") };
        values.AddRange((groupRows ?? Enumerable.Empty<int>()).Select(r => new TypedValue(1071, r)));
        if (!table.IsWriteEnabled) table.UpgradeOpen();
        table.XData = new ResultBuffer(values.ToArray());
    }

    private static double ReadK(Table table)
    {
        using var rb = table.GetXDataForApplication(TableApp);
        return rb?.AsArray().FirstOrDefault(v => v.TypeCode == 1040).Value is double k && k > 0 ? k : 100.0;
    }

    /// <summary>Asks how tables are laid out: on sheet frames or free; the core console always uses sheets.</summary>
    public static string ChooseLayoutMode(Database db, string title) => Choose(title, StringTable.CachedString1582());

    /// <summary>Asks how a scheme is laid out: on a fitted sheet or free.</summary>
    public static string ChooseStampMode(Database db, string title) => Choose(title, StringTable.CachedString406());

    /// <summary>Asks how a panel sheet is composed: all parts on one sheet, or each part placed on its own.</summary>
    public static string ChooseTitleMode(Database db, string title) => Choose(title, StringTable.CachedString406());

    private static string Choose(string title, string sheetMode)
    {
        if (Elrotia.AcadPlugin.ElrotiaPlugin.CoreConsole) return sheetMode;
        int? pick = Ask.Choice(title, "Как разместить «" + title + "»?", "На листах с рамкой", "Без рамки");
        return pick == 1 ? StringTable.CachedString1581() : sheetMode;
    }

    /// <summary>Origin of the sheet <paramref name="index"/> columns right of <paramref name="first"/>, at <paramref name="k"/> units per mm.</summary>
    public static Point3d ColumnOrigin(Point3d first, int index, double k) => first + new Vector3d(index * (Format.Width + SheetGap) * k, 0, 0);

    /// <summary>Frame origin (bottom left) that puts the top left of its field at <paramref name="topLeft"/>.</summary>
    public static Point3d FrameOrigin(Point3d topLeft, double k) =>
        topLeft - new Vector3d((SheetFormats.MarginLeft + SheetFormats.Gap) * k, (Format.Height - SheetFormats.Margin - SheetFormats.Gap) * k, 0);

    /// <summary>Extents of all sheets whose origins are given.</summary>
    public static Extents3d SheetExtents(IReadOnlyList<Point3d> sheets, double k)
    {
        var e = new Extents3d(sheets[0], sheets[0]);
        foreach (var p in sheets) { e.AddPoint(p); e.AddPoint(p + new Vector3d(Format.Width * k, Format.Height * k, 0)); }
        return e;
    }

    /// <summary>
    /// Stacks the tables top down in the field of each sheet and opens the next sheet when one is
    /// full; a table taller than a whole field gets a sheet of its own and a warning.
    /// </summary>
    public static TableSheets LayoutTables(Database db, IReadOnlyList<ObjectId> ids, Func<int, double, Point3d> origin, string title)
    {
        var sheets = new List<Point3d>();
        var warnings = new List<string>();
        double k = 100.0;
        using var tr = db.TransactionManager.StartTransaction();
        var tables = ids.Select(id => tr.GetObject(id, OpenMode.ForWrite)).OfType<Table>().OrderByDescending(t => t.Position.Y).ThenBy(t => t.Position.X).ToList();
        if (tables.Count > 0) k = ReadK(tables[0]);
        var (fw, fh) = SheetFormats.Field(Format);
        double used = double.MaxValue;
        foreach (var table in tables)
        {
            double h = table.Height, w = table.Width;
            if (w > fw * k + 1e-6 || h > fh * k + 1e-6) warnings.Add($"«{title}»: таблица {w / k:0}×{h / k:0} мм больше поля листа {fw:0}×{fh:0} мм.");
            if (used + h > fh * k + 1e-6) { sheets.Add(origin(sheets.Count, k)); used = 0; }
            var sheet = sheets[^1];
            var topLeft = sheet + new Vector3d((SheetFormats.MarginLeft + SheetFormats.Gap) * k, (Format.Height - SheetFormats.Margin - SheetFormats.Gap) * k - used, 0);
            table.TransformBy(Matrix3d.Displacement(topLeft - table.Position));
            used += h + SheetFormats.Gap * k;
        }
        tr.Commit();
        return new TableSheets(ids.ToList(), sheets, k, title, warnings);
    }

    /// <summary>
    /// One frame per sheet: existing frames are moved onto the sheets in order, missing ones are
    /// inserted and the ones left over are erased. Returns the frame ids.
    /// </summary>
    public static List<ObjectId> EnsureSheetFrames(Database db, IReadOnlyList<Point3d> sheets, IReadOnlyList<ObjectId> existing, double k, string title)
    {
        var result = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            for (int i = 0; i < existing.Count; i++)
            {
                if (existing[i].IsErased || tr.GetObject(existing[i], OpenMode.ForWrite) is not BlockReference frame) continue;
                if (i < sheets.Count) { frame.TransformBy(Matrix3d.Displacement(sheets[i] - frame.Position)); result.Add(existing[i]); }
                else frame.Erase();
            }
            tr.Commit();
        }
        if (sheets.Count > result.Count && !SheetFrameBlock.Ensure(db)) return result;
        for (int i = result.Count; i < sheets.Count; i++)
            result.Add(SheetFrameBlock.Insert(db, SymbolUtilityServices.GetBlockModelSpaceId(db), sheets[i], Format, title, k, 0).Item1);
        return result;
    }

    /// <summary>Numbers all sheet frames of the drawing again.</summary>
    public static void RenumberSheets(Database db) => SheetDrawing.Renumber(db);

    /// <summary>Reads a text the plug-in keeps in the named object dictionary; empty when absent.</summary>
    public static string ReadNamedObjectValue(Database db, string key)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        string value = nod.Contains(key) && tr.GetObject(nod.GetAt(key), OpenMode.ForRead) is Xrecord { Data: { } data }
            ? data.AsArray().Select(v => v.Value as string).FirstOrDefault(s => s != null) ?? "" : "";
        tr.Commit();
        return value;
    }

    /// <summary>Keeps a text in the named object dictionary under a key.</summary>
    public static void WriteNamedObjectValue(Database db, string key, string value)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        if (nod.Contains(key)) ((Xrecord)tr.GetObject(nod.GetAt(key), OpenMode.ForWrite)).Data = new ResultBuffer(new TypedValue(1000, value));
        else { var x = new Xrecord { Data = new ResultBuffer(new TypedValue(1000, value)) }; nod.SetAt(key, x); tr.AddNewlyCreatedDBObject(x, true); }
        tr.Commit();
    }
}
