using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Obvovio.Core.Sheets;

namespace Obvovio.Acad.Sheets;

/// <summary>
/// Sections register here where the facts of their general notes and their technical indicators
/// come from; the general-data sheets read them per section and drawing.
/// </summary>
public static class NotesHost
{
    private sealed record Source(Func<Database, Dictionary<string, string>> Subs, Func<Database, List<string>> Flags,
        Func<Database, List<string[]>?> Tep, Func<Database, string?> LegacyNotes, Func<Database, string?> LegacySheetNotes);

    private static readonly Dictionary<string, Source> Sources = new(StringComparer.Ordinal);

    public static void Register(string section, Func<Database, Dictionary<string, string>> subs, Func<Database, List<string>> flags,
        Func<Database, List<string[]>?> tep, Func<Database, string?> legacyNotes, Func<Database, string?> legacySheetNotes)
        => Sources[section] = new Source(subs, flags, tep, legacyNotes, legacySheetNotes);

    public static bool Has(string section) => Sources.ContainsKey(section);

    /// <summary>The substitutions and flags the notes of a section are chosen and filled by (empty for an unknown section).</summary>
    public static NoteFacts GetNoteFacts(string section, Database db)
        => Sources.TryGetValue(section, out var s)
            ? new NoteFacts(s.Subs(db), s.Flags(db))
            : new NoteFacts(new Dictionary<string, string>(), new List<string>());

    /// <summary>The technical indicators of a section (null when it has none).</summary>
    public static TepData? GetTepData(string section, Database db)
        => Sources.TryGetValue(section, out var s) && s.Tep(db) is { } raw ? TepData.From(raw) : null;

    /// <summary>The section's older notes (JSON of a selection, and of the note-sheet sets); null when it has none.</summary>
    public static string? GetLegacyNotes(string section, Database db) => Sources.TryGetValue(section, out var s) ? s.LegacyNotes(db) : null;
    public static string? GetLegacySheetNotes(string section, Database db) => Sources.TryGetValue(section, out var s) ? s.LegacySheetNotes(db) : null;
}
