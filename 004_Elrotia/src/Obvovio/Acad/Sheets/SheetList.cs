/*
 * Draws the sheet list, the table of referenced and attached documents, and the general notes on
 * the general-data sheet of a drawing. Public Put finds that sheet's frame and turns it to 0° if
 * needed. It then uses either a multi-column layout taken from the sheet format, or one column
 * through PutAt and Lay; both build every caption and table through GridAt. Everything drawn is
 * registered in a named group under Key, which lets Remove, Exists and PlaceNotes find it later.
 * Notes sit in their own group under NotesKey, and PlaceNotes reads the list group to place them
 * below the last list column.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AcadPropertyBridge;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;
using Obvovio.Core.Sheets;
using Group = Autodesk.AutoCAD.DatabaseServices.Group;

namespace Obvovio.Acad.Sheets;

/// <summary>
/// «Список листов» на листе общих данных: графы 15 / 140 / 30 мм, строки 8 мм, заголовок — 7 мм выше
/// верха графы. Если листов больше, чем влезает в колонку, список переходит в следующие колонки формата.
/// Ниже — таблица прилагаемых и ссылочных документов 60 / 95 / 30 мм, под ней — общие указания.
/// </summary>
public static class SheetList
{
    /// <summary>
    /// Group dictionary entry that holds the list's captions and tables; Remove, Exists and Store
    /// use it when no other key is passed, and SheetListColumn reads it to place the notes.
    /// </summary>
    public const string Key = "OBVOVIO_SHEETLIST_0";
    /// <summary>
    /// All sizes are millimetres and are multiplied by the units-per-mm factor k when placed:
    /// header row, data row and cell text height.
    /// </summary>
    const double HeadH = 15, RowH = 8, TextH = 2.5;
    const double TitleH = 3.5, Between = 14;
    public const double CaptionH = 7;
    /// <summary>
    /// Notes group entry, kept separate from Key so that rebuilding the list never erases the
    /// notes.
    /// </summary>
    public const string NotesKey = "OBVOVIO_SHEETNOTES_0";
    /// <summary>
    /// Written as the first value of the notes xrecord by WriteNotes and skipped by ReadNotes.
    /// </summary>
    const string NotesMark = "OBVOVIO_NOTES_LINES";
    const double NoteTextH = 2.5, NoteLine = 1.1;
    const double NotesCaptionH = 6, NotesBetween = 10;
    /// <summary>
    /// Matches both table widths: 15 + 140 + 30 = 60 + 95 + 30 = 185 mm.
    /// </summary>
    const double ColumnWidth = 185;

    public static Result Put(Database db, IReadOnlyList<(string, string)>? references = null)
    {
        var frames = SheetDrawing.Scan(db);
        // The main frame is the first one in SheetStamps.Order whose document has an empty suffix
        // and whose title counts as general data.
        var main = SheetStamps.Order(frames.Select(f => f.Frame))
            .FirstOrDefault(e => SheetStamps.Suffix(e.Frame.Document).Length == 0 && SheetStamps.IsGeneralData(e.Title));
        if (main == null) return new Result { Why = "формат неизвестен" };
        // Cannot fail to match, because main was picked from these same frames.
        var target = frames.First(f => f.Frame.Handle == main.Frame.Handle);
        var host = SheetDrawing.Box(db, target.Id, SheetHost.GetUnitsPerMm(db));
        // Rotations smaller than 1e-12 count as unrotated, and the layout goes straight to the
        // frame's own box.
        if (Math.Abs(host.Rotation) < 1E-12) return Put(db, frames, target, host, references);

        // Повёрнутый лист раскладывается в его собственной геометрии 0°, затем список и указания
        // поворачиваются вместе с листом.
        var derotated = new FrameBox { Min = host.Min, WidthMm = host.WidthMm,
            HeightMm = host.HeightMm, UnitsPerMm = host.UnitsPerMm };
        // Only the existing notes are turned back to 0° here; the list group is removed and
        // rebuilt by the inner Put, so it is drawn in 0° geometry anyway.
        UnrotateHost(db, -host.Rotation, host.Min, NotesKey);
        // The finally block turns the new list and the notes forward by the sheet's rotation about
        // the same pivot, even if layout throws. For a sheet at 90°: notes −90°, layout, then list
        // and notes +90°.
        try { return Put(db, frames, target, derotated, references); }
        finally { UnrotateHost(db, host.Rotation, host.Min, Key, NotesKey); }
    }

    /// <summary>
    /// Rotates every non-erased entity in the named groups by angle about the Z axis through pivot;
    /// a key with no group is skipped.
    /// </summary>
    static void UnrotateHost(Database db, double angle, Point3d pivot, params string[] keys)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
        var m = Matrix3d.Rotation(angle, Vector3d.ZAxis, pivot);
        foreach (var key in keys)
            if (dict.Contains(key))
                foreach (var id in ((Group)tr.GetObject(dict.GetAt(key), OpenMode.ForRead)).GetAllEntityIds())
                    if (!id.IsErased)
                        ((Entity)tr.GetObject(id, OpenMode.ForWrite)).TransformBy(m);
        tr.Commit();
    }

    static Result Put(Database db, List<FoundFrame> frames, FoundFrame target, FrameBox host,
        IReadOnlyList<(string design, string doc)>? references)
    {
        var upm = host.UnitsPerMm;
        var refs = references ?? [];
        // If no standard format matches, any box at least 400 mm wide and over 100 mm tall is
        // treated as a non-standard format; smaller boxes have no format and always get one
        // column.
        var fmt = SheetFormats.BySize(host.WidthMm, host.HeightMm, 2)
                  ?? (host.WidthMm >= 400 && host.HeightMm > 100
                      ? new SheetFormat("нестандартный", host.WidthMm, host.HeightMm) : null);
        var (sheets, attached) = SheetStamps.Lists(frames.Select(f => f.Frame));

        if (fmt != null)
        {
            var cols = GeneralDataLayout.Columns(fmt);
            // Several columns are used only when the format has columns and the sheets exceed what
            // the first column holds; otherwise the list goes into one column.
            if (cols.Count > 0 && sheets.Count > PerColumn(cols[0]))
            {
                var result = Put(db, target.SpaceId, upm, host, cols, sheets, attached, refs);
                result.SheetMm = $"{host.WidthMm:0}×{host.HeightMm:0}";
                PlaceNotes(db, target.SpaceId, host, result);
                return result;
            }
        }
        // Single column starts 20 mm from the left edge and 5 mm below the top; for a 420×297
        // frame at (0,0) with k = 1 that is (20, 292).
        var origin = new Point3d(host.Min.X + 20 * upm,
            host.Min.Y + (host.HeightMm - 5) * upm, 0);
        var r = PutAt(db, target.SpaceId, upm, frames.Select(f => f.Frame), refs, origin, null);
        // The list plus gap plus documents table must fit within the height less 10 mm, with 1 mm
        // slack. For 297 mm: 287; list 200 and documents 60 give 200 + 14 + 60 = 274, which fits.
        var over = host.HeightMm - NotesBetween;
        if (r.FirstMm + (r.SecondMm > 0 ? Between + r.SecondMm : 0) > over + 1) r.Fits = false;
        r.SheetMm = $"{host.WidthMm:0}×{host.HeightMm:0}";
        PlaceNotes(db, target.SpaceId, host, r);
        return r;
    }

    /// <summary>Общие указания под списком: строки, дописанные вручную, сохраняются, новые пункты нумеруются.</summary>
    static void PlaceNotes(Database db, ObjectId space, FrameBox box, Result result)
    {
        // With no notes source at all, existing notes are left as they are.
        var notes = SheetHost.GetGeneralNotes(db);
        if (notes == null) return;
        // Every item gets its closing period before empties and exact repeats are dropped, so "A"
        // and "A." collapse into one.
        notes = notes.Select(WithPeriod).Where(x => x.Length > 0).Distinct().ToList();
        var k = box.UnitsPerMm;
        // Read before this transaction starts, because SheetListColumn opens its own.
        var (listLeft, listBottom) = SheetListColumn(db, box);
        using var tr = db.TransactionManager.StartTransaction();
        var groups = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
        var group = groups.Contains(NotesKey) ? (Group)tr.GetObject(groups.GetAt(NotesKey), OpenMode.ForWrite) : null;
        var texts = group?.GetAllEntityIds().Where(id => !id.IsErased)
            .Select(id => tr.GetObject(id, OpenMode.ForWrite)).OfType<MText>().ToList() ?? new List<MText>();
        // The body is the first group text carrying the notes xrecord; the caption is the first
        // other text.
        var body = texts.FirstOrDefault(t => ReadNotes(tr, t) != null);
        var caption = texts.FirstOrDefault(t => t != body);
        var lines = new List<(string Text, bool Numbered)>();
        var stored = (body != null ? ReadNotes(tr, body) : null) ?? new List<string>();
        // current is the source as it is now; previous is the source as written last time.
        // Together they separate hand-written lines from items that were removed from the source.
        var current = new HashSet<string>(notes.Select(Normalize));
        var previous = new HashSet<string>(stored.Select(Normalize));
        if (body != null)
            foreach (var line in body.Contents.Split(["\\P"], StringSplitOptions.None))
            {
                // The leading part matched by the pattern is cut off, and whether it matched
                // decides if the line stays numbered.
                var m = Regex.Match(line, StringTable.CachedString719());
                var text = line.Substring(m.Length).Trim();
                if (text.Length == 0) continue;
                // A line is dropped only if it came from the previous source and is no longer in
                // the current one; lines typed by hand never appear in previous and survive.
                if (!previous.Contains(Normalize(text)) || current.Contains(Normalize(text)))
                    lines.Add((text, m.Success));
            }
        var seen = new HashSet<string>(lines.Select(p => Normalize(p.Text)));
        // Source items not already present are appended as numbered lines, in source order.
        foreach (var note in notes)
            if (seen.Add(Normalize(note))) lines.Add((note, true));
        // Counts the source items, not the merged lines.
        result.Notes = notes.Count;
        // With nothing left to show, the old texts and the group are erased.
        if (lines.Count == 0)
        {
            foreach (var t in texts) t.Erase();
            group?.Erase();
            tr.Commit();
            return;
        }

        var number = 0;
        // Numbers are reassigned from 1 and counted only over numbered lines: [A numbered, B
        // plain, C numbered] gives 1 A, B, 2 C.
        var contents = string.Join("\\P", lines.Select(p => p.Numbered
            ? (++number).ToString(CultureInfo.InvariantCulture) + StringTable.CachedString537() + p.Text
            : p.Text));
        var textStyle = db.Textstyle;
        // If the style lookup fails, the error is reported and the drawing's current text style is
        // used.
        try { textStyle = SheetHost.GetTextStyle(tr, db); }
        catch (Exception ex) { SheetHost.ReportError(StringTable.CachedString720(), ex); }
        var block = (BlockTableRecord)tr.GetObject(space, OpenMode.ForWrite);
        var layer = SheetHost.Layer;
        var added = new List<ObjectId>();
        // A body is created only when none exists, so a reused body keeps its other properties and
        // only its contents and position change.
        if (body == null)
        {
            body = new MText { TextHeight = NoteTextH * k, TextStyleId = textStyle, Width = ColumnWidth * k,
                Attachment = AttachmentPoint.TopLeft, LineSpacingFactor = NoteLine };
            if (layer.Length > 0) body.Layer = layer;
            ByLayerStyle.ResetToByLayer(body);
            added.Add(block.AppendEntity(body));
            tr.AddNewlyCreatedDBObject(body, true);
        }
        if (caption == null)
        {
            caption = new MText { Contents = StringTable.CachedString481(), TextHeight = TitleH * k,
                TextStyleId = textStyle, Attachment = AttachmentPoint.TopCenter };
            if (layer.Length > 0) caption.Layer = layer;
            ByLayerStyle.ResetToByLayer(caption);
            added.Add(block.AppendEntity(caption));
            tr.AddNewlyCreatedDBObject(caption, true);
        }
        body.Contents = contents;
        // Stores the current source items so the next run can tell removed items from hand-written
        // lines.
        WriteNotes(tr, body, notes);

        // Под списком, если он есть; иначе — от верхнего края рамки. Не влезает — в следующую колонку формата.
        var top = box.Min.Y + (box.HeightMm - 5) * k;
        // Notes go 10 mm below the bottom of the last list column, in its left edge; without a
        // list they start 20 mm from the left and 5 mm below the top.
        var x = listLeft ?? box.Min.X + 20 * k;
        var y = listBottom.HasValue ? listBottom.Value - NotesBetween * k : top;
        var need = NotesCaptionH * k + NotesHeight(body, k);
        // need is the 6 mm caption offset plus the body height; the floor depends on whether the
        // column overlaps the title block.
        if (y - need < NotesFloor(box, x))
        {
            var fmt = SheetFormats.BySize(box.WidthMm, box.HeightMm, 2);
            // The next column is the first format column lying to the right of x; with no known
            // format it is 190 mm to the right.
            var next = (fmt != null
                ? GeneralDataLayout.Columns(fmt).Select(c => (double?)(box.Min.X + c.Item1 * k)).FirstOrDefault(c => c > x + 1E-6)
                : null) ?? x + 190 * k;
            // The notes move only when a list exists, the new column ends within 5 mm of the right
            // edge, and the notes fit from the top down there; otherwise they stay in place and
            // Fits becomes false.
            if (listBottom.HasValue && next + ColumnWidth * k <= box.Min.X + (box.WidthMm - 5) * k + 1E-6
                && top - need >= NotesFloor(box, next))
            {
                x = next;
                y = top;
            }
            else result.Fits = false;
        }
        // Caption is centred over the 185 mm column width at y; the body's top-left corner is 6 mm
        // lower.
        caption.Location = new Point3d(x + ColumnWidth * k / 2, y, 0);
        body.Location = new Point3d(x, y - NotesCaptionH * k, 0);
        // The group is created on first use; only texts made in this run are appended, because
        // reused ones are already members.
        if (group == null)
        {
            groups.UpgradeOpen();
            group = new Group(StringTable.CachedString721(), true);
            groups.SetAt(NotesKey, group);
            tr.AddNewlyCreatedDBObject(group, true);
        }
        if (added.Count > 0) group.Append(new ObjectIdCollection(added.ToArray()));
        tr.Commit();
    }

    /// <summary>Пункт указаний с точкой в конце, если он не кончается кавычкой.</summary>
    static string WithPeriod(string e) { e = (e ?? "").Trim(); return e.Length == 0 || "»”\"".IndexOf(e[^1]) >= 0 ? e : e + "."; }
    /// <summary>Пункт для сравнения: без пробелов и точек по краям, в нижнем регистре.</summary>
    static string Normalize(string e) => (e ?? "").Trim().TrimEnd('.').Trim().ToLowerInvariant();

    /// <summary>Нижняя граница указаний: над основной надписью (55 мм), если колонка заходит на неё.</summary>
    static double NotesFloor(FrameBox b, double x)
    {
        var k = b.UnitsPerMm;
        // The title block strip starts 5 + 185 mm left of the right edge. For a 420 mm width that
        // is 230 mm: a column at 20 mm ends at 205 and gets a 10 mm floor, while a column at 230
        // mm gets 10 + 55 = 65 mm.
        var stampLeft = b.Min.X + (b.WidthMm - 5 - ColumnWidth) * k;
        return b.Min.Y + (NotesBetween + (x + ColumnWidth * k > stampLeft + 1E-6 ? 55 : 0)) * k;
    }

    /// <summary>Высота указаний: фактическая, а если AutoCAD её не знает — по числу строк.</summary>
    static double NotesHeight(MText n, double k) { try { var h = n.ActualHeight; if (h > 0) return h; } catch { } return n.Contents.Split(["\\P"], StringSplitOptions.None).Length * NoteTextH * 1.7 * k; }

    /// <summary>Левый край последней колонки списка и низ этой колонки.</summary>
    static (double?, double?) SheetListColumn(Database db, FrameBox b)
    {
        // Only Table entities count; captions are ignored, and tables whose extents throw are
        // skipped.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
        if (!dict.Contains(Key)) return (null, null);
        var xs = new List<Extents3d>();
        foreach (var id in ((Group)tr.GetObject(dict.GetAt(Key), OpenMode.ForRead)).GetAllEntityIds())
            if (!id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Table t)
                try { xs.Add(t.GeometricExtents); } catch { }
        if (xs.Count == 0) return (null, null);
        // The last column is the table with the largest left X; within 1 mm of that edge, the
        // lowest table bottom is taken, which is the documents table when it shares the column.
        var left = xs.Max(e => e.MinPoint.X);
        var tol = b.UnitsPerMm;
        return (left, xs.Where(e => Math.Abs(e.MinPoint.X - left) < tol).Min(e => e.MinPoint.Y));
    }

    /// <summary>Пункты указаний, записанные при прошлой расстановке; null — текст не наш.</summary>
    static List<string>? ReadNotes(Transaction e, MText f)
    {
        // null means the text has no extension dictionary or no notes record; a record with no
        // data gives an empty list.
        if (f.ExtensionDictionary.IsNull) return null;
        var d = (DBDictionary)e.GetObject(f.ExtensionDictionary, OpenMode.ForRead);
        if (!d.Contains(StringTable.CachedString723())) return null;
        var data = ((Xrecord)e.GetObject(d.GetAt(StringTable.CachedString723()), OpenMode.ForRead)).Data;
        // The first value is the marker; non-string and empty values are dropped.
        return data == null ? [] : [.. data.AsArray().Skip(1).Select(v => v.Value as string ?? "").Where(x => x.Length > 0)];
    }
    static void WriteNotes(Transaction e, MText f, List<string> g)
    {
        if (f.ExtensionDictionary.IsNull) f.CreateExtensionDictionary();
        var d = (DBDictionary)e.GetObject(f.ExtensionDictionary, OpenMode.ForWrite);
        // Type code 1 marks each value as a text string; the marker goes first, then one value per
        // item.
        var data = new ResultBuffer([new TypedValue(1, NotesMark), .. g.Select(x => new TypedValue(1, x))]);
        // Replaces the data of an existing record so the dictionary entry is not duplicated.
        if (d.Contains(StringTable.CachedString723()))
            ((Xrecord)e.GetObject(d.GetAt(StringTable.CachedString723()), OpenMode.ForWrite)).Data = data;
        else
        {
            var record = new Xrecord { Data = data };
            d.SetAt(StringTable.CachedString723(), record);
            e.AddNewlyCreatedDBObject(record, true);
        }
    }

    /// <summary>Сколько строк списка влезает в колонку формата.</summary>
    static int PerColumn((double X, double H, double Min) col) => Math.Max(1, (int)Math.Floor((col.H - col.Min - CaptionH - HeadH) / RowH));

    /// <summary>Список по колонкам формата, затем прилагаемые и ссылочные документы.</summary>
    static Result Put(Database db, ObjectId space, double k, FrameBox frame,
        List<(double X, double H, double Min)> cols, List<(int n, string? d)> sheets,
        List<(string, string)> attached, IReadOnlyList<(string, string)> refs)
    {
        // The old list group and its entities are erased before drawing.
        Remove(db);
        var result = new Result { Sheets = sheets.Count, Attached = attached.Count, References = refs.Count };
        var ids = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var textStyle = db.Textstyle;
            var tableStyle = db.Tablestyle;
            try
            {
                textStyle = SheetHost.GetTextStyle(tr, db);
                tableStyle = SheetHost.GetTableStyle(tr, db, textStyle);
            }
            catch (Exception ex) { SheetHost.ReportError("notes style", ex); }
            var block = (BlockTableRecord)tr.GetObject(space, OpenMode.ForWrite);

            // p is the current column, done is the number of sheets already placed, and r is the
            // bottom of the current column in mm above the frame bottom.
            var p = 0;
            var done = 0;
            var r = cols[0].H;
            while (done < sheets.Count)
            {
                var per = PerColumn(cols[p]);
                var last = p == cols.Count - 1;
                // The last column takes every remaining sheet and reports an overflow. With 24 per
                // column and 30 sheets over two columns, the split is 24 then 6.
                var take = last ? sheets.Count - done : Math.Min(per, sheets.Count - done);
                if (last && take > per) result.Fits = false;
                var rows = sheets.Skip(done).Take(take)
                    .Select(s => (new[] { s.n.ToString(CultureInfo.InvariantCulture), s.d!, "" }, false)).ToList();
                var top = At(p, cols[p].H);
                // The first column gets one caption and continuation columns get another; the
                // returned bottom is converted to mm above the frame bottom.
                r = (GridAt(tr, db, block, textStyle, tableStyle, k, top.X, top.Y - CaptionH * k,
                    done == 0 ? StringTable.CachedString727() : StringTable.CachedString726(), ColN,
                    new[] { StringTable.CachedString659(), StringTable.CachedString728(), StringTable.CachedString729() },
                    rows, ids) - frame.Min.Y) / k;
                if (r < cols[p].Min - 1) result.Fits = false;
                // FirstMm is the first column's height from its top, including the 7 mm caption.
                if (p == 0) result.FirstMm = cols[0].H - r;
                done += take;
                result.Columns = p + 1;
                if (done < sheets.Count) p++;
            }

            // References come first, then attached documents; each section opens with a centred
            // heading row flagged true.
            if (attached.Count > 0 || refs.Count > 0)
            {
                var rows = new List<(string[], bool)>();
                if (refs.Count > 0)
                {
                    rows.Add((new[] { "", StringTable.CachedString730(), "" }, true));
                    rows.AddRange(refs.Select(a => (new[] { a.Item1, a.Item2, "" }, false)));
                }
                if (attached.Count > 0)
                {
                    rows.Add((new[] { "", StringTable.CachedString731(), "" }, true));
                    rows.AddRange(attached.Select(a => (new[] { a.Item1, a.Item2, "" }, false)));
                }
                // The 22 mm are the 7 mm caption plus the 15 mm header. For 3 rows: 22 + 24 + 14 =
                // 60 mm.
                var needed = 22 + RowH * rows.Count + Between;
                Point3d at;
                // The table goes 14 mm under the last list column if it fits above the column
                // floor; otherwise it goes to the top of the next column. With no next column it
                // goes under the list anyway and Fits becomes false.
                if (r - needed >= cols[p].Min)
                {
                    at = At(p, r - Between);
                }
                else if (p + 1 < cols.Count) { p++; at = At(p, cols[p].H); result.Columns = p + 1; }
                else { at = At(p, r - Between); result.Fits = false; }

                var bot = GridAt(tr, db, block, textStyle, tableStyle, k, at.X, at.Y - CaptionH * k,
                    StringTable.CachedString732(), ColDocs,
                    new[] { StringTable.CachedString733(), StringTable.CachedString728(), StringTable.CachedString729() },
                    rows, ids);
                // Measured from the caption point, so it covers the caption and the table.
                result.SecondMm = (at.Y - bot) / k;
                if ((bot - frame.Min.Y) / k < cols[p].Min - 1) result.Fits = false;
            }
            tr.Commit();
        }
        // Grouping happens after commit and only if anything was drawn, so a later Remove finds
        // every entity.
        if (ids.Count > 0) Store(db, ids);
        return result;

        // Converts a column's X offset and a height in mm above the frame bottom into a drawing
        // point.
        Point3d At(int c, double yMm) => new(frame.Min.X + cols[c].X * k, frame.Min.Y + yMm * k, 0);
    }

    /// <summary>
    /// Draws one column at first, with documents at second or under the list. The optional key lets
    /// separate lists live in separate groups; the previous group under that key is removed first.
    /// </summary>
    public static Result PutAt(Database db, ObjectId spaceId, double unitsPerMm, IEnumerable<SheetFrame> frames,
        IReadOnlyList<(string, string)> references, Point3d first, Point3d? second, string? key = null)
    {
        var (sheets, attached) = SheetStamps.Lists(frames);
        Remove(db, key);
        var result = new Result();
        var ids = Lay(db, spaceId, unitsPerMm, sheets, attached, references, first, second, result);
        if (ids.Count > 0) Store(db, ids, key);
        return result;
    }

    /// <summary>
    /// Lay runs inside an outer transaction that is aborted, so the drawn entities are rolled back
    /// and only the sizes in Result remain; nothing is grouped.
    /// </summary>
    public static Result Measure(Database db, IEnumerable<SheetFrame> frames,
        IReadOnlyList<(string, string)> references, double unitsPerMm)
    {
        var (sheets, attached) = SheetStamps.Lists(frames);
        var result = new Result();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            Lay(db, SymbolUtilityServices.GetBlockModelSpaceId(db), unitsPerMm, sheets, attached, references,
                Point3d.Origin, null, result);
            tr.Abort();
        }
        return result;
    }

    /// <summary>
    /// True only when the group exists and still holds at least one non-erased entity.
    /// </summary>
    public static bool Exists(Database db, string? key = null)
    {
        var name = key ?? Key;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
        var any = dict.Contains(name)
                  && ((Group)tr.GetObject(dict.GetAt(name), OpenMode.ForRead)).GetAllEntityIds().Any(id => !id.IsErased);
        tr.Commit();
        return any;
    }

    /// <summary>
    /// Entities are opened with forceOpenOnLockedLayer, so members on locked layers are erased too;
    /// returns false when no group exists.
    /// </summary>
    public static bool Remove(Database db, string? key = null)
    {
        var name = key ?? Key;
        using var tr = db.TransactionManager.StartTransaction();
        var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
        if (!dict.Contains(name))
        {
            tr.Commit();
            return false;
        }
        var group = (Group)tr.GetObject(dict.GetAt(name), OpenMode.ForWrite);
        foreach (var id in group.GetAllEntityIds())
            if (!id.IsErased)
                tr.GetObject(id, OpenMode.ForWrite, false, true).Erase();
        group.Erase();
        tr.Commit();
        return true;
    }

    /// <summary>
    /// SetAt binds the new group under the name; callers remove the old group first.
    /// </summary>
    static void Store(Database db, List<ObjectId> ids, string? key = null)
    {
        var name = key ?? Key;
        using var tr = db.TransactionManager.StartTransaction();
        var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
        var group = new Group(StringTable.CachedString734(), false);
        dict.SetAt(name, group);
        tr.AddNewlyCreatedDBObject(group, true);
        group.Append(new ObjectIdCollection(ids.ToArray()));
        tr.Commit();
    }

    /// <summary>Список одной колонкой от точки first; документы — от second или сразу под списком.</summary>
    static List<ObjectId> Lay(Database db, ObjectId space, double k, List<(int n, string d)> sheets,
        List<(string, string)> attached, IReadOnlyList<(string, string)> refs, Point3d first, Point3d? second,
        Result result)
    {
        var ids = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var textStyle = db.Textstyle;
            var tableStyle = db.Tablestyle;
            try
            {
                textStyle = SheetHost.GetTextStyle(tr, db);
                tableStyle = SheetHost.GetTableStyle(tr, db, textStyle);
            }
            catch (Exception ex) { SheetHost.ReportError("notes style", ex); }
            var block = (BlockTableRecord)tr.GetObject(space, OpenMode.ForWrite);

            // The caption occupies 7 mm above the table top, and FirstMm adds it back: 10 sheets
            // give 15 + 80 + 7 = 102 mm.
            var y = first.Y - CaptionH * k;
            var top = y;
            y = GridAt(tr, db, block, textStyle, tableStyle, k, first.X, y, StringTable.CachedString727(), ColN,
                new[] { StringTable.CachedString659(), StringTable.CachedString728(), StringTable.CachedString729() },
                sheets.Select(s => (new[] { s.n.ToString(CultureInfo.InvariantCulture), s.d, "" }, false)).ToList(), ids);
            result.FirstMm = CaptionH + (top - y) / k;
            result.Sheets = sheets.Count;
            result.Attached = attached.Count;
            result.References = refs.Count;

            if (attached.Count > 0 || refs.Count > 0)
            {
                var rows = new List<(string[], bool)>();
                if (refs.Count > 0)
                {
                    rows.Add((new[] { "", StringTable.CachedString730(), "" }, true));
                    rows.AddRange(refs.Select(a => (new[] { a.Item1, a.Item2, "" }, false)));
                }
                if (attached.Count > 0)
                {
                    rows.Add((new[] { "", StringTable.CachedString731(), "" }, true));
                    rows.AddRange(attached.Select(a => (new[] { a.Item1, a.Item2, "" }, false)));
                }
                // Without second, the documents table top sits 14 mm below the list bottom, with
                // its caption inside that gap; SecondMm is 7 mm plus the table height either way.
                var start = second.HasValue ? second.Value.Y - CaptionH * k : y - Between * k;
                var bottom = GridAt(tr, db, block, textStyle, tableStyle, k, second.HasValue ? second.Value.X : first.X,
                    start, StringTable.CachedString732(), ColDocs,
                    new[] { StringTable.CachedString733(), StringTable.CachedString728(), StringTable.CachedString729() },
                    rows, ids);
                result.SecondMm = CaptionH + (start - bottom) / k;
            }
            tr.Commit();
        }
        return ids;
    }

    /// <summary>Заголовок и таблица с верхним левым углом в (x, y); возвращает низ таблицы.</summary>
    static double GridAt(Transaction tr, Database db, BlockTableRecord block, ObjectId textStyle, ObjectId tableStyle,
        double k, double x, double y, string title, double[] widths, string[] header, List<(string[], bool)> rows,
        List<ObjectId> ids)
    {
        var layer = SheetHost.Layer;
        // The caption's bottom centre is 2 mm above the table top, over the middle of the total
        // width: 92.5 mm for either 185 mm table.
        var caption = new MText { Contents = title, TextHeight = TitleH * k, TextStyleId = textStyle,
            Location = new Point3d(x + widths.Sum() * k / 2, y + 2 * k, 0), Attachment = AttachmentPoint.BottomCenter };
        if (layer.Length > 0) caption.Layer = layer;
        ByLayerStyle.ResetToByLayer(caption);
        ids.Add(block.AppendEntity(caption));
        tr.AddNewlyCreatedDBObject(caption, true);

        var table = new Table();
        table.SetDatabaseDefaults(db);
        ByLayerStyle.ResetToByLayer(table);
        if (!tableStyle.IsNull) table.TableStyle = tableStyle;
        // One extra row for the header.
        table.SetSize(rows.Count + 1, widths.Length);
        // Unmerges the first row so each header gets its own cell; a failure is ignored.
        try { table.UnmergeCells(CellRange.Create(table, 0, 0, 0, widths.Length - 1)); } catch { }
        table.Position = new Point3d(x, y, 0);
        for (var c = 0; c < widths.Length; c++) table.Columns[c].Width = widths[c] * k;
        table.Rows[0].Height = HeadH * k;
        for (var i = 1; i <= rows.Count; i++) table.Rows[i].Height = RowH * k;
        for (var i = 0; i <= rows.Count; i++)
            for (var c = 0; c < widths.Length; c++)
            {
                var cell = table.Cells[i, c];
                cell.TextHeight = TextH * k;
                cell.TextStyleId = textStyle;
                // Header and section rows are centred; plain rows are left-aligned in the name
                // column and in the first column when it is wider than 30 mm, which holds for the
                // 60 mm document column but not for the 15 mm number column.
                var plain = i > 0 && !rows[i - 1].Item2;
                var left = plain && c == 1 || plain && widths.Length == 3 && c == 0 && widths[0] > 30;
                cell.Alignment = left ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
                var text = i == 0 ? header[c] : rows[i - 1].Item1[c];
                // Empty strings are not written, so those cells stay blank.
                if (text.Length > 0) cell.TextString = text;
            }
        ids.Add(block.AppendEntity(table));
        tr.AddNewlyCreatedDBObject(table, true);
        table.RecomputeTableBlock(true);
        if (layer.Length > 0) table.Layer = layer;
        var height = 0.0;
        // Nominal height (15 + 8 per row) is the minimum: 5 rows give at least 55 mm even if the
        // table's real height is unknown or smaller.
        try { height = table.Height; } catch { }
        return y - Math.Max(height, (HeadH + RowH * rows.Count) * k);
    }

    static readonly double[] ColN = [15, 140, 30];
    static readonly double[] ColDocs = [60, 95, 30];

    /// <summary>
    /// Result of a layout: heights in mm of the list and the documents block, counts, columns used,
    /// sheet size and an overflow flag; Fits starts true and any check that overflows sets it
    /// false, while Why is set only when no general-data frame is found.
    /// </summary>
    public sealed class Result
    {
        public double FirstMm { get; set; }
        public double SecondMm { get; set; }
        public int Sheets { get; set; }
        public int Attached { get; set; }
        public int References { get; set; }
        public int Notes { get; set; }
        public string Why { get; set; } = "";
        public int Columns { get; set; } = 1;
        public bool Fits { get; set; } = true;
        public string SheetMm { get; set; } = "";
    }
}
