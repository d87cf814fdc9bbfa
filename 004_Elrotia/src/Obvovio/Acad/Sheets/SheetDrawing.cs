using System;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Obvovio.Core.Sheets;
using Autodesk.AutoCAD.Geometry;

using System.Collections.Generic;
using System.Linq;

namespace Obvovio.Acad.Sheets;

/// <summary>Reads drawing files and finds frame blocks (anywhere they are inserted).</summary>
public static class SheetDrawing
{

    static readonly string[] DefaultCaptions = ["/ЛИСТ/", "", "/ЛИСТОВ/", "/Изм п/", "/Кол п/", "/№ док/"];

    static readonly Regex CustomDp = new(@"%<\\[^ ;]*AcVar CustomDP [^ ;]*\s([^>]*)>%",
        RegexOptions.CultureInvariant);

    /// <summary>Copy text box: "prefix%<…CustomDP prop eval>%suffix". Empty prop — plain free text.</summary>
    public sealed class StampField { public string Prefix = "", Prop = "", Suffix = ""; }

    public static List<FoundFrame> Scan(Database db)
    {
        var frames = new List<FoundFrame>();
        var customTable = new DatabaseSummaryInfoBuilder(db.SummaryInfo).CustomPropertyTable;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();

        foreach (var entry in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
        {
            if (tr.GetObject(entry.Value, OpenMode.ForRead) is not Layout layout)
                continue;
            var isModel = layout.ModelType;
            var owner = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);

            foreach (ObjectId id in owner)
            {
                if (id.ObjectClass.DxfName != RXObject.GetClass(typeof(BlockReference)).DxfName)
                    continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br ||
                    br.AttributeCollection.Count == 0)
                    continue;

                var atts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (ObjectId attId in br.AttributeCollection)
                {
                    if (tr.GetObject(attId, OpenMode.ForRead) is not AttributeReference a)
                        continue;
                    var field = FieldOf(tr, a);
                    atts[a.Tag] = field is { Prop.Length: > 0 } && customTable.Contains(field.Prop)
                        ? field.Prefix + (customTable[field.Prop]?.ToString() ?? "")?.Trim() + field.Suffix
                        : Text(a);
                }
                if (!SheetStamps.IsFrame(atts.Keys))
                    continue;

                frames.Add(new FoundFrame
                {
                    Id = id, SpaceId = owner.ObjectId,
                    Block = BlockName(tr, br),
                    Frame = new SheetFrame
                    {
                        Handle = id.Handle.Value, X = br.Position.X, Y = br.Position.Y,
                        Attributes = atts,
                        Space = isModel ? "" : layout.LayoutName,
                        TabOrder = isModel ? 0 : layout.TabOrder
                    }
                });
            }
        }
        tr.Commit();
        return frames;
    }

    /// <summary>Block name: for dynamic blocks BlockTableRecord is the anonymous anchor.</summary>
    public static string BlockName(Transaction tr, BlockReference br)
    {
        var id = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
        return tr.GetObject(id, OpenMode.ForRead) is BlockTableRecord def ? def.Name : br.Name;
    }

    static string Text(AttributeReference a)
    {
        if (!a.IsMTextAttribute)
            return a.TextString ?? "";
        using var m = a.MTextAttribute;
        return m?.Text ?? "";
    }

    /// <summary>
    /// Recognized copy-box text box by its field: prefix + CustomDP prop + suffix. The CONTENTS attribute
    /// keeps them together; null — plain attribute or field outside the known template (dangerous to rewrite).
    /// </summary>
    public static StampField? FieldOf(Transaction tr, DBObject a)
    {
        if (!a.HasFields)
            return null;
        try
        {
            var code = ((Field)tr.GetObject(a.GetField(), OpenMode.ForRead))
                .GetFieldCode(FieldCodeFlags.FieldCode | FieldCodeFlags.AddMarkers);
            var dp = CustomDp.Matches(code);
            if (dp.Count != 1)
                return new StampField();
            return new StampField
            {
                Prefix = code[..dp[0].Index],
                Prop = dp[0].Groups[1].Value.Trim(),
                Suffix = code[(dp[0].Index + dp[0].Length)..]
            };
        }
        catch
        {
            return new StampField(); // dictionary damaged — leave the box to AutoCAD
        }
    }

    /// <summary>
    /// CONTENTS only: writing attributes themselves is pointless. Values become single-line: they go into an
    /// expression constant, embedding a line break there breaks it, and AutoCAD duplicates one into two.
    /// </summary>
    public static void SetProps(Database db, IDictionary<string, string> props)
    {
        if (props.Count == 0)
            return;
        var builder = new DatabaseSummaryInfoBuilder(db.SummaryInfo);
        foreach (var (k, v) in props)
        {
            var text = v.Trim().Length == 0 ? "." : v;
            if (builder.CustomPropertyTable.Contains(k)) builder.CustomPropertyTable[k] = text;
            else builder.CustomPropertyTable.Add(k, text);
        }
        db.SummaryInfo = builder.ToDatabaseSummaryInfo();
    }

    /// <summary>
    /// AutoCAD evaluates fields <b>at open</b> and does not see CONTENTS change — without evaluation, boxes
    /// show older text. The flag must be reset BEFORE evaluation (below), otherwise Evaluate stops at Pending.
    /// </summary>
    public static void Evaluate(Database db, IEnumerable<FoundFrame> frames)
    {
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var f in frames)
        {
            if (f.Id.IsErased || tr.GetObject(f.Id, OpenMode.ForRead) is not BlockReference br)
                continue;
            foreach (ObjectId attId in br.AttributeCollection)
            {
                if (tr.GetObject(attId, OpenMode.ForRead) is not AttributeReference a || !a.HasFields)
                    continue;
                try
                {
                    ((Field)tr.GetObject(a.GetField(), OpenMode.ForWrite)).Evaluate(63, db);
                }
                catch
                {
                }
            }
        }
        tr.Commit();
    }

    /// <summary>Prepare before writing: frames are dynamic, text boxes are fields. Before the frame block plugin.</summary>
    public static void Prepare(Database db)
    {
        UpgradeFrames(db);
        var found = Scan(db);
        var map = new Dictionary<int, string>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var f in found)
            {
                foreach (ObjectId attId in ((BlockReference)tr.GetObject(f.Id, OpenMode.ForRead)).AttributeCollection)
                {
                    if (tr.GetObject(attId, OpenMode.ForRead) is not AttributeReference a || a.Tag.Length != 1 ||
                        a.Tag[0] is < '1' or > '6')
                        continue;
                    var prop = FieldOf(tr, a)?.Prop;
                    if (!string.IsNullOrEmpty(prop))
                        map[a.Tag[0] - '0'] = prop;
                }
                if (map.Count > 0) break; // one frame is enough
            }
            tr.Commit();
        }
        if (map.Count == 0)
            return;

        // user's data is never overwritten
        var custom = new DatabaseSummaryInfoBuilder(db.SummaryInfo).CustomPropertyTable;
        if (map.Values.Any(p => custom.Contains(p) && (custom[p]?.ToString() ?? "").Trim().Length > 0))
            return;

        SetProps(db, map.ToDictionary(p => p.Value, p => DefaultCaptions[p.Key - 1]));
        Evaluate(db, found); // with custom properties
    }
    /// <summary>
    /// Upgrades frames made in legacy CUI to dynamic blocks: text boxes in CONTENTS mode evaluate under
    /// a dynamic block only — lists read the folder via fields instead of Bundle_* attributes.
    /// </summary>
    public static void UpgradeFrames(Database db) => SheetFrameNext.Upgrade(db);
    /// <summary>
    /// Writes stamp values to frames: attributes and copies of found text boxes. Returns the number of changed
    /// frames.
    /// </summary>
    public static int Write(Database db, IList<FoundFrame> found, IReadOnlyList<SheetEntry> sheets,
        StampData data)
    {
        var totals = sheets.GroupBy(s => SheetStamps.Suffix(s.Frame.Document), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        var byHandle = found.ToDictionary(f => f.Frame.Handle);
        var writes = new Dictionary<string, string>(StringComparer.Ordinal); // prop → value
        int changed = 0;

        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var e in sheets)
            {
                if (!byHandle.TryGetValue(e.Frame.Handle, out var f) ||
                    tr.GetObject(f.Id, OpenMode.ForRead) is not BlockReference br)
                    continue;

                var want = SheetStamps.Values(e.Frame, e.Number, totals[SheetStamps.Suffix(e.Frame.Document)],
                    e.Title, data);
                var byTag = new Dictionary<string, (string Expected, string Value)>(StringComparer.OrdinalIgnoreCase);
                foreach (var (expected, value) in want)
                {
                    var id = f.BlockTag(expected);
                    if (id != null)
                        byTag[id] = (expected, value);
                }
                bool frameChanged = false;
                foreach (ObjectId attId in br.AttributeCollection)
                {
                    if (tr.GetObject(attId, OpenMode.ForRead) is not AttributeReference a ||
                        !byTag.TryGetValue(a.Tag, out var want1)) continue;
                    var value = want1.Value;
                    var field = FieldOf(tr, a);
                    if (field != null)
                    {
                        // text box field: only the prop inside %<…>% is written; prefix and suffix stay in the drawing
                        if (field.Prop.Length == 0 || writes.ContainsKey(field.Prop))
                            continue;
                        var core = value;
                        if (field.Prefix.Length + field.Suffix.Length > 0)
                        {
                            if (value.Length < field.Prefix.Length + field.Suffix.Length ||
                                !value.StartsWith(field.Prefix, StringComparison.Ordinal) ||
                                !value.EndsWith(field.Suffix, StringComparison.Ordinal))
                                continue; // layout differs from template — leave the box alone
                            core = value.Substring(field.Prefix.Length, value.Length - field.Prefix.Length - field.Suffix.Length);
                        }
                        writes[field.Prop] = core;
                        if (e.Frame.Get(want1.Expected) != value)
                            frameChanged = true;
                    }
                    else if (Text(a).Trim() != value)
                    {
                        // no field — plain attribute
                        a.UpgradeOpen();
                        if (a.IsMTextAttribute)
                        {
                            using var m = a.MTextAttribute;
                            m.Contents = value;
                            a.MTextAttribute = m;
                            a.UpdateMTextAttribute();
                        }
                        else
                            a.TextString = value;
                        frameChanged = true;
                    }
                }
                if (frameChanged) changed++;
            }
            tr.Commit();
        }

        if (writes.Count > 0)
        {
            SetProps(db, writes);
            Evaluate(db, found); // text boxes must catch up without Regen
        }
        SheetFrameBlock.AnchorTitles(db); // title follows stamp width and renumbering
        return changed;
    }

    /// <summary>Sheets are numbered by tabs and corner table value, titles by the same list.</summary>
    public static List<SheetEntry> Renumber(Database db, StampData? data = null)
    {
        Prepare(db);
        var found = Scan(db);
        var listed = found.Select(f => f.Frame).ToList();
        var sheets = SheetStamps.Order(listed); // numbering order — one for all consumers
        if (data == null)
        {
            var read = SheetStamps.Read(listed);
            var title = SheetHost.GetCard(db);
            data = title == null
                ? read
                : StampFields.Merge(StampFields.FromDict(title), read, out _, out _);
        }
        Write(db, found, sheets, data);
        return sheets;
    }

    /// <summary>Frame rectangle ready for conversion, accounting for dynamic Width×Height.</summary>
    public static FrameBox Box(Database db, ObjectId id, double unitsPerMm)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
        double w = 0, h = 0;
        double g = unitsPerMm;
        if (br.IsDynamicBlock)
        {
            foreach (DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection)
            {
                var n = p.PropertyName.ToLowerInvariant();
                if (p.Value is not double v) continue;
                if (n.Contains("ширина")) w = v;
                else if (n.Contains("высота")) h = v;
            }
            if (w > 0 && h > 0)
                g = 100 * Math.Abs(br.ScaleFactors.X);
        }
        var min = new Point3d(br.Position.X, br.Position.Y, 0);
        if (w <= 0 || h <= 0)
            (min, w, h) = SheetFrameBlock.GetBlockBox(br);
        double rot = br.Rotation;
        tr.Commit();
        var wm = w / g;
        var hm = h / g;
        // tolerance 3 mm — does not rename sheets, but converts distorted frames to format
        if (Obvovio.Core.Sheets.SheetFormats.Nearest(wm, hm, 3) is (var cW, var cH))
        {
            wm = cW;
            hm = cH;
        }
        return new FrameBox { Min = min, WidthMm = wm, HeightMm = hm, UnitsPerMm = g, Rotation = rot };
    }
}
