/*
 * Keeps a project card for each drawing as an Xrecord of string key/value pairs in the named
 * objects dictionary, and registers a command that edits it. Reading prefers the current key and
 * falls back to the legacy one. When neither exists, the fields are assembled from section cards
 * and from stamps on frames already in the drawing. Writing merges the new values over the stored
 * ones, moves a legacy record to the current key, replaces the record data, then publishes the
 * card and calls every subscriber.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Obvovio.Core.Sheets;
using Obvovio.Ui;
using System.Windows;
using Exception = System.Exception;

namespace Obvovio.Acad.Sheets;

public static class ProjectCard {
    /// <summary>Карточка проекта внутри рисунка: Xrecord в NOD.</summary>
    public const string Key = "OBVOVIO_PROJECT_CARD";
    /// <summary>
    /// Only read as a fallback; each Set removes it through FreeLegacyKey.
    /// </summary>
    public const string LegacyKey = "OBVOVIO_PROJECT";
    public const string Command = "OBVOVIO_PROJECT";

    /// <summary>Ключ списка подписчиков в данных AppDomain.</summary>
    private const string Slot = "OBVOVIO.ProjectCard.Listeners.v1";

    /// <summary>
    /// The list lives in AppDomain data rather than a static field, so every reader of the same
    /// slot shares one list; it is created lazily, and callers take the lock on typeof(AppDomain)
    /// around it.
    /// </summary>
    private static List<Action<Database>> Listeners {
        get {
            if (AppDomain.CurrentDomain.GetData(Slot) is List<Action<Database>> existing) return existing;
            List<Action<Database>> created = new();
            AppDomain.CurrentDomain.SetData(Slot, created);
            return created;
        }
    }

    /// <summary>Читает только стабильную карточку, а не известные ключи листовок и альбома.</summary>
    public static Dictionary<string, string>? Stored(Database db) {
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        // A read-only open-close transaction is enough here; nothing is modified.
        DBDictionary named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        // The current key wins; the legacy record is consulted only when the current one is
        // absent.
        Xrecord? rec = Record(tr, named, Key) ?? Record(tr, named, LegacyKey);
        if (rec is null) return null;
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        if (rec.Data is not null) {
            TypedValue[] values = rec.Data.AsArray();
            // Items are taken in key/value pairs, and an odd trailing item is skipped: with 5
            // items, pairs (0,1) and (2,3) are read and index 4 is ignored. Non-string values
            // become "", and a repeated key (case-insensitive) keeps its last value.
            for (int i = 0; i + 1 < values.Length; i += 2)
                result[values[i].Value as string ?? ""] = values[i + 1].Value as string ?? "";
        }
        tr.Commit();
        return result;
    }

    private static Xrecord? Record(Transaction tr, DBDictionary named, string key, OpenMode mode = OpenMode.ForRead)
        => named.Contains(key) ? tr.GetObject(named.GetAt(key), mode) as Xrecord : null;

    /// <summary>Освобождает старое имя ключа в открытом месте записи стабильной карточки.</summary>
    public static void FreeLegacyKey(Transaction tr, DBDictionary nod) {
        // The caller must have the dictionary open for write. If the current key already exists,
        // the legacy data is discarded rather than merged.
        Xrecord? old = Record(tr, nod, LegacyKey, OpenMode.ForWrite);
        if (old is null) return;
        if (!nod.Contains(Key)) {
            Xrecord copy = new() { Data = old.Data };
            nod.SetAt(Key, copy);
            tr.AddNewlyCreatedDBObject(copy, true);
        }
        nod.Remove(LegacyKey);
        old.Erase();
    }

    /// <summary>
    /// Never throws: on any failure it reports the error and returns an empty case-insensitive
    /// dictionary.
    /// </summary>
    public static Dictionary<string, string> Get(Database db) {
        try {
            Dictionary<string, string>? stored = Stored(db);
            return stored ?? ReadFields(db, out _, out _);
        } catch (Exception ex) {
            SheetHost.ReportError(Resources.StringTable.CachedString582(), ex);
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Сохраняет поля в карточку рисунка и оповещает подписчиков.</summary>
    public static void Set(Database db, IReadOnlyDictionary<string, string> fields) {
        // Keys absent from fields keep their stored values, and no key is ever removed. With no
        // stored card, the first save also persists all derived fields. Values are trimmed, and
        // null becomes "".
        Dictionary<string, string> now = Stored(db) ?? ReadFields(db, out _, out _);
        foreach (KeyValuePair<string, string> pair in fields) now[pair.Key] = (pair.Value ?? "").Trim();
        using (Transaction tr = db.TransactionManager.StartTransaction()) {
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            // Runs before the lookup, so a legacy card is first moved under Key and then
            // overwritten below.
            FreeLegacyKey(tr, nod);
            Xrecord? rec = Record(tr, nod, Key, OpenMode.ForWrite);
            if (rec is null) {
                rec = new Xrecord();
                nod.SetAt(Key, rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
            // The whole record is replaced by the flattened pairs, each stored as a text item.
            ResultBuffer buffer = new();
            foreach (KeyValuePair<string, string> pair in now) {
                buffer.Add(new TypedValue((int)DxfCode.Text, pair.Key));
                buffer.Add(new TypedValue((int)DxfCode.Text, pair.Value ?? ""));
            }
            rec.Data = buffer;
            tr.Commit();
        }
        // Notification happens only after the commit, so listeners see the written card.
        SheetHost.PublishCard(db, now);
        List<Action<Database>> listeners;
        // A snapshot is taken under the lock so a listener that subscribes during its callback
        // does not alter the list being enumerated. A throwing listener is reported without
        // stopping the others.
        lock (typeof(AppDomain)) listeners = new List<Action<Database>>(Listeners);
        foreach (Action<Database> listener in listeners) {
            try {
                listener(db);
            } catch (Exception ex) {
                SheetHost.ReportError(Resources.StringTable.CachedString583(), ex);
            }
        }
    }

    /// <summary>Подписчик вызывается каждый раз после фактической записи карточки проекта.</summary>
    public static void Subscribe(Action<Database> listener) {
        // There is no duplicate check; a delegate subscribed twice is called twice.
        lock (typeof(AppDomain)) Listeners.Add(listener);
    }

    /// <summary>Поля из метаданных и штампов уже нанесённых листов; сводка перечисляет источники,
    /// в которых есть заполненные значения.</summary>
    internal static Dictionary<string, string> ReadFields(Database b, out List<ProjectConflict> conflicts, out string summary) {
        List<KeyValuePair<string, IReadOnlyDictionary<string, string>>> sources = new();
        // Each section card is a source named by its file. Stamps from scanned frames are added as
        // one more source only when at least one frame exists; a scan failure is reported and that
        // source is skipped.
        foreach ((string file, Dictionary<string, string> meta) in SheetHost.GetSectionCards(b)) sources.Add(new(file, meta));
        try {
            List<SheetFrame> frames = SheetDrawing.Scan(b).Select(f => f.Frame).ToList();
            if (frames.Count > 0)
                sources.Add(new(Resources.StringTable.CachedString585(), StampFields.ToDict(SheetStamps.Read(frames))));
        } catch (Exception ex) { SheetHost.ReportError(Resources.StringTable.CachedString586(), ex); }

        Dictionary<string, string> merged = ProjectFields.Merge(sources, out conflicts);
        // Only sources with at least one non-blank value are named in the summary; with none, a
        // fixed text is used instead.
        List<string> clashing = sources
            .Where(s => s.Value is not null && s.Value.Values.Any(v => !string.IsNullOrWhiteSpace(v)))
            .Select(s => s.Key).ToList();
        summary = clashing.Count > 0
            ? Resources.StringTable.CachedString588() + string.Join(", ", clashing) + Resources.StringTable.StringAt196()
            : Resources.StringTable.CachedString587();
        return merged;
    }

    public static bool Edit(Database db) {
        Dictionary<string, string>? stored = Stored(db);
        List<ProjectConflict> conflicts = new();
        string summary = "";
        Dictionary<string, string> existing;
        if (stored is not null) {
            existing = stored;
            // For a stored card, only the known field keys it lacks are filled from derived data,
            // and stored values are kept. Conflicts and the summary are computed only when nothing
            // is stored.
            if (ProjectFields.All.Any(f => !stored.ContainsKey(f.Key))) {
                Dictionary<string, string> loaded = ReadFields(db, out _, out _);
                foreach (ProjectField field in ProjectFields.All)
                    if (!stored.ContainsKey(field.Key)) existing[field.Key] = ProjectFields.Value(loaded, field.Key);
            }
        } else {
            existing = ReadFields(db, out conflicts, out summary);
        }
        ProjectWindow editor = new(existing, conflicts, ProjectFields.People(SheetHost.DataFolder), summary);
        // A null or false dialog result counts as cancel, and nothing is written.
        if (Ask.ShowModal(editor) != true) return false;
        Dictionary<string, string> now = editor.Values;
        Set(db, now);
        // Saving the people list happens after the card is written; if it fails, the error is
        // reported and the card write stands.
        try {
            ProjectFields.SavePeople(SheetHost.DataFolder, ProjectFields.All.Where(f => f.Person)
                .Select(f => ProjectFields.Value(now, f.Key)), editor.Forgotten);
        } catch (Exception ex) { SheetHost.ReportError(Resources.StringTable.CachedString589(), ex); }
        return true;
    }

    /// <summary>Регистрирует команду карточки проекта один раз на домен.</summary>
    public static void Start() {
        // The marker is set before registration, so a failed registration is not retried within
        // the same domain.
        lock (typeof(AppDomain)) {
            if (AppDomain.CurrentDomain.GetData(Resources.StringTable.CachedString590()) is not null) return;
            AppDomain.CurrentDomain.SetData(Resources.StringTable.CachedString590(), Resources.StringTable.StringAt6());
        }
        try {
            Utils.AddCommand(Resources.StringTable.StringAt316(), Command, Command, CommandFlags.Modal, CommandAction);
        } catch (Exception ex) { SheetHost.ReportError(Resources.StringTable.CachedString591(), ex); }
    }

    /// <summary>
    /// Does nothing without an active document; errors are logged and shown to the user with the
    /// exception message.
    /// </summary>
    private static void CommandAction() {
        try {
            Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is not null) Edit(document.Database);
        } catch (Exception ex) {
            SheetHost.ReportError(Resources.StringTable.CommandErrorLog(), ex);
            Ask.Info(Resources.StringTable.StringAt115(), Resources.StringTable.CommandErrorPrefix() + ex.Message);
        }
    }
}
