/*
 * Runs a caller-supplied drawing action and finds what it created by reading the database handle
 * seed just before the call, then collecting the model-space entities whose handle is at or above
 * that seed. Those new entities are moved to a kept anchor, a dragged point or a free spot right
 * of the model, and stored as a named group under a key. An existing group with the same key is
 * erased first, and its position and stored layout carry over. For table and scheme kinds the
 * layout also fits a sheet frame around the content or splits it into tables across several
 * frames, reusing earlier frames, and reports the outcome in the editor. Each stage commits its
 * own transaction, so the next stage sees the previous one's changes.
 */
using App.Transactions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Elrotia.Domain.Sheets;
using Resources;
using Obvovio.Acad.Sheets;
using Obvovio.Core.Sheets;

namespace AcadPropertyBridge;

/// <summary>
/// Every entry point that creates content keeps the same order: read the seed, call draw, collect
/// model-space ids with a handle at or above the seed, then measure and move them. Reading the seed
/// after draw would miss the new entities, and reading it earlier would pull in unrelated older
/// ones.
/// </summary>
internal static class BlockInserter
{
    /// <summary>The gap kept between the existing model and newly placed content on its right.</summary>
    private const double Gap = 10000;

    /// <summary>Kinds of groups that are laid out as tables.</summary>
    private static readonly HashSet<string> TableKinds = new(StringComparer.Ordinal)
    {
        StringTable.CachedString1595(), StringTable.CachedString1596(), StringTable.GetString817(), StringTable.GetString819(),
        StringTable.CachedString1597(), StringTable.GetString789(), StringTable.CachedString1598(), StringTable.CachedString1599(),
        StringTable.CachedString1600(), StringTable.CachedString1601(), StringTable.CachedString1602(), StringTable.CachedString1603(),
        StringTable.CachedString1604(), StringTable.CachedString1605(), StringTable.CachedString1606()
    };

    /// <summary>Kinds of groups that are laid out as schemes.</summary>
    private static readonly HashSet<string> SchemeKinds = new(StringComparer.Ordinal)
    {
        StringTable.CachedString1607()
    };

    /// <summary>Result of inserting entities into the drawing.</summary>
    /// <param name="Replaced">Whether an already present group was replaced.</param>
    /// <param name="Entities">The number of created entities.</param>
    /// <param name="Min">The reference point of the created entities.</param>
    public readonly record struct InsertionResult(bool Replaced, int Entities, Point3d Min);

    /// <summary>A jig that moves an outline with the cursor.</summary>
    private sealed class PolylineDragJig : EntityJig
    {
        /// <summary>The last displayed point.</summary>
        private Point3d _shown;

        /// <summary>The acquired point.</summary>
        public Point3d Point { get; private set; }

        /// <summary>Initializes the jig.</summary>
        public PolylineDragJig(Polyline outline, Point3d anchor)
            : base(outline)
        {
            // The jig starts with the outline at the anchor, so the first displacement in Update
            // is measured from there.
            _shown = anchor;
            Point = anchor;
        }

        /// <inheritdoc />
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // Each sample asks for a cursor point; any status other than OK, such as the user
            // pressing Escape, ends the drag as cancelled.
            var result = prompts.AcquirePoint(new JigPromptPointOptions(StringTable.LoadString4590()));
            if (result.Status != PromptStatus.OK)
            {
                return SamplerStatus.Cancel;
            }

            // Moves shorter than 1e-6 report NoChange, so the outline is not redrawn for the same
            // position.
            if (result.Value.DistanceTo(Point) < 1e-6)
            {
                return SamplerStatus.NoChange;
            }

            Point = result.Value;
            return SamplerStatus.OK;
        }

        /// <inheritdoc />
        protected override bool Update()
        {
            // The outline is shifted by the difference from the last drawn point rather than set
            // absolutely; e.g. shown at (0,0) and sampled at (30,10), it moves by (30,10), and
            // _shown becomes (30,10) so the next step is relative again.
            Entity.TransformBy(Matrix3d.Displacement(Point - _shown));
            _shown = Point;
            return true;
        }
    }

    /// <summary>Whether an editor is attached, that is to say a user is sitting at it.</summary>
    private static bool Interactive => !System.Diagnostics.Process.GetCurrentProcess().ProcessName.StartsWith(StringTable.StringAt27(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Builds the group key of a kind and an index.</summary>
    public static string BuildKey(string kind, int index)
    {
        // StripKey recovers the kind by cutting at the last underscore after a fixed-length
        // prefix, so both methods must agree on the prefix and on where the index starts.
        return $"{StringTable.CachedString579()}{kind}{StringTable.CachedString580()}{index}";
    }

    // The forms the callers use for BuildKey, ReplaceGroupLayout and GetNextSheetOrigin.
    public static string Anchor(string kind, int index) => BuildKey(kind, index);
    public static string Tag(string kind, int index) => BuildKey(kind, index);
    public static string Find(string kind, int index) => BuildKey(kind, index);
    public static string Block(string kind, int index) => BuildKey(kind, index);
    public static string BlockName(string kind, int index) => BuildKey(kind, index);
    public static InsertionResult Place(Document d, string key, string title, Action draw, bool keepTopLeft = false, bool? tableKind = null, string? sheetTitle = null, string? newMode = null, int formatHint = 0) => ReplaceGroupLayout(d, key, title, draw, keepTopLeft, tableKind, sheetTitle, newMode, formatHint);
    public static InsertionResult For(Document d, string key, string title, Action draw, bool keepTopLeft = false, bool? tableKind = null, string? sheetTitle = null, string? newMode = null, int formatHint = 0) => ReplaceGroupLayout(d, key, title, draw, keepTopLeft, tableKind, sheetTitle, newMode, formatHint);
    public static InsertionResult InsertOrReplace(Document d, string key, string title, Action draw, bool keepTopLeft = false, bool? tableKind = null, string? sheetTitle = null, string? newMode = null, int formatHint = 0) => ReplaceGroupLayout(d, key, title, draw, keepTopLeft, tableKind, sheetTitle, newMode, formatHint);
    public static InsertionResult PlaceBlockChrome(Document d, string key, string title, Action draw, bool keepTopLeft = false, bool? tableKind = null, string? sheetTitle = null, string? newMode = null, int formatHint = 0) => ReplaceGroupLayout(d, key, title, draw, keepTopLeft, tableKind, sheetTitle, newMode, formatHint);
    public static Point3d? FindInsertPoint(Database db) => GetNextSheetOrigin(db);

    /// <summary>Extracts the kind from a group key built by <see cref="BuildKey"/>.</summary>
    private static string StripKey(string key)
    {
        // Keys without the expected prefix are not parsed and yield a fixed fallback value.
        if (key.StartsWith(StringTable.CachedString579(), StringComparison.Ordinal))
        {
            var end = key.LastIndexOf('_');
            // The kind is taken to start at index 6, right after the prefix, and ends before the
            // last underscore; e.g. with the last underscore at index 11, the kind is characters 6
            // to 10. An underscore at or before index 6 gives the fallback.
            if (end > 6)
            {
                return key.Substring(6, end - 6);
            }
        }

        return StringTable.StringAt23();
    }

    /// <summary>Creates the entities into the model space of a document, replaces the previous group of the same key, and lays them out according to the group's mode.</summary>
    public static InsertionResult ReplaceGroupLayout(Document document, string key, string title, Action draw, bool keepTopLeft = false, bool? tableKind = null, string? sheetTitle = null, string? newMode = null, int formatHint = 0)
    {
        var database = document.Database;
        // The kind parsed from the key picks the layout family; an explicit tableKind overrides
        // the table set, and a group counts as a scheme only when it is not a table.
        var kind = StripKey(key);
        var isTable = tableKind ?? TableKinds.Contains(kind);
        var isScheme = !isTable && SchemeKinds.Contains(kind);

        // Preserve the position and the layout of the previous group of the same key.
        Point3d? anchor = null;
        var replaced = false;
        TableSheetLayout.GroupLayout? previous = null;
        // The old group is read and erased in one committed transaction before draw runs, so the
        // old entities are never collected as new and the key is free for StoreGroup.
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var dictionary = (DBDictionary)transaction.GetObject(database.GroupDictionaryId, OpenMode.ForRead);
            if (dictionary.Contains(key))
            {
                var oldGroup = (Group)transaction.GetObject(dictionary.GetAt(key), OpenMode.ForWrite);
                if (isTable || isScheme)
                {
                    // The stored layout is read only for table and scheme kinds; for plain groups
                    // previous stays null.
                    previous = TableSheetLayout.ReadGroupData(transaction, oldGroup);
                }

                // A group previously laid out in the scheme-sheet mode is always re-anchored by
                // its top left corner, so its top edge stays put when the new content is taller or
                // shorter.
                if (previous?.Mode == StringTable.CachedString406())
                {
                    keepTopLeft = true;
                }

                var oldIds = oldGroup.GetAllEntityIds();
                // The anchor corner must match the alignTopLeft flag later passed to BuildTo: top
                // left when keepTopLeft is set, bottom left otherwise. If no old entity has
                // extents, both branches give no anchor, and the content is placed as if no group
                // had existed.
                if (keepTopLeft && GeometricExtentsOf(transaction, oldIds) is { } oldExtents)
                {
                    anchor = new Point3d(oldExtents.MinPoint.X, oldExtents.MaxPoint.Y, 0);
                }
                else
                {
                    anchor = BottomLeft(transaction, oldIds);
                }

                // Delete the previous generation.
                foreach (var id in oldIds)
                {
                    // Members that are already erased are skipped, since opening an erased object
                    // for write fails.
                    if (!id.IsErased)
                    {
                        transaction.GetObject(id, OpenMode.ForWrite, false, true).Erase();
                    }
                }

                oldGroup.Erase();
                replaced = true;
            }

            transaction.Commit();
        }

        // An explicit sheetTitle takes precedence over the title derived from the group title.
        var displayTitle = sheetTitle ?? DisplayTitle(title);
        string mode;
        if (isTable)
        {
            // Mode precedence: the stored mode of the old group, then a fixed mode when a group
            // was replaced but had no stored mode, then the caller's newMode, and only for
            // brand-new groups a choice made by TableSheetLayout.
            mode = previous?.Mode ?? (replaced
                ? StringTable.CachedString1581()
                : newMode ?? TableSheetLayout.ChooseLayoutMode(database, displayTitle));
        }
        else if (isScheme)
        {
            mode = previous?.Mode ?? (replaced
                ? StringTable.CachedString1581()
                : newMode ?? TableSheetLayout.ChooseStampMode(database, displayTitle));
        }
        else
        {
            mode = StringTable.StringAt23();
        }

        // The table mode takes its own route, which runs draw itself and stores the group, so
        // nothing below runs for it.
        if (mode == StringTable.CachedString1582())
        {
            return PlaceAsTables(document, key, title, draw, previous, sheetTitle, replaced);
        }

        // anchor is null for new groups, which lets BuildTo offer a drag or fall back to the free
        // spot right of the model.
        var (ids, min) = BuildTo(document, draw, anchor, false, keepTopLeft);
        // When draw created nothing, no group is stored; the old one is already erased, so the key
        // disappears.
        if (ids.Length == 0)
        {
            return new InsertionResult(replaced, 0, Point3d.Origin);
        }

        // Only the scheme-sheet mode gets a fitted frame; other modes store an empty frame list,
        // so a later replacement still finds their mode.
        var layout = mode == StringTable.CachedString406()
            ? FitSchemeSheet(document, ids, previous, displayTitle, formatHint)
            : new TableSheetLayout.GroupLayout(mode, new List<ObjectId>(), StringTable.StringAt23());
        // Layout data is written only for table and scheme kinds, matching the read above, which
        // also happens only for them.
        StoreGroup(database, key, title, ids, isTable || isScheme ? layout : null);
        return new InsertionResult(replaced, ids.Length, min);
    }

    /// <summary>Fits a sheet frame around the created entities, reusing the frame of the previous layout when there is one.</summary>
    private static TableSheetLayout.GroupLayout FitSchemeSheet(Document document, ObjectId[] ids, TableSheetLayout.GroupLayout? previous, string title, int formatHint)
    {
        var database = document.Database;
        var editor = document.Editor;
        // Returned on every path that ends without a frame, so the group still records the
        // scheme-sheet mode.
        var empty = new TableSheetLayout.GroupLayout(StringTable.CachedString406(), new List<ObjectId>(), StringTable.StringAt23());

        Extents3d extents;
        // GetExtents looks inside block references and ignores hidden parts, so the sheet is
        // fitted to what is visible.
        using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            var measured = GetExtents(transaction, ids);
            transaction.Commit();
            if (!measured.HasValue)
            {
                return empty;
            }

            extents = measured.Value;
        }

        // Model sizes are divided by 100 before fitting, and the fit's offsets are multiplied by
        // 100 again below; e.g. extents 42000 wide and 29700 high are passed as 420 by 297.
        var width = (extents.MaxPoint.X - extents.MinPoint.X) / 100;
        var height = (extents.MaxPoint.Y - extents.MinPoint.Y) / 100;
        var fit = SchemeSheet.Fit(width, height, formatHint, out var reason);
        // Only the first stored frame that still exists is reused; if all stored frames were
        // deleted, a new one is inserted as for a new group.
        var frameId = previous != null
            ? previous.Frames.FirstOrDefault(id => id.IsValid && !id.IsErased)
            : ObjectId.Null;

        // When nothing fits, the reason is reported, and an existing frame is kept unchanged
        // rather than dropped from the layout.
        if (fit == null)
        {
            editor.WriteMessage(StringTable.StringAt56() + title + StringTable.GetString902() + reason + (frameId.IsNull ? StringTable.StringAt23() : StringTable.CachedString1583()) + StringTable.CachedString380());
            return frameId.IsNull ? empty : previous!;
        }

        if (!frameId.IsNull)
        {
            var frameTitle = previous!.Title;
            using var transaction = database.TransactionManager.StartTransaction();
            if (transaction.GetObject(frameId, OpenMode.ForWrite) is BlockReference frame)
            {
                // Resize the frame only when the current format no longer fits.
                var format = SheetFrameBlock.FormatOfPublic(frame);
                // The current format is tested with the same scaled sizes. SetFormat runs only
                // when no format can be read or the current one no longer fits, and the frame is
                // moved only when SetFormat reports success. Because && short-circuits, a frame
                // that still fits is left untouched.
                if ((format == null || !SheetFormats.Fits(format, width, height, 0)) && SheetFrameBlock.SetFormat(frame, fit.Format))
                {
                    // The frame goes to the content's bottom left plus the fit offset scaled back
                    // by 100, keeping its own Z.
                    frame.Position = new Point3d(extents.MinPoint.X + fit.OffsetX * 100, extents.MinPoint.Y + fit.OffsetY * 100, frame.Position.Z);
                    editor.WriteMessage($"{StringTable.StringAt56()}{title}{StringTable.CachedString1584()}{format?.Name ?? StringTable.GetString769()}{StringTable.LookupString1428()}{fit.Format.Name}{StringTable.CachedString380()}");
                }

                // Keep the frame title in step with the title, unless the user renamed it.
                var caption = TitleAttributeOf(transaction, frame);
                // The caption is renamed only when it still shows the stored title, so a caption
                // the user edited is left alone; e.g. stored A, caption A, new title B gives
                // caption B. A caption already equal to the new title only updates the stored
                // title; any other caption keeps the old stored title.
                if (caption != null)
                {
                    var text = caption.TextString.Trim();
                    if (frameTitle.Length > 0 && text == frameTitle && text != title)
                    {
                        // TitleAttributeOf opened the attribute for read, so it is upgraded before
                        // writing.
                        caption.UpgradeOpen();
                        caption.TextString = title;
                        editor.WriteMessage(StringTable.CachedString1585() + title + StringTable.CachedString1586());
                        frameTitle = title;
                    }
                    else if (text == title)
                    {
                        frameTitle = title;
                    }
                }
            }

            transaction.Commit();
            return new TableSheetLayout.GroupLayout(StringTable.CachedString406(), new List<ObjectId> { frameId }, frameTitle);
        }

        // Ensure must succeed before Insert places a reference of the frame block; if it fails,
        // the group is stored without a frame.
        if (!SheetFrameBlock.Ensure(database))
        {
            editor.WriteMessage(StringTable.StringAt56() + title + StringTable.CachedString1587());
            return empty;
        }

        var origin = new Point3d(extents.MinPoint.X + fit.OffsetX * 100, extents.MinPoint.Y + fit.OffsetY * 100, 0);
        // Only the first item of Insert's result is kept, as the layout's single frame id.
        var inserted = SheetFrameBlock.Insert(database, SymbolUtilityServices.GetBlockModelSpaceId(database), origin, fit.Format, title, 100, 0).Item1;
        // Renumbering follows every frame added here, as it does in PlaceAsTables.
        TableSheetLayout.RenumberSheets(database);
        editor.WriteMessage($"{StringTable.StringAt56()}{title}{StringTable.CachedString1588()}{fit.Format.Name}{StringTable.CachedString380()}");
        return new TableSheetLayout.GroupLayout(StringTable.CachedString406(), new List<ObjectId> { inserted }, title);
    }

    /// <summary>Finds the title attribute of a sheet frame.</summary>
    private static AttributeReference? TitleAttributeOf(Transaction transaction, BlockReference reference)
    {
        // The tag comparison ignores case; the first matching attribute wins, and null means the
        // frame has no such attribute.
        return reference.AttributeCollection
            .Cast<ObjectId>()
            .Select(id => transaction.GetObject(id, OpenMode.ForRead))
            .OfType<AttributeReference>()
            .FirstOrDefault(attribute => string.Equals(attribute.Tag, StringTable.CachedString530(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Derives the displayed title from a group title.</summary>
    private static string DisplayTitle(string title)
    {
        // When the title starts with the fixed prefix, its first seven characters are dropped.
        // Then the first remaining character is upper-cased with the current culture; e.g. a title
        // without the prefix such as "pump list" becomes "Pump list".
        var text = title.StartsWith(StringTable.GetString821(), StringComparison.Ordinal) ? title.Substring(7) : title;
        // An empty remainder is returned as is, since text[0] would throw.
        if (text.Length == 0)
        {
            return text;
        }

        return char.ToUpper(text[0]) + text.Substring(1);
    }

    /// <summary>Creates the entities and distributes them as tables over sheet frames, reusing the frames of the previous layout.</summary>
    private static InsertionResult PlaceAsTables(Document document, string key, string title, Action draw, TableSheetLayout.GroupLayout? layout, string? sheetTitle, bool replaced)
    {
        var database = document.Database;

        // The previous frames, from left to right.
        var frames = new List<(ObjectId Id, Point3d Position)>();
        using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            // Stale ids are filtered out, and ids that no longer open as block references are
            // skipped, so frames holds only frames that can be reused.
            foreach (var id in (layout?.Frames ?? new List<ObjectId>()).Where(id => id.IsValid && !id.IsErased))
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is BlockReference frame)
                {
                    frames.Add((id, frame.Position));
                }
            }

            transaction.Commit();
        }

        // Sorting by X lets sheet index 0 reuse the leftmost frame, index 1 the next one, and so
        // on.
        frames = frames.OrderBy(f => f.Position.X).ToList();
        // The free spot is measured before draw, because afterwards the new entities would count
        // as model content and push it further right. It is needed only when no frames can be
        // reused and no user can drag.
        Point3d? fallback = frames.Count != 0 || Interactive ? null : GetNextSheetOrigin(database);

        // Handles at or above this seed belong to entities created by draw.
        var seed = database.Handseed.Value;
        draw();
        ObjectId[] ids;
        Extents3d extents;
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            ids = space.Cast<ObjectId>().Where(id => id.Handle.Value >= seed && !id.IsErased).ToArray();
            var measured = GeometricExtentsOf(transaction, ids);
            transaction.Commit();
            if (ids.Length == 0 || !measured.HasValue)
            {
                return new InsertionResult(replaced, 0, Point3d.Origin);
            }

            extents = measured.Value;
        }

        var topLeft = new Point3d(extents.MinPoint.X, extents.MaxPoint.Y, 0);
        // Maps a sheet index and size to an origin. With previous frames, indexes within their
        // count reuse those positions, and later ones continue from the last frame; e.g. with 2
        // frames, index 2 gives ColumnOrigin(last, 1, size). Without frames, columns start from a
        // frame origin derived from the content's top left.
        var origin = frames.Count > 0
            ? new Func<int, double, Point3d>((index, size) => index >= frames.Count
                ? TableSheetLayout.ColumnOrigin(frames[frames.Count - 1].Position, index - frames.Count + 1, size)
                : frames[index].Position)
            : new Func<int, double, Point3d>((index, size) => TableSheetLayout.ColumnOrigin(TableSheetLayout.FrameOrigin(topLeft, size), index, size));
        var tables = TableSheetLayout.LayoutTables(database, ids, origin, DisplayTitle(title));
        // A caller-given sheetTitle replaces the title the layout derived.
        if (sheetTitle != null)
        {
            tables = tables with { Title = sheetTitle };
        }

        // sheets holds one point per sheet; it is shifted together with the entities, so frames
        // are built where the tables end up.
        var sheets = tables.Sheets.ToList();

        // Without previous frames, the sheets are moved to a picked point or into the free space to the right.
        if (frames.Count == 0 && sheets.Count > 0)
        {
            var area = TableSheetLayout.SheetExtents(sheets, tables.K);
            var areaTopLeft = new Point3d(area.MinPoint.X, area.MaxPoint.Y, 0);
            Vector3d move;
            // A drag aligns the top left of the whole sheet area with the picked point, while the
            // free spot aligns its bottom left. A cancelled drag falls back to the free spot, and
            // with neither the sheets stay where LayoutTables put them.
            if (Interactive && DragRectangle(document.Editor, area, 0) is { } picked)
            {
                move = picked - areaTopLeft;
            }
            else if ((fallback ?? GetNextSheetOrigin(database)) is { } target)
            {
                move = target - new Point3d(area.MinPoint.X, area.MinPoint.Y, 0);
            }
            else
            {
                move = default;
            }

            // Moves shorter than 1e-6 are skipped, so no write transaction is opened for a zero
            // shift.
            if (move.Length > 1e-6)
            {
                using var transaction = database.TransactionManager.StartTransaction();
                var displacement = Matrix3d.Displacement(move);
                foreach (var id in tables.Ids)
                {
                    ((Entity)transaction.GetObject(id, OpenMode.ForWrite)).TransformBy(displacement);
                }

                transaction.Commit();
                sheets = sheets.Select(p => p + move).ToList();
            }
        }

        // Existing frames are passed in left-to-right order, so they are matched to sheets by
        // index; the returned ids become the stored layout.
        var frameIds = TableSheetLayout.EnsureSheetFrames(database, sheets, frames.Select(f => f.Id).ToList(), tables.K, tables.Title);
        // e.g. 2 previous frames and 3 sheets give added 1 and dropped 0; 4 frames and 3 sheets
        // give added 0 and dropped 1. These counts feed only the report and the renumbering
        // decision.
        var added = Math.Max(0, sheets.Count - frames.Count);
        var dropped = Math.Max(0, frames.Count - sheets.Count);
        var editor = document.Editor;

        // Frames that still carry the previous title get the new one.
        var previousTitle = layout?.Title ?? StringTable.StringAt23();
        // Renaming runs only when the stored title is non-empty and differs from the new one.
        if (previousTitle.Length > 0 && previousTitle != tables.Title)
        {
            var renamed = 0;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                foreach (var (frameId, _) in frames)
                {
                    if (transaction.GetObject(frameId, OpenMode.ForRead) is BlockReference frame)
                    {
                        var caption = TitleAttributeOf(transaction, frame);
                        // Only captions that still equal the old title are changed, so a title
                        // typed in by the user survives.
                        if (caption != null && caption.TextString.Trim() == previousTitle)
                        {
                            caption.UpgradeOpen();
                            caption.TextString = tables.Title;
                            renamed++;
                        }
                    }
                }

                transaction.Commit();
            }

            if (renamed > 0)
            {
                editor.WriteMessage($"{StringTable.CachedString1589()}{renamed}{StringTable.CachedString1590()}{tables.Title}{StringTable.CachedString745()}");
            }
        }

        // The non-short-circuit | evaluates both flags; either a new sheet or a replacement
        // triggers renumbering.
        if (added > 0 | replaced)
        {
            TableSheetLayout.RenumberSheets(database);
        }

        // The group is stored in table mode with all frame ids, so a later replacement reaches
        // PlaceAsTables again with these frames.
        StoreGroup(database, key, title, tables.Ids.ToArray(), new TableSheetLayout.GroupLayout(StringTable.CachedString1582(), frameIds, tables.Title));

        var summary = $"{StringTable.StringAt56()}{tables.Title}{StringTable.CachedString1591()}{sheets.Count}{(added <= 0 ? StringTable.StringAt23() : $"{StringTable.CachedString1592()}{added}")}";
        var note = dropped <= 0 ? StringTable.StringAt23() : $"{StringTable.CachedString1593()}{dropped}{StringTable.CachedString1594()}";
        editor.WriteMessage(summary + note + StringTable.StringAt196());
        foreach (var warning in tables.Warnings)
        {
            editor.WriteMessage(StringTable.StringAt339() + warning);
        }

        editor.WriteMessage(StringTable.StringAt56());
        // For table layouts the returned point is the first sheet's point, not the bottom left of
        // the entities.
        return new InsertionResult(replaced, tables.Ids.Count, sheets.Count > 0 ? sheets[0] : Point3d.Origin);
    }

    /// <summary>Creates the entities into the model space of a document in place, and records them as a group, replacing any group of the same key.</summary>
    public static InsertionResult PlaceEntitiesAsGroup(Document document, string key, string title, Action draw)
    {
        // The old group is erased before draw, so its entities are not collected as new and the
        // key is free; unlike ReplaceGroupLayout, the content stays where draw put it.
        var database = document.Database;
        var replaced = EraseGroup(database, key);
        var seed = database.Handseed.Value;
        draw();

        ObjectId[] ids;
        // min stays at the origin when none of the new entities has extents.
        var min = Point3d.Origin;
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            ids = space.Cast<ObjectId>().Where(id => id.Handle.Value >= seed && !id.IsErased).ToArray();
            if (GeometricExtentsOf(transaction, ids) is { } extents)
            {
                min = new Point3d(extents.MinPoint.X, extents.MinPoint.Y, 0);
            }

            transaction.Commit();
        }

        if (ids.Length == 0)
        {
            return new InsertionResult(replaced, 0, Point3d.Origin);
        }

        StoreGroup(database, key, title, ids, null);
        return new InsertionResult(replaced, ids.Length, min);
    }

    /// <summary>Measures the extents of the entities an action would create, without keeping them.</summary>
    public static Extents3d? MeasureModelExtents(Database database, Action draw)
    {
        // draw runs while this transaction is open, and the transaction is aborted afterwards, so
        // what draw added through the transaction manager is measured and then rolled back instead
        // of kept.
        using var transaction = database.TransactionManager.StartTransaction();
        var seed = database.Handseed.Value;
        draw();
        var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
        var extents = GeometricExtentsOf(transaction, space.Cast<ObjectId>().Where(id => id.Handle.Value >= seed && !id.IsErased).ToArray());
        transaction.Abort();
        return extents;
    }

    /// <summary>Measures the extents of the entities of a group.</summary>
    public static Extents3d? MeasureGroupExtents(Database database, string key)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        using (TransactionScopes.CreateCommitScope(transaction))
        {
            var dictionary = (DBDictionary)transaction.GetObject(database.GroupDictionaryId, OpenMode.ForRead);
            // A missing key gives null, the same as a group with no measurable entities.
            var extents = dictionary.Contains(key)
                ? GeometricExtentsOf(transaction, ((Group)transaction.GetObject(dictionary.GetAt(key), OpenMode.ForRead)).GetAllEntityIds())
                : null;
            transaction.Commit();
            return extents;
        }
    }

    /// <summary>Records entities as a group under a key, together with its layout.</summary>
    private static void StoreGroup(Database database, string key, string title, ObjectId[] ids, TableSheetLayout.GroupLayout? layout = null)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        // The dictionary is opened for write because SetAt adds an entry.
        var dictionary = (DBDictionary)transaction.GetObject(database.GroupDictionaryId, OpenMode.ForWrite);
        // The title becomes the group's description, and the group is created unselectable.
        var group = new Group(title, false);
        // SetAt must come before AddNewlyCreatedDBObject so the group has an owner; callers erase
        // any group with the same key first.
        dictionary.SetAt(key, group);
        transaction.AddNewlyCreatedDBObject(group, true);
        group.Append(new ObjectIdCollection(ids));
        if (layout != null)
        {
            TableSheetLayout.WriteGroupData(transaction, group, layout);
        }

        transaction.Commit();
    }

    /// <summary>Whether a group exists and still has entities.</summary>
    public static bool GroupHasEntities(Database database, string key)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        using (TransactionScopes.CreateCommitScope(transaction))
        {
            var dictionary = (DBDictionary)transaction.GetObject(database.GroupDictionaryId, OpenMode.ForRead);
            // A group whose entities are all erased counts as empty, even though the group object
            // still exists.
            var hasEntities = dictionary.Contains(key)
                && ((Group)transaction.GetObject(dictionary.GetAt(key), OpenMode.ForRead)).GetAllEntityIds().Any(id => !id.IsErased);
            transaction.Commit();
            return hasEntities;
        }
    }

    /// <summary>Erases a group and its entities.</summary>
    /// <returns>Whether the group existed.</returns>
    public static bool EraseGroup(Database database, string key)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var dictionary = (DBDictionary)transaction.GetObject(database.GroupDictionaryId, OpenMode.ForRead);
        // The read-only path also commits, ending the transaction without changes.
        if (!dictionary.Contains(key))
        {
            transaction.Commit();
            return false;
        }

        var group = (Group)transaction.GetObject(dictionary.GetAt(key), OpenMode.ForWrite);
        foreach (var id in group.GetAllEntityIds())
        {
            if (!id.IsErased)
            {
                // Opening with forceOpenOnLockedLayer set lets entities on locked layers be erased
                // too.
                transaction.GetObject(id, OpenMode.ForWrite, false, true).Erase();
            }
        }

        group.Erase();
        transaction.Commit();
        return true;
    }

    /// <summary>Creates the entities and lets the user place them.</summary>
    public static void PlaceInteractively(Document document, Action draw)
    {
        // Without a target and without erase on cancel, a cancelled drag leaves the entities at
        // the free spot, or where draw put them if the model had no extents.
        BuildTo(document, draw, null, false, false);
    }

    /// <summary>Creates the entities and lets the user place them, erasing them when the user cancels.</summary>
    /// <returns>Whether entities remain.</returns>
    public static bool HasEntitiesAfterAction(Document document, Action draw)
    {
        // A cancelled drag erases the new entities and returns an empty array, which becomes false
        // here.
        return BuildTo(document, draw, null, true, false).Ids.Length != 0;
    }

    /// <summary>Creates the entities and moves their center to a point.</summary>
    /// <returns>Whether entities were created.</returns>
    public static bool MoveEntitiesTo(Document document, Action draw, Point3d target)
    {
        var database = document.Database;
        // The seed is read before draw so only its entities are moved.
        var seed = database.Handseed.Value;
        draw();

        using var transaction = database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
        var ids = space.Cast<ObjectId>().Where(id => id.Handle.Value >= seed && !id.IsErased).ToArray();
        // If entities exist but none has extents, they are left in place and true is still
        // returned.
        if (ids.Length == 0 || GeometricExtentsOf(transaction, ids) is not { } extents)
        {
            transaction.Commit();
            return ids.Length != 0;
        }

        // e.g. extents (0,0)-(100,50) give center (50,25); target (200,100) moves everything by
        // (150,75). The target's Z is dropped.
        var center = new Point3d((extents.MinPoint.X + extents.MaxPoint.X) / 2, (extents.MinPoint.Y + extents.MaxPoint.Y) / 2, 0);
        var displacement = Matrix3d.Displacement(new Point3d(target.X, target.Y, 0) - center);
        foreach (var id in ids)
        {
            ((Entity)transaction.GetObject(id, OpenMode.ForWrite)).TransformBy(displacement);
        }

        transaction.Commit();
        return true;
    }

    /// <summary>Creates the entities and moves them to a target, to a point the user picks, or into the free space to the right of the model.</summary>
    /// <returns>The created ids, and their bottom left corner after the move.</returns>
    private static (ObjectId[] Ids, Point3d MinPoint) BuildTo(Document document, Action draw, Point3d? target, bool eraseOnCancel = false, bool alignTopLeft = false)
    {
        var database = document.Database;
        // The free spot is taken before draw so the new entities do not enlarge the model extents;
        // it is skipped when a target is given.
        Point3d? fallback = target.HasValue ? null : GetNextSheetOrigin(database);
        var seed = database.Handseed.Value;
        draw();

        ObjectId[] ids;
        Extents3d extents;
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            ids = space.Cast<ObjectId>().Where(id => id.Handle.Value >= seed && !id.IsErased).ToArray();
            var measured = GeometricExtentsOf(transaction, ids);
            transaction.Commit();
            // With nothing measurable, the ids are returned with the origin as min, and nothing is
            // moved.
            if (ids.Length == 0 || !measured.HasValue)
            {
                return (ids, Point3d.Origin);
            }

            extents = measured.Value;
        }

        var min = new Point3d(extents.MinPoint.X, extents.MinPoint.Y, 0);
        Vector3d? move = null;
        if (target is { } targetPoint)
        {
            // A target is matched by the content's top left or bottom left, so callers must pass
            // the corner that alignTopLeft names.
            move = targetPoint - (alignTopLeft ? new Point3d(extents.MinPoint.X, extents.MaxPoint.Y, 0) : min);
        }
        else if (Interactive)
        {
            // A drag places the content's top left at the picked point, since DragRectangle
            // anchors the outline there.
            if (DragRectangle(document.Editor, extents, 0) is { } picked)
            {
                move = picked - new Point3d(extents.MinPoint.X, extents.MaxPoint.Y, 0);
            }
            else
            {
                if (eraseOnCancel)
                {
                    using (var transaction = database.TransactionManager.StartTransaction())
                    {
                        foreach (var id in ids)
                        {
                            if (!id.IsErased)
                            {
                                transaction.GetObject(id, OpenMode.ForWrite, false, true).Erase();
                            }
                        }

                        transaction.Commit();
                    }

                    return (Array.Empty<ObjectId>(), Point3d.Origin);
                }

                // Without eraseOnCancel, a cancelled drag falls back to the free spot, as a
                // non-interactive run does.
                if (fallback is { } nextOrigin)
                {
                    move = nextOrigin - min;
                }
            }
        }
        else if (fallback is { } fallbackOrigin)
        {
            move = fallbackOrigin - min;
        }

        // min follows the move; e.g. min (10,20) shifted by (100,0) is returned as (110,20).
        if (move is { } offset && offset.Length > 1e-6)
        {
            using var transaction = database.TransactionManager.StartTransaction();
            var displacement = Matrix3d.Displacement(offset);
            foreach (var id in ids)
            {
                ((Entity)transaction.GetObject(id, OpenMode.ForWrite)).TransformBy(displacement);
            }

            transaction.Commit();
            min += offset;
        }

        return (ids, min);
    }

    /// <summary>Lets the user drag a rectangle of the given extents by its top left corner.</summary>
    /// <returns>The picked point, or null when the user cancelled.</returns>
    internal static Point3d? DragRectangle(Editor editor, Extents3d extents, double angle = 0)
    {
        var corner = new Point3d(extents.MinPoint.X, extents.MaxPoint.Y, 0);
        // The outline is never added to the database, so it is disposed here once the drag ends.
        using var outline = new Polyline(4);
        // Vertices run top left, top right, bottom right, bottom left, and the shape is closed.
        outline.AddVertexAt(0, new Point2d(extents.MinPoint.X, extents.MaxPoint.Y), 0, 0, 0);
        outline.AddVertexAt(1, new Point2d(extents.MaxPoint.X, extents.MaxPoint.Y), 0, 0, 0);
        outline.AddVertexAt(2, new Point2d(extents.MaxPoint.X, extents.MinPoint.Y), 0, 0, 0);
        outline.AddVertexAt(3, new Point2d(extents.MinPoint.X, extents.MinPoint.Y), 0, 0, 0);
        outline.Closed = true;
        outline.ColorIndex = 1;
        // Rotation is about the top left corner, so the jig's anchor stays on a vertex.
        if (angle != 0)
        {
            outline.TransformBy(Matrix3d.Rotation(angle, Vector3d.ZAxis, corner));
        }

        var jig = new PolylineDragJig(outline, corner);
        return editor.Drag(jig).Status == PromptStatus.OK ? jig.Point : null;
    }

    /// <summary>Measures the visible extents of entities, looking into block references and their non-empty attributes.</summary>
    internal static Extents3d? GetExtents(Transaction transaction, IEnumerable<ObjectId> ids)
    {
        Extents3d? extents = null;
        foreach (var id in ids)
        {
            if (!id.IsErased && transaction.GetObject(id, OpenMode.ForRead) is Entity entity)
            {
                AddEntity(entity, Matrix3d.Identity, 0);
            }
        }

        return extents;

        void AddEntity(Entity entity, Matrix3d transform, int depth)
        {
            if (!entity.Visible)
            {
                return;
            }

            // Block references below depth 8 are measured through their content; deeper ones, like
            // all other entities, use their own GeometricExtents.
            if (entity is BlockReference reference && depth < 8)
            {
                // inner combines this reference's transform with the outer one, so children of
                // nested blocks are placed in model coordinates.
                var inner = reference.BlockTransform.PreMultiplyBy(transform);
                foreach (ObjectId childId in (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead))
                {
                    // Attribute definitions inside the block are skipped; the reference's own
                    // attributes are measured instead.
                    if (transaction.GetObject(childId, OpenMode.ForRead) is Entity child && child is not AttributeDefinition)
                    {
                        AddEntity(child, inner, depth + 1);
                    }
                }

                foreach (ObjectId attributeId in reference.AttributeCollection)
                {
                    // Attribute references already sit in the space holding the block reference,
                    // so they use the outer transform, not inner; empty or invisible ones are
                    // ignored.
                    if (transaction.GetObject(attributeId, OpenMode.ForRead) is AttributeReference attribute && !attribute.Invisible && attribute.TextString.Trim().Length > 0)
                    {
                        try
                        {
                            AddCorners(attribute.GeometricExtents, transform);
                        }
                        catch
                        {
                        }
                    }
                }

                // The reference's own GeometricExtents is not used, so hidden or empty parts of
                // the block do not widen the result.
                return;
            }

            // Entities whose extents cannot be computed throw and are skipped.
            try
            {
                AddCorners(entity.GeometricExtents, transform);
            }
            catch
            {
            }
        }

        void AddCorners(Extents3d box, Matrix3d transform)
        {
            // All four corners of each box are transformed, so a rotated block yields the
            // axis-aligned box around its rotated outline; e.g. a 10 by 2 box rotated 90 degrees
            // adds a 2 by 10 area.
            foreach (var corner in new[] { box.MinPoint, new Point3d(box.MaxPoint.X, box.MinPoint.Y, 0), box.MaxPoint, new Point3d(box.MinPoint.X, box.MaxPoint.Y, 0) })
            {
                var point = corner.TransformBy(transform);
                // Extents3d is a struct held in a nullable, so the copy is widened and written
                // back; changing current alone would be lost.
                if (extents is { } current)
                {
                    current.AddPoint(point);
                    extents = current;
                }
                else
                {
                    extents = new Extents3d(point, point);
                }
            }
        }
    }

    /// <summary>Measures the geometric extents of entities.</summary>
    private static Extents3d? GeometricExtentsOf(Transaction transaction, IEnumerable<ObjectId> ids)
    {
        // Unlike GetExtents, this uses each entity's own box, block references included as a
        // whole, and does not skip hidden entities.
        Extents3d? extents = null;
        foreach (var id in ids)
        {
            if (!id.IsErased && transaction.GetObject(id, OpenMode.ForRead) is Entity entity)
            {
                try
                {
                    var box = entity.GeometricExtents;
                    if (extents is { } current)
                    {
                        // current is a copy, so the widened box is written back to extents.
                        current.AddExtents(box);
                        extents = current;
                    }
                    else
                    {
                        extents = box;
                    }
                }
                catch
                {
                }
            }
        }

        return extents;
    }

    /// <summary>Finds the point to the right of the visible model where new content is placed.</summary>
    internal static Point3d? GetNextSheetOrigin(Database database)
    {
        // Every visible entity in model space counts, whatever group it belongs to.
        using var transaction = database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
        Extents3d? extents = null;
        foreach (ObjectId id in space)
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is Entity entity && entity.Visible)
            {
                try
                {
                    var box = entity.GeometricExtents;
                    if (extents is { } current)
                    {
                        current.AddExtents(box);
                        extents = current;
                    }
                    else
                    {
                        extents = box;
                    }
                }
                catch
                {
                }
            }
        }

        transaction.Commit();
        // e.g. model extents (0,0)-(5000,3000) give (15000,0). An empty model gives null, and
        // callers then leave content where draw put it.
        return extents is { } model ? new Point3d(model.MaxPoint.X + Gap, model.MinPoint.Y, 0) : null;
    }

    /// <summary>Finds the bottom left corner of entities.</summary>
    private static Point3d? BottomLeft(Transaction transaction, IEnumerable<ObjectId> ids)
    {
        // This is the same union as GeometricExtentsOf, reduced to its bottom left corner with Z
        // set to 0; it is null when no entity has extents.
        Extents3d? extents = null;
        foreach (var id in ids)
        {
            if (!id.IsErased && transaction.GetObject(id, OpenMode.ForRead) is Entity entity)
            {
                try
                {
                    var box = entity.GeometricExtents;
                    if (extents is { } current)
                    {
                        current.AddExtents(box);
                        extents = current;
                    }
                    else
                    {
                        extents = box;
                    }
                }
                catch
                {
                }
            }
        }

        if (extents is not { } found)
        {
            return null;
        }

        return new Point3d(found.MinPoint.X, found.MinPoint.Y, 0);
    }
}
