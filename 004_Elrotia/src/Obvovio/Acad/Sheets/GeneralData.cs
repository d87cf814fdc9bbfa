/*
 * Implements the general-data commands for a drawing section. It resolves the current section and
 * its note catalog, lets the user edit note selections, and places the sheet list, TEP table and
 * notes on the section's general-data frame in model space, inserting a new frame when none
 * exists. CollectPeat does the core work: it reads stored selections and TEP data, finds the frame
 * through FindSheetAndKeys, measures each item, gets a plan from GeneralDataLayout, writes the
 * groups named by SectionKeys, turns them to the frame angle and stores a mark in the named
 * objects dictionary. The notes and TEP commands check that mark through Reassemble, so they
 * rebuild the whole sheet only once it has been assembled; otherwise they place their content
 * alone. Sheet notes live in numbered groups that share a key prefix, which SheetNoteIds and
 * PrintBlock look up.
 */
using System.Diagnostics;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Obvovio.Core.Sheets;
using Obvovio.Core.Support;

using CAD = Autodesk.AutoCAD.ApplicationServices.Application;
using Txt = global::Resources.StringTable;

namespace Obvovio.Acad.Sheets;

/// <summary>
/// Раздел «Общие данные»: сборка листа, примечания и таблица ТЭП на листах чертежа.
/// </summary>
public static class GeneralData
{
    public const string AssembleCmd = "OBVOVIO_GENERAL_DATA";
    public const string NotesCmd = "OBVOVIO_NOTES";
    public const string TepCmd = "OBVOVIO_TEP";
    public const string SheetNotesCmd = "OBVOVIO_SHEET_NOTES";
    const string GdTitle = "Собрать общие данные";
    const double GdGap = 8;
    const string SnTitle = "Примечания";
    const string SnPrefix = "OBVOVIO_SNOTE_";
    /// <summary>
    /// True when the host process name starts with the console prefix, ignoring case. CollectPeat
    /// then avoids point picks and choice dialogs: it takes a free spot for a new frame and
    /// switches the frame format without asking.
    /// </summary>
    static bool IsConsole => Process.GetCurrentProcess().ProcessName.StartsWith("Obvovio.Acad.Console", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null after showing one message when the section cannot be used. The checks run in
    /// order: no current section, no catalog for the section title, then no notes data for the
    /// section. The cmd text serves only as the dialog title.
    /// </summary>
    static (string Id, NoteCatalog Catalog)? Catalog(string cmd)
    {
        string id = "";
        // An exception while reading the current section counts as no section, so the empty id
        // leads to the first message.
        try { id = Sections.Current; } catch { }
        string title = id.Length > 0 ? Sections.Title(id) : "";
        var catalog = title.Length > 0 ? NoteCatalog.For(title) : null;
        if (id.Length == 0 || catalog is null || !NotesHost.Has(id))
        {
            Obvovio.Ui.Ask.Info(cmd, id.Length == 0 ? Txt.CachedString480()
                : catalog is null ? Txt.CachedString478() + title + Txt.CachedString479()
                : Txt.CachedString476() + title + Txt.CachedString477());
            return null;
        }
        return (id, catalog);
    }

    /// <summary>
    /// Edits the note selection of the current section in a modal window, stores it, and then
    /// either rebuilds the assembled general-data sheet or places the notes as standalone content.
    /// </summary>
    internal static void RunNotesCommand()
    {
        Autodesk.AutoCAD.ApplicationServices.Document doc = CAD.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        if (Catalog(Txt.CachedString481()) is not { } cat) return;
        var (id, catalog) = cat;
        NoteFacts facts = NotesHost.GetNoteFacts(id, db);
        NoteSelection selection = NotesStore.Selection(db, id, catalog, facts);
        // Phrases whose condition holds under the current facts, and which the user has neither
        // chosen nor declined before, are added as chosen with a null value. New applicable
        // phrases therefore start ticked, and earlier decisions are kept.
        foreach (NotePhrase phrase in catalog.Phrases)
            if (Notes.Holds(phrase.When, facts)
                && !selection.Chosen.ContainsKey(phrase.Id) && !selection.Declined.Contains(phrase.Id))
                selection.Chosen[phrase.Id] = null;
        var window = new Obvovio.Ui.NotesWindow(catalog, selection, facts, null);
        if (Obvovio.Ui.Ask.ShowModal(window) != true) return;
        selection = window.Selection();
        // The selection is saved before ToSheet is checked, so confirming the window keeps the
        // choices even when nothing is placed on the sheet.
        NotesStore.Write(db, id, selection.ToJson());
        if (!window.ToSheet)
        {
            doc.Editor.WriteMessage(Txt.CachedString482());
            return;
        }
        List<(string Title, List<string> Lines)> composed = Notes.Compose(catalog, selection, facts);
        if (composed.Count == 0)
        {
            Obvovio.Ui.Ask.Info(Txt.CachedString481(), Txt.CachedString483());
            return;
        }
        // If the sheet was assembled before, the full rebuild also redraws these notes, and the
        // standalone placement below is skipped.
        if (Reassemble(doc, id))
        {
            doc.Editor.WriteMessage(Txt.CachedString484());
            return;
        }
        // Without an assembled sheet, the notes replace any earlier standalone group under the
        // first-sheet notes key of the section.
        PlacedContent.Result note = PlacedContent.Regenerate(doc, SectionKeys.ForSection(id, true).Notes, Txt.CachedString485(), () => SheetTexts.Render(doc, Notes.ToMText(composed)), true);
        // The sheet list is updated with note references only when one exists. A failure is
        // reported but does not stop the summary message.
        try { if (SheetList.Exists(db)) SheetList.Put(db, Notes.References(catalog, selection).Select(r => (r.Key, r.Value)).ToList()); }
        catch (Exception ex) { SheetHost.ReportError(Txt.CachedString486(), ex); }
        // The summary counts note groups and the total of their lines. For example, groups of 2
        // and 3 lines give 2 and 5.
        int lines = composed.Sum(x => x.Lines.Count);
        doc.Editor.WriteMessage(Txt.CachedString487() + composed.Count + Txt.CachedString488() + lines
            + (note.Replaced ? Txt.CachedString489() : "") + Txt.CachedString380());
    }

    /// <summary>
    /// Places the TEP table of the current section. Like the notes command, it defers to a full
    /// rebuild when the sheet was assembled before.
    /// </summary>
    internal static void RunTepCommand()
    {
        Autodesk.AutoCAD.ApplicationServices.Document doc = CAD.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        if (Catalog(Txt.CachedString423()) is not { } cat) return;
        var (id, _) = cat;
        TepData? tep = NotesHost.GetTepData(id, db);
        // A missing table, or one without columns, shows a message and places nothing.
        if (tep == null || tep.Columns.Count == 0)
        {
            Obvovio.Ui.Ask.Info(Txt.CachedString423(), Txt.CachedString490());
            return;
        }
        if (Reassemble(doc, id))
        {
            doc.Editor.WriteMessage(Txt.CachedString491());
            return;
        }
        // The table replaces any earlier standalone TEP group. A null position lets
        // TepBlock.Render pick its own placement.
        var result = PlacedContent.Regenerate(doc, SectionKeys.ForSection(id, true).Tep, Txt.CachedString492(), () => TepBlock.Render(doc, tep, null), true);
        doc.Editor.WriteMessage(Txt.CachedString493() + tep.Columns.Count + Txt.CachedString494() + tep.Rows.Count
            + (result.Replaced ? Txt.CachedString489() : "") + Txt.CachedString380());
    }

    /// <summary>Собирает общие данные текущего раздела и показывает отчёт о размещении.</summary>
    internal static void FrameOfNow()
    {
        Autodesk.AutoCAD.ApplicationServices.Document doc = CAD.DocumentManager.MdiActiveDocument;
        if (Catalog(Txt.CachedString495()) is not { } cat) return;
        var (id, catalog) = cat;
        PlacementReport? result;
        // UserMessageException carries text meant for the user, so it is shown as is. Any other
        // exception is logged and its message is appended to a generic one.
        try
        {
            result = CollectPeat(doc, id, catalog, true);
        }
        catch (UserMessageException ex)
        {
            Obvovio.Ui.Ask.Info(Txt.CachedString495(), ex.Message);
            return;
        }
        catch (Exception ex)
        {
            SheetHost.ReportError(Txt.CachedString495(), ex);
            Obvovio.Ui.Ask.Info(Txt.CachedString495(), Txt.CachedString496() + ex.Message);
            return;
        }
        // Null means the user cancelled or there was nowhere to place the sheet, so nothing is
        // regenerated or reported.
        if (result is null) return;
        doc.Editor.Regen();
        Obvovio.Ui.Ask.Info(Txt.CachedString495(), result.Report);
    }

    /// <summary>
    /// Assembles the section without the notes command flow and returns the placement report
    /// together with the measured check from PeatReport. Both strings are empty when the section
    /// has no catalog or notes data, or when CollectPeat returns null. Exceptions from CollectPeat
    /// reach the caller.
    /// </summary>
    public static (string Report, string Peat) RunQuiet(Document doc, string section)
    {
        var cat = NoteCatalog.For(Sections.Title(section));
        if (cat is null || !NotesHost.Has(section)) return ("", "");
        PlacementReport? result = CollectPeat(doc, section, cat, true);
        if (result is null) return ("", "");
        return (result.Report, PeatReport(doc.Database, result, FindSheetAndKeys(doc.Database, section).Value.Keys));
    }

    /// <summary>Обмер размещённых групп: сколько объектов, какой габарит и умещаются ли они в поле листа.</summary>
    static string PeatReport(Database db, PlacementReport result, SectionKeys keys)
    {
        // All bounds are in drawing units: millimetre offsets multiplied by k from the frame
        // origin. With k = 1, origin (0,0) and a 420 x 297 format, the field runs from 20 to 415
        // in X and from 5 to 292 in Y.
        double k = result.Scale;
        double left = result.Origin.X + 20 * k;
        double right = result.Origin.X + (result.Format.Width - 5) * k;
        double bottom = result.Origin.Y + 5 * k;
        double top = result.Origin.Y + (result.Format.Height - 5) * k;
        // Marks a lower-right zone of the field, 185 wide and 55 high in millimetres. In the
        // example above it lies right of X = 230 and below Y = 60. Any entity reaching into it
        // sets overlaps.
        double frameRight = right - 185 * k;
        double frameTop = bottom + 55 * k;
        List<string> parts = [];
        bool fits = true, overlaps = false;
        // The three groups are checked in the order list, TEP, notes. A group missing from the
        // group dictionary only adds a short line to the report.
        foreach ((string label, string mark) in new[] { (Txt.CachedString497(), keys.List),
            (Txt.CachedString423(), keys.Tep), (Txt.CachedString498(), keys.Notes) })
        {
            using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
            DBDictionary groups = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
            if (!groups.Contains(mark))
            {
                parts.Add(label + Txt.CachedString499());
                tr.Commit();
                continue;
            }
            int count = 0;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (ObjectId id in ((Group)tr.GetObject(groups.GetAt(mark), OpenMode.ForRead)).GetAllEntityIds())
            {
                // Erased ids and objects that are not entities are skipped and not counted.
                if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
                Extents3d box;
                try
                {
                    // For a rotated frame, a copy is turned back by the frame angle around the
                    // origin. Its extents can then be compared with the unrotated bounds; the copy
                    // is disposed right away.
                    if (result.Rotation == 0) box = ent.GeometricExtents;
                    else using (Entity copy = ent.GetTransformedCopy(Matrix3d.Rotation(-result.Rotation, Vector3d.ZAxis, result.Origin)))
                        box = copy.GeometricExtents;
                }
                catch { continue; }
                count++;
                minX = Math.Min(minX, box.MinPoint.X); minY = Math.Min(minY, box.MinPoint.Y);
                maxX = Math.Max(maxX, box.MaxPoint.X); maxY = Math.Max(maxY, box.MaxPoint.Y);
                // A tolerance of one drawing unit applies. One entity outside the field clears
                // fits for the whole report, not just for its own group.
                if (box.MinPoint.X < left - 1 || box.MaxPoint.X > right + 1 || box.MinPoint.Y < bottom - 1 || box.MaxPoint.Y > top + 1)
                    fits = false;
                if (box.MaxPoint.X > frameRight + 1 && box.MinPoint.Y < frameTop - 1) overlaps = true;
            }
            tr.Commit();
            string size = Txt.StringAt335();
            // Size and offset are divided by k back to millimetres. The offset is that of the
            // lower-left extent corner from the frame origin.
            parts.Add(label + Txt.CachedString500() + count + Txt.StringAt216() + ((maxX - minX) / k).ToString(size) + Txt.StringAt336() + ((maxY - minY) / k).ToString(size)
                + Txt.CachedString501() + ((minX - result.Origin.X) / k).ToString(size) + Txt.CachedString502() + ((minY - result.Origin.Y) / k).ToString(size));
        }
        // Rotation is converted from radians to degrees, so π/2 reads as 90. The report then gives
        // the measured fit, the overlap flag and the fit the layout itself claimed.
        return Txt.CachedString503() + result.Format.Name + Txt.CachedString504() + (result.Rotation * 180 / Math.PI).ToString(Txt.CachedString505())
            + Txt.CachedString506() + result.Origin.X.ToString(Txt.CachedString507()) + Txt.CachedString502() + result.Origin.Y.ToString(Txt.CachedString507())
            + Txt.CachedString508() + result.Scale.ToString(Txt.CachedString509()) + Txt.CachedString510() + result.Columns + Txt.CachedString511()
            + (fits ? Txt.CachedString513() : Txt.CachedString512()) + Txt.CachedString514()
            + (overlaps ? Txt.CachedString516() : Txt.CachedString515()) + Txt.CachedString517()
            + (result.Fits ? Txt.CachedString513() : Txt.CachedString515()) + Txt.CachedString518()
            + string.Join(Txt.CachedString518(), parts);
    }

    /// <summary>Пересобирает общие данные раздела, если лист уже был собран. Возвращает true, если пересборка прошла.</summary>
    public static bool Reassemble(Document doc, string section)
    {
        // Any exception from the title lookup means the section cannot be rebuilt, so it returns
        // false rather than throwing.
        string title = "";
        try { title = Sections.Title(section); }
        catch { return false; }
        NoteCatalog? catalog = NoteCatalog.For(title);
        if (catalog is null || !NotesHost.Has(section)) return false;
        var found = FindSheetAndKeys(doc.Database, section);
        // A rebuild needs a general-data frame and the mark that a previous assembly wrote into
        // the named objects dictionary.
        if (!found.HasValue || !HasMark(doc.Database, found.Value.Keys)) return false;
        try
        {
            // Runs without interaction: CollectPeat returns null instead of prompting, and keeps
            // the frame's current format when the layout would prefer another.
            PlacementReport? result = CollectPeat(doc, section, catalog, false);
            if (result is null) return false;
            // Content that does not fit still counts as rebuilt; the user only gets a warning
            // naming the format.
            if (!result.Fits) doc.Editor.WriteMessage(Txt.CachedString519() + result.Format.Name + Txt.CachedString520());
            return true;
        }
        catch (Exception ex)
        {
            SheetHost.ReportError(Txt.CachedString521(), ex);
            return false;
        }
    }

    internal static void ReassembleAll(Document doc)
    {
        // Each section with notes data is rebuilt on its own, and its errors are reported, so one
        // failing section does not stop the others.
        foreach (string section in Sections.Ids.Where(NotesHost.Has))
        {
            try { Reassemble(doc, section); }
            catch (Exception ex) { SheetHost.ReportError(Txt.CachedString522(), ex); }
        }
    }

    /// <summary>
    /// Tells whether the section's mark record exists in the named objects dictionary, which is how
    /// a completed assembly is recognised.
    /// </summary>
    static bool HasMark(Database db, SectionKeys keys)
    {
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        bool has = ((DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead)).Contains(keys.Mark);
        tr.Commit();
        return has;
    }

    static void WriteMark(Database db, SectionKeys keys, long frameHandle)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        // An existing record under the same key is erased before SetAt, so each mark holds one
        // Xrecord with the frame handle as text.
        if (nod.Contains(keys.Mark)) tr.GetObject(nod.GetAt(keys.Mark), OpenMode.ForWrite).Erase();
        var record = new Xrecord
        {
            Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, frameHandle.ToString(Txt.CachedString523())))
        };
        nod.SetAt(keys.Mark, record);
        tr.AddNewlyCreatedDBObject(record, true);
        tr.Commit();
    }

    internal static (SheetEntry? Gd, SectionKeys Keys)? FindSheetAndKeys(Database db, string section)
    {
        // Lists the general-data frames of the drawing in stamp order. It keeps only those whose
        // document field has no suffix and whose title is recognised as general data.
        SheetDrawing.Prepare(db);
        List<SheetEntry> entries = SheetStamps.Order(SheetDrawing.Scan(db).Select(f => f.Frame))
            .Where(e => SheetStamps.Suffix(e.Frame.Document).Length == 0 && SheetStamps.IsGeneralData(e.Title)).ToList();
        string mark = Sections.Title(section);
        List<string> others = Sections.Ids.Where(s => s != section).Select(Sections.Title).ToList();
        // Prefers a frame whose base code matches this section's title. Failing that, it takes the
        // first frame that matches no other section.
        SheetEntry? gd = entries.FirstOrDefault(e => MatchesSection(SheetStamps.BaseCode(e.Frame.Document), mark))
            ?? entries.FirstOrDefault(e => !others.Any(o => MatchesSection(SheetStamps.BaseCode(e.Frame.Document), o)));
        // Without a frame, first-sheet keys are used only when the drawing has no general-data
        // frames at all.
        if (gd is null) return (null, SectionKeys.ForSection(section, entries.Count == 0));
        // The frame that comes first in stamp order uses the unsuffixed keys; any other frame uses
        // keys suffixed with the section.
        return (gd, SectionKeys.ForSection(section, ReferenceEquals(gd, entries[0])));
    }

    /// <summary>
    /// Размещает перечень листов, таблицу ТЭП и примечания на листе общих данных (существующем или новом).
    /// Возвращает null, если сборка отменена или в пакетном режиме ей негде встать.
    /// </summary>
    static PlacementReport? CollectPeat(Document doc, string section, NoteCatalog catalog, bool interactive)
    {
        // Builds or rebuilds the general-data sheet. It reads stored notes and TEP data, finds or
        // inserts the frame, plans the items in millimetres, writes the groups at the frame
        // origin, turns them to the frame angle and stores the mark. In non-interactive mode it
        // returns null instead of prompting or inserting a frame.
        Database db = doc.Database;
        // Used only to format the note count in the report.
        CultureInfo ci = CultureInfo.GetCultureInfo("ru-RU");
        NoteFacts facts = NotesHost.GetNoteFacts(section, db);
        NoteSelection selection = NotesStore.Selection(db, section, catalog, facts);
        var composed = Notes.Compose(catalog, selection, facts);
        List<(string Key, string Text)> noteReferences = Notes.References(catalog, selection).Select(r => (r.Key, r.Value)).ToList();
        TepData? tep = NotesHost.GetTepData(section, db);
        var (gd, keys) = FindSheetAndKeys(db, section).Value;
        List<FoundFrame> scan = SheetDrawing.Scan(db);
        List<SheetFrame> drawing = scan.Select(f => f.Frame).ToList();
        // Content is placed only in model space. A frame found elsewhere ends a batch run quietly
        // and an interactive run with a message naming the frame's space.
        if (gd is not null && !gd.Frame.InModel)
        {
            if (!interactive) return null;
            throw new UserMessageException(Txt.CachedString524() + gd.Title + Txt.CachedString525() + gd.Frame.Space
                + Txt.CachedString526() + Txt.CachedString527());
        }
        if (gd is null && !interactive) return null;
        // Before a new frame can be inserted, the frame block definition must exist; failure to
        // provide it is an error.
        if (gd is null && !SheetFrameBlock.Ensure(db)) throw new InvalidOperationException(Txt.CachedString528());
        Point3d origin = Point3d.Origin;
        double k = SheetHost.GetUnitsPerMm(db);
        double angle = 0;
        SheetFormat? format = null;
        ObjectId frameId = ObjectId.Null;
        if (gd is not null)
        {
            // The frame's ObjectId is taken from the scan by handle. Its box then replaces the
            // origin, the units per millimetre and the rotation.
            frameId = scan.First(f => f.Frame.Handle == gd.Frame.Handle).Id;
            FrameBox box = SheetDrawing.Box(db, frameId, k);
            (origin, k, angle) = (box.Min, box.UnitsPerMm, box.Rotation);
            // A standard format is matched when both sides are within 1 mm. Otherwise a custom
            // format is built from the frame's own format text, or a fallback name, and the
            // measured size.
            format = SheetFormats.All.FirstOrDefault(f => Math.Abs(f.Width - box.WidthMm) < 1 && Math.Abs(f.Height - box.HeightMm) < 1)
                ?? new SheetFormat(gd.Frame.Format.Length > 0 ? gd.Frame.Format : Txt.CachedString529(), box.WidthMm, box.HeightMm);
        }
        List<SheetFrame> stamped = FramesOfSection(drawing, section, gd);
        List<SheetFrame> measured = stamped.ToList();
        // With no frame yet, a placeholder with handle -1 is put first. The sheet list measurement
        // then includes the general-data sheet that is about to be inserted.
        if (gd is null)
            measured.Insert(0, new SheetFrame { Handle = -1, Attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                { [Txt.CachedString530()] = Txt.CachedString531(), [Txt.CachedString532()] = Txt.StringAt6() } });
        // The sheet list yields two sizes. The second item joins the plan only when its size is
        // positive.
        SheetList.Result outcome = SheetList.Measure(db, measured, noteReferences, k);
        // Each plan item has a key, a size in millimetres, the spacing before it, and a flag that
        // is true for the notes heading and group captions.
        List<LayoutItem> plan =
        [
            new(Txt.CachedString533(), outcome.FirstMm, 0, false),
        ];
        if (outcome.SecondMm > 0) plan.Add(new(Txt.CachedString534(), outcome.SecondMm, GdGap, false));
        if (tep != null && tep.Columns.Count > 0) plan.Add(new(Txt.CachedString424(), TepBlock.MeasureMm(doc, tep), GdGap, false));
        var noteLines = new List<(string Line, bool Caption)>();
        int number = 0;
        // Note numbers run on across groups, and captions get no number. Groups of 2 and 3 lines
        // are numbered 1 to 5.
        foreach (var (noteTitle, lines) in composed)
        {
            noteLines.Add((Txt.CachedString535() + noteTitle + Txt.CachedString536(), true));
            foreach (string line in lines) noteLines.Add(((++number).ToString() + Txt.CachedString537() + line, false));
        }
        if (noteLines.Count > 0)
        {
            (double[] textWidths, double lineAdvance, double captionAdvance) = SheetTexts.Measure(db, noteLines.Select(x => x.Line).ToList(), k);
            // The spacing is the extra advance of a caption over a plain line, never below zero.
            // With advances 4 and 6, plain lines get 2 and captions 8. The first line gets 0
            // because the heading spacing already covers it.
            double gap = Math.Max(0, captionAdvance - lineAdvance);
            // The notes heading is planned with a fixed 6 mm size.
            plan.Add(new(Txt.CachedString538(), 6, GdGap, true));
            for (int i = 0; i < noteLines.Count; i++)
                plan.Add(new(Txt.CachedString539() + i, textWidths[i],
                    i == 0 ? 0 : noteLines[i].Caption ? gap + captionAdvance : gap, noteLines[i].Caption));
        }
        // The layout may choose a format other than the frame's, for example when the content does
        // not fit.
        GeneralDataPlan layout = GeneralDataLayout.Choose(plan, format);
        bool printAnyway = false;
        // When the formats differ, a batch run keeps the frame format and plans into it. The
        // console switches the frame to the new format. An interactive run asks: 0 switches the
        // format, 1 keeps it, anything else cancels.
        if (format is not null && !ReferenceEquals(layout.Format, format) && layout.Format != format)
        {
            if (!interactive) layout = GeneralDataLayout.Plan(format, plan);
            else if (IsConsole) printAnyway = true;
            else
            {
                int? choice = Obvovio.Ui.Ask.Choice(Txt.CachedString495(), Txt.CachedString540() + format.Name + Txt.CachedString541()
                    + gd!.Title + Txt.CachedString542() + layout.Format.Name + Txt.StringAt351() + Txt.CachedString543(),
                    [Txt.CachedString544(), Txt.CachedString545(), Txt.CachedString389()]);
                if (choice == 0) printAnyway = true;
                else if (choice == 1) layout = GeneralDataLayout.Plan(format, plan);
                else return null;
            }
        }

        string frameNote = "";
        // A new frame takes the layout format scaled by k and the current view angle. The console
        // places it at a free spot, or at the origin when none is found.
        if (gd is null)
        {
            double width = layout.Format.Width * k, height = layout.Format.Height * k;
            angle = ViewAngle(doc.Editor);
            if (IsConsole) origin = PlacedContent.FreeSpot(db) ?? Point3d.Origin;
            else
            {
                Point3d? corner = PlacedContent.PickTopLeft(doc.Editor, new Extents3d(new Point3d(0, 0, 0), new Point3d(width, height, 0)), angle);
                if (!corner.HasValue) return null;
                // The picked point is the top-left corner, so the origin is moved down by the
                // frame height along the turned Y axis. At angle 0 and height 297, the origin is
                // the pick minus (0, 297).
                origin = corner.Value + new Vector3d(0, -height, 0).RotateBy(angle, Vector3d.ZAxis);
            }
            (ObjectId inserted, bool formatted) = SheetFrameBlock.Insert(db, SymbolUtilityServices.GetBlockModelSpaceId(db), origin, layout.Format, Txt.CachedString531(), k, angle);
            frameId = inserted;
            // A frame the block could not set to the format is still used; the report only gets a
            // note about it.
            if (!formatted) frameNote = Txt.CachedString546() + layout.Format.Name + Txt.CachedString547();
        }
        else if (printAnyway)
        {
            bool formatted;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The existing frame block is switched to the chosen format in its own transaction
                // before any content is placed.
                formatted = SheetFrameBlock.SetFormat((BlockReference)tr.GetObject(frameId, OpenMode.ForWrite), layout.Format);
                tr.Commit();
            }
            if (!formatted) frameNote = Txt.CachedString546() + layout.Format.Name + Txt.CachedString547();
        }
        // Renumbering and a fresh scan make the sheet list see current numbers and the frame that
        // may have just been inserted, located again by handle.
        Renumber(db);
        drawing = SheetDrawing.Scan(db).Select(f => f.Frame).ToList();
        SheetFrame? gdNow = drawing.FirstOrDefault(f => f.Handle == frameId.Handle.Value);
        stamped = FramesOfSection(drawing, section, gdNow == null ? null : SheetStamps.Order(drawing).FirstOrDefault(x => x.Frame.Handle == gdNow.Handle));

        // Converts a planned position in millimetres to an unrotated drawing point. The rotation
        // is applied later to whole groups.
        Point3d ItemPoint(PlacedItem item) => new Point3d(origin.X + item.X * k, origin.Y + item.Top * k, 0);

        Dictionary<string, PlacedItem> placed = layout.Items.ToDictionary(p => p.Key);
        Point3d? secondAt = placed.TryGetValue(Txt.CachedString534(), out PlacedItem? second) ? ItemPoint(second) : null;
        SheetList.Result written = SheetList.PutAt(db, SymbolUtilityServices.GetBlockModelSpaceId(db), k, stamped,
            noteReferences, ItemPoint(placed[Txt.CachedString533()]), secondAt, keys.List);
        // TEP is drawn only when data exists and the layout placed it; otherwise any old TEP group
        // of these keys is removed.
        if (tep != null && placed.TryGetValue(Txt.CachedString424(), out PlacedItem? tepItem))
            PlacedContent.ReplaceRaw(doc, keys.Tep, Txt.CachedString492(), () => TepBlock.Render(doc, tep, ItemPoint(tepItem)));
        else PlacedContent.Remove(db, keys.Tep);
        if (noteLines.Count > 0)
        {
            // Consecutive note lines in one layout column are joined into one text run anchored at
            // the first line of that column. Captions and plain lines are joined with different
            // separators.
            var chunks = new List<(Point3d At, string Run)>();
            int chunkColumn = -1;
            var run = new System.Text.StringBuilder();
            Point3d chunkPoint = Point3d.Origin;
            for (int i = 0; i < noteLines.Count; i++)
            {
                PlacedItem item = placed[Txt.CachedString539() + i];
                if (item.Column != chunkColumn)
                {
                    if (run.Length > 0) chunks.Add((chunkPoint, run.ToString()));
                    run.Clear();
                    chunkColumn = item.Column;
                    chunkPoint = ItemPoint(item);
                }
                else run.Append(noteLines[i].Caption ? Txt.CachedString549() : Txt.CachedString548());
                run.Append(noteLines[i].Line);
            }
            if (run.Length > 0) chunks.Add((chunkPoint, run.ToString()));
            Point3d cap = ItemPoint(placed[Txt.CachedString538()]);
            PlacedContent.ReplaceRaw(doc, keys.Notes, Txt.CachedString485(), () => SheetTexts.RenderChunks(doc, cap, chunks, k));
        }
        else PlacedContent.Remove(db, keys.Notes);
        // Every group is built unrotated and then turned once around the origin. Turning again
        // would add the angle twice.
        if (angle != 0) TurnGroups(db, angle, origin, keys.List, keys.Tep, keys.Notes);
        // The mark is written last, so a placement that throws earlier leaves no mark for
        // Reassemble to find.
        WriteMark(db, keys, frameId.Handle.Value);
        // The column count is the highest column index plus one, or zero for an empty layout.
        int columns = layout.Items.Count == 0 ? 0 : layout.Items.Max(p => p.Column) + 1;
        var report = new PlacementReport
        {
            Origin = origin,
            Format = layout.Format,
            Scale = k,
            Rotation = angle,
            Fits = layout.Fits,
            Columns = columns,
        };
        // The reference part appears only when there are note references or attached sheets.
        string refNote = noteReferences.Count + written.Attached <= 0 ? ""
            : Txt.CachedString554() + noteReferences.Count + Txt.CachedString375() + written.Attached;
        string tepNote = tep == null || tep.Columns.Count <= 0 ? Txt.CachedString555()
            : Txt.CachedString556() + tep.Columns.Count + Txt.CachedString380();
        string noteNote = number > 0 ? Txt.CachedString558() + number.ToString(ci) + Txt.StringAt196() : Txt.CachedString557();
        report.Report = Txt.CachedString550() + layout.Format.Name + Txt.CachedString551() + columns + Txt.CachedString552() + layout.Columns
            + Txt.CachedString380() + Txt.CachedString553() + written.Sheets
            + refNote + Txt.CachedString380() + tepNote + noteNote
            + (layout.Fits ? "" : Txt.CachedString559()) + frameNote + Txt.CachedString560();
        return report;
    }

    /// <summary>Если в чертеже рамки нескольких шифров, оставляет рамки без шифра и рамки шифра этого раздела.</summary>
    static List<SheetFrame> FramesOfSection(List<SheetFrame> frames, string section, SheetEntry? gd)
    {
        // Collects the distinct non-empty base codes, ignoring case. With one code or none, every
        // frame belongs to the section.
        List<string> codes = frames.Select(f => SheetStamps.BaseCode(f.Document)).Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (codes.Count <= 1) return frames;
        // The section's code comes from the general-data frame. Failing that, it comes from a code
        // ending with the separator and the section title. Without a code, all frames are kept.
        string mine = gd is not null ? SheetStamps.BaseCode(gd.Frame.Document) : "";
        if (mine.Length == 0)
        {
            string mark = Sections.Title(section);
            mine = codes.FirstOrDefault(c => c.TrimEnd().EndsWith(Txt.StringAt46() + mark, StringComparison.OrdinalIgnoreCase)) ?? "";
        }
        if (mine.Length == 0) return frames;
        // Keeps frames without a code and frames with the section's code.
        return frames.Where(f => SheetStamps.BaseCode(f.Document).Length == 0
            || string.Equals(SheetStamps.BaseCode(f.Document), mine, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    static void Renumber(Database db)
    {
        SheetDrawing.Prepare(db);
        // Sheet numbers come from the project card merged with the stamps read from all scanned
        // frames. The merge's extra outputs are discarded.
        StampData data = StampFields.Merge(StampFields.FromDict(ProjectCard.Get(db)),
            SheetStamps.Read(SheetDrawing.Scan(db).Select(f => f.Frame).ToList()), out _, out _);
        SheetDrawing.Renumber(db, data);
    }

    static double ViewAngle(Editor editor)
    {
        try
        {
            using ViewTableRecord view = editor.GetCurrentView();
            // Any failure reading the current view gives angle 0, so a new frame is then placed
            // unrotated.
            return SheetFrameBlock.ViewAngle(view.ViewDirection, view.ViewTwist);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Rotates every non-erased entity of the named groups around the origin. Keys without a group
    /// are skipped.
    /// </summary>
    static void TurnGroups(Database db, double angle, Point3d origin, params string[] keys)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        DBDictionary groups = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
        Matrix3d turn = Matrix3d.Rotation(angle, Vector3d.ZAxis, origin);
        foreach (string key in keys)
        {
            if (!groups.Contains(key)) continue;
            foreach (ObjectId id in ((Group)tr.GetObject(groups.GetAt(key), OpenMode.ForRead)).GetAllEntityIds())
                if (!id.IsErased) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).TransformBy(turn);
        }
        tr.Commit();
    }

    /// <summary>Примечания на отдельных листах: новый состав по типу листа или правка состава выбранного на чертеже листа.</summary>
    internal static void FrameOfBoth()
    {
        // Handles notes on separate sheets. The user either starts a set for a sheet kind or picks
        // an object of an existing notes group to edit its set. The set is stored per section and
        // optionally placed as plain text.
        Autodesk.AutoCAD.ApplicationServices.Document doc = CAD.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        Editor ed = doc.Editor;
        if (Catalog(Txt.CachedString561()) is not { } cat) return;
        (string section, NoteCatalog catalog) = cat;
        // A catalog without sheet kinds cannot make sheet notes, so the command stops with a
        // message.
        if (catalog.SheetKinds.Count == 0)
        {
            Obvovio.Ui.Ask.Info(Txt.CachedString561(), Txt.CachedString478() + catalog.Section + Txt.CachedString562());
            return;
        }
        List<NotesStore.SheetSet> sets = NotesStore.SheetSets(db, section);
        List<int> ids = SheetNoteIds(db);
        // Options list one entry per sheet kind, an edit entry only when note groups exist, and
        // cancel, which is always last.
        var options = catalog.SheetKinds.Select(k => Txt.aSg() + k.ToLowerInvariant()).ToList();
        if (ids.Count > 0) options.Add(Txt.CachedString563());
        options.Add(Txt.CachedString389());
        string prompt = Txt.CachedString564() + (ids.Count <= 0 ? "" : Txt.CachedString565() + ids.Count + Txt.CachedString566());
        int? choice = Obvovio.Ui.Ask.Choice(Txt.CachedString561(), prompt, options.ToArray());
        // A closed dialog or the last option cancels.
        if (choice is null || choice == options.Count - 1) return;
        NoteFacts facts = NotesHost.GetNoteFacts(section, db);
        NotesStore.SheetSet set;
        bool isNew;
        if (choice < catalog.SheetKinds.Count)
        {
            string kind = catalog.SheetKinds[choice.Value];
            // The new id exceeds both the stored set ids and the existing group numbers. Stored
            // sets 1 and 2 with group 3 give max(3, 4) = 4.
            int id = Math.Max(sets.Select(x => x.Id).DefaultIfEmpty(0).Max() + 1,
                ids.Count > 0 ? ids.Max() + 1 : 1);
            set = new NotesStore.SheetSet { Id = id, Kind = kind, Selection = Notes.SheetSuggest(catalog, kind, facts) };
            isNew = true;
        }
        else
        {
            int? found = null;
            // A pick with Error status is asked again, and any other non-OK status leaves. An
            // object outside every notes group leads to a choice: 0 picks again, anything else
            // leaves.
            while (!found.HasValue)
            {
                PromptEntityResult pick = ed.GetEntity(new PromptEntityOptions(Txt.CachedString567()) { AllowNone = true });
                if (pick.Status == PromptStatus.Error) continue;
                if (pick.Status != PromptStatus.OK) return;
                found = PrintBlock(db, pick.ObjectId);
                if (!found.HasValue
                    && Obvovio.Ui.Ask.Choice(Txt.CachedString561(), Txt.CachedString568(), [Txt.CachedString569(), Txt.CachedString389()]) != 0)
                    return;
            }
            NotesStore.SheetSet? existing = sets.FirstOrDefault(x => x.Id == found);
            // A notes group with no stored set needs its kind chosen. The set then starts from the
            // suggested selection under the group's number.
            if (existing is null)
            {
                int? kind = Obvovio.Ui.Ask.Choice(Txt.CachedString561(), Txt.CachedString570(),
                    catalog.SheetKinds.Concat(new[] { Txt.CachedString389() }).ToArray());
                if (kind is null || kind >= catalog.SheetKinds.Count) return;
                set = new NotesStore.SheetSet { Id = found.Value, Kind = catalog.SheetKinds[kind.Value],
                    Selection = Notes.SheetSuggest(catalog, catalog.SheetKinds[kind.Value], facts) };
                isNew = true;
            }
            else
            {
                set = existing;
                isNew = false;
                // Applicable phrases that were never decided are added as chosen, as the section
                // notes command does.
                foreach (NotePhrase phrase in Notes.SheetPhrases(catalog, set.Kind))
                    if (Notes.Holds(phrase.When, facts) && !set.Selection.Chosen.ContainsKey(phrase.Id) && !set.Selection.Declined.Contains(phrase.Id))
                        set.Selection.Chosen[phrase.Id] = null;
            }
        }
        var window = new Obvovio.Ui.NotesWindow(catalog, set.Selection, facts, set.Kind);
        if (Obvovio.Ui.Ask.ShowModal(window) != true) return;
        set.Selection = window.Selection();
        // New sets replace any stored set with the same id, so each id stays unique in the stored
        // list.
        if (isNew) { sets.RemoveAll(x => x.Id == set.Id); sets.Add(set); }
        // Sets are saved before ToSheet is checked, so confirming the window keeps the choices
        // even when nothing is placed.
        NotesStore.SaveSheetSets(db, section, sets);
        if (!window.ToSheet) { ed.WriteMessage(Txt.CachedString571()); return; }
        List<string> lines = Notes.SheetCompose(catalog, set.Kind, set.Selection, facts);
        string mark = PlacedContent.Key(Txt.CachedString572(), set.Id);
        // With no lines, the sheet's group is removed, and the message states whether anything was
        // actually removed.
        if (lines.Count == 0)
        {
            bool removed = PlacedContent.Remove(db, mark);
            Obvovio.Ui.Ask.Info(Txt.CachedString561(), Txt.CachedString483() + (removed ? Txt.CachedString573() : ""));
            return;
        }
        string text = Notes.SheetToMText(lines);
        PlacedContent.Result result = PlacedContent.Regenerate(doc, mark, Txt.CachedString574(), () => SheetTexts.RenderPlain(doc, text), true);
        ed.WriteMessage(Txt.CachedString575() + set.Kind.ToLowerInvariant() + Txt.CachedString576() + lines.Count
            + (result.Replaced ? Txt.CachedString489() : "") + Txt.CachedString380());
    }

    /// <summary>Номера листов примечаний, группы которых ещё содержат неудалённые объекты.</summary>
    static List<int> SheetNoteIds(Database db)
    {
        // A group counts only when its key is the prefix followed by an integer and at least one
        // of its entities is not erased.
        var ids = new List<int>();
        using (OpenCloseTransaction tx = db.TransactionManager.StartOpenCloseTransaction())
        {
            string prefix = Txt.CachedString577();
            DBDictionary groups = (DBDictionary)tx.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry e in groups)
                if (e.Key.StartsWith(prefix, StringComparison.Ordinal)
                    && int.TryParse(e.Key.Substring(prefix.Length), out int n)
                    && ((Group)tx.GetObject(e.Value, OpenMode.ForRead)).GetAllEntityIds().Any(id => !id.IsErased))
                    ids.Add(n);
            tx.Commit();
        }
        return ids;
    }

    /// <summary>Номер листа примечаний, в группу которого входит выбранный объект.</summary>
    static int? PrintBlock(Database db, ObjectId id)
    {
        using OpenCloseTransaction tx = db.TransactionManager.StartOpenCloseTransaction();
        // Returns the number of the first notes group, in dictionary order, that contains the
        // picked object, or null when none does.
        string prefix = Txt.CachedString577();
        DBDictionary groups = (DBDictionary)tx.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
        int? result = null;
        foreach (DBDictionaryEntry e in groups)
        {
            if (!e.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            if (!int.TryParse(e.Key.Substring(prefix.Length), out int n)) continue;
            if (((Group)tx.GetObject(e.Value, OpenMode.ForRead)).GetAllEntityIds().Contains(id)) { result = n; break; }
        }
        tx.Commit();
        return result;
    }

    /// <summary>
    /// A file matches when it ends with either separator followed by the section, or equals the
    /// section after trimming; all comparisons ignore case.
    /// </summary>
    internal static bool MatchesSection(string file, string section) => file.TrimEnd().EndsWith(Txt.StringAt46() + section, StringComparison.OrdinalIgnoreCase)
        || file.TrimEnd().EndsWith(Txt.StringAt156() + section, StringComparison.OrdinalIgnoreCase) || file.Trim().Equals(section, StringComparison.OrdinalIgnoreCase);

    /// <summary>Ключи групп и метки сборки раздела; для первого листа общих данных — ключи без суффикса раздела.</summary>
    internal sealed class SectionKeys
    {
        /// <summary>
        /// The first general-data sheet uses the unsuffixed default keys. Any other sheet builds
        /// every key with the section appended, so several sections can share one drawing without
        /// clashing.
        /// </summary>
        public static SectionKeys ForSection(string section, bool first)
        {
            if (!first)
                return new SectionKeys
                {
                    List = Txt.aSf() + section,
                    Tep = PlacedContent.Key(Txt.TX(), 0) + Txt.CachedString580() + section,
                    Notes = PlacedContent.Key(Txt.TY(), 0) + Txt.CachedString580() + section,
                    Mark = Txt.aSG() + section,
                };
            return new SectionKeys();
        }

        /// <summary>
        /// Defaults used for the first sheet. The TEP and notes keys use content number 0 of their
        /// kinds.
        /// </summary>
        public string List = Txt.CachedString717();
        public string Tep = PlacedContent.Key(Txt.TX(), 0);
        public string Notes = PlacedContent.Key(Txt.TY(), 0);
        public string Mark = Txt.StringAt320();
    }

    /// <summary>
    /// Rotation is in radians, and Scale is drawing units per millimetre. Origin is the frame's
    /// lower-left point in drawing units, which PeatReport measures from.
    /// </summary>
    sealed class PlacementReport
    {
        public Point3d Origin;
        public double Scale;
        public double Rotation;
        public bool Fits;
        public int Columns;
        public string Report = "";
        public SheetFormat Format = new SheetFormat("", 0, 0);
    }
}
