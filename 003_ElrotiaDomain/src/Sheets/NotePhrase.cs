namespace Elrotia.Domain.Sheets;

using System.Collections.Generic;

/// <summary>
/// Фраза примечаний: тема, текст, ссылки и условие включения.
/// </summary>
public sealed record NotePhrase(
    string Id,
    string Topic,
    string Text,
    IReadOnlyList<string> Refs,
    NoteWhen When = NoteWhen.Always);
