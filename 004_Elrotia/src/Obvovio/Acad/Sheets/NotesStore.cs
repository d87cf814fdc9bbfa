using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Obvovio.Core.Sheets;

namespace Obvovio.Acad.Sheets;

/// <summary>
/// The notes chosen for a section, kept in the drawing (an Xrecord of JSON in the named object dictionary):
/// the general-data selection and the sets of the separate note sheets. Without a stored record the section's
/// older project notes are read; without those the phrases that hold by the project's facts are suggested.
/// </summary>
public static class NotesStore
{
    const string NotesPrefix = "OBVOVIO_NOTES_", SheetsPrefix = "OBVOVIO_SNOTES_";

    public sealed class SheetSet
    {
        public int Id { get; set; }
        public string Kind { get; set; } = "";
        public NoteSelection Selection { get; set; } = new();
    }

    public static NoteSelection Selection(Database db, string section, NoteCatalog catalog, NoteFacts facts)
    {
        if (Parse<NoteSelection>(Read(db, NotesPrefix + section) ?? NotesHost.GetLegacyNotes(section, db)) is { } stored) return stored;
        var s = new NoteSelection();
        foreach (NotePhrase p in catalog.Phrases.Where(p => Notes.Holds(p.When, facts))) s.Chosen[p.Id] = null;
        return s;
    }

    public static List<SheetSet> SheetSets(Database db, string section)
        => Parse<List<SheetSet>>(Read(db, SheetsPrefix + section) ?? NotesHost.GetLegacySheetNotes(section, db)) ?? [];

    public static void SaveSheetSets(Database db, string section, List<SheetSet> sets) => Write(db, section, JsonSerializer.Serialize(sets), SheetsPrefix);

    public static void Write(Database db, string section, string json) => Write(db, section, json, NotesPrefix);

    static T? Parse<T>(string? json) where T : class
    {
        try { return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json); }
        catch (JsonException) { return null; }
    }

    static string? Read(Database db, string key)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        string? json = nod.Contains(key) && tr.GetObject(nod.GetAt(key), OpenMode.ForRead) is Xrecord { Data: { } data }
            ? string.Concat(data.AsArray().Select(v => v.Value as string)) : null;
        tr.Commit();
        return json;
    }

    /// <summary>Xrecord strings are short: the JSON is written in pieces of 250 characters.</summary>
    static void Write(Database db, string section, string json, string prefix)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        var data = new ResultBuffer(json.Chunk(250).Select(c => new TypedValue((int)DxfCode.Text, new string(c))).ToArray());
        if (nod.Contains(prefix + section)) ((Xrecord)tr.GetObject(nod.GetAt(prefix + section), OpenMode.ForWrite)).Data = data;
        else
        {
            var record = new Xrecord { Data = data };
            nod.SetAt(prefix + section, record);
            tr.AddNewlyCreatedDBObject(record, true);
        }
        tr.Commit();
    }
}
