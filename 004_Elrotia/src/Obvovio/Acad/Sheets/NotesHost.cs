namespace Obvovio.Acad.Sheets;

public static class NotesHost { }
