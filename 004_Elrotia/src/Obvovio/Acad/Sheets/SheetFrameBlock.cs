namespace Obvovio.Acad.Sheets;

public static class SheetFrameBlock { }
