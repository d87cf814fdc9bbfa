using System.Text.Json;
using System.Text.RegularExpressions;
using El = Elrotia.Domain.Sheets;

namespace Obvovio.Core.Sheets;

/// <summary>A phrase of a section's notes; <see cref="When"/> is "" (always) or flags joined by '&amp;', '!' negating one.</summary>
public sealed record NotePhrase(string Id, string Topic, string Text, IReadOnlyList<string> Refs, string When);

/// <summary>A phrase of the user's own.</summary>
public sealed class CustomNote
{
    public string Topic { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>Chosen phrases (null — the catalogue text), the user's own and the declined ones.</summary>
public sealed class NoteSelection
{
    public Dictionary<string, string?> Chosen { get; set; } = new();
    public List<CustomNote> Custom { get; set; } = [];
    public List<string> Declined { get; set; } = [];

    public string ToJson() => JsonSerializer.Serialize(this);
}

/// <summary>What a section knows of its project: values for <c>{key}</c> and the flags that hold.</summary>
public sealed record NoteFacts(IReadOnlyDictionary<string, string> Subs, IReadOnlyCollection<string> Flags);

/// <summary>The notes catalogue of a section: general-data phrases by topic and sheet-note phrases by sheet kind.</summary>
public sealed class NoteCatalog
{
    public string Section { get; init; } = "";
    public IReadOnlyList<string> Topics { get; init; } = [];
    public List<NotePhrase> Phrases { get; init; } = [];
    public IReadOnlyList<string> SheetKinds { get; init; } = [];
    internal List<NotePhrase> SheetLibrary { get; init; } = [];
    /// <summary>Substitution keys with what they hold.</summary>
    public IReadOnlyDictionary<string, string> Subs { get; init; } = new Dictionary<string, string>();

    /// <summary>The electrical notes library for a section title; null without a title.</summary>
    public static NoteCatalog? For(string title) => string.IsNullOrWhiteSpace(title) ? null : new NoteCatalog
    {
        Section = title,
        Topics = El.GeneralNotes.Topics,
        Phrases = El.GeneralNotes.Library.Select(Of).ToList(),
        SheetKinds = El.SheetNotes.Kinds,
        SheetLibrary = El.SheetNotes.Library.Select(Of).ToList(),
        Subs = new Dictionary<string, string>
        {
            ["$Cat"] = "категория надёжности", ["$Voltage"] = "напряжение сети", ["$Earthing"] = "система заземления",
            ["$Cable"] = "марки кабелей", ["$SockH"] = "высота розеток", ["$SwitchH"] = "высота выключателей",
            ["$PanelH"] = "высота щитов", ["$Panels"] = "щиты", ["$Power"] = "расчётная мощность, кВт",
            ["$Rcd"] = "ток УЗО, мА", ["$Lighting"] = "норма освещённости",
        },
    };

    static NotePhrase Of(El.NotePhrase p) => new(p.Id, p.Topic, p.Text, p.Refs, p.When == El.NoteWhen.Always ? "" : p.When.ToString());
}

/// <summary>Suggesting, composing and writing out the notes of a catalogue.</summary>
public static class Notes
{
    public static bool Holds(string when, NoteFacts facts) => (when ?? "")
        .Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .All(t => t.StartsWith('!') ? !facts.Flags.Contains(t[1..].Trim()) : facts.Flags.Contains(t));

    static string Fill(string text, NoteFacts facts) =>
        Regex.Replace(text, "{([^}]*)}", m => facts.Subs.TryGetValue(m.Groups[1].Value.Trim(), out var v) ? v : m.Value);

    /// <summary>Blocks by topic: chosen phrases in catalogue order, then the user's own; empty topics are left out.</summary>
    public static List<(string Title, List<string> Lines)> Compose(NoteCatalog catalog, NoteSelection s, NoteFacts facts)
    {
        var res = new List<(string, List<string>)>();
        foreach (var topic in catalog.Topics.Concat(s.Custom.Select(c => c.Topic)).Distinct())
        {
            var lines = catalog.Phrases.Where(p => p.Topic == topic && s.Chosen.ContainsKey(p.Id)).Select(p => Fill(s.Chosen[p.Id] ?? p.Text, facts))
                .Concat(s.Custom.Where(c => c.Topic == topic && !string.IsNullOrWhiteSpace(c.Text)).Select(c => Fill(c.Text.Trim(), facts))).ToList();
            if (lines.Count > 0) res.Add((topic, lines));
        }
        return res;
    }

    public static string ToMText(List<(string Title, List<string> Lines)> composed) => El.GeneralNotes.ToMText(composed);

    /// <summary>Referenced documents of the chosen phrases with their titles.</summary>
    public static List<KeyValuePair<string, string>> References(NoteCatalog catalog, NoteSelection s) => catalog.Phrases
        .Where(p => s.Chosen.ContainsKey(p.Id)).SelectMany(p => p.Refs).Where(r => r.Length > 0).Distinct()
        .Select(r => new KeyValuePair<string, string>(r, El.NormTitles.Of(r))).ToList();

    public static List<NotePhrase> SheetPhrases(NoteCatalog catalog, string kind) => catalog.SheetLibrary.Where(p => p.Topic == kind).ToList();

    public static NoteSelection SheetSuggest(NoteCatalog catalog, string kind, NoteFacts facts)
    {
        var s = new NoteSelection();
        foreach (var p in SheetPhrases(catalog, kind).Where(p => Holds(p.When, facts))) s.Chosen[p.Id] = null;
        return s;
    }

    public static List<string> SheetCompose(NoteCatalog catalog, string kind, NoteSelection s, NoteFacts facts) =>
        SheetPhrases(catalog, kind).Where(p => s.Chosen.ContainsKey(p.Id)).Select(p => Fill(s.Chosen[p.Id] ?? p.Text, facts))
            .Concat(s.Custom.Where(c => !string.IsNullOrWhiteSpace(c.Text)).Select(c => Fill(c.Text.Trim(), facts))).ToList();

    public static string SheetToMText(List<string> lines) => El.SheetNotes.ToMText(lines);
}
