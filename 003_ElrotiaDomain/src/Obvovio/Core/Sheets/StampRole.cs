namespace Obvovio.Core.Sheets;

/// <summary>Role of a signature row of the title block.</summary>
public enum StampRole { None, ChiefEngineer, Designer, Checker, NormController, Approver }

/// <summary>Attribute tags of the sheet frame block that the frame reads.</summary>
public static class NbSheetTags
{
    public const string TagTitle = SheetStamps.TagTitle;
    public const string TagNumber = SheetStamps.TagSheet;
    public const string TagDocument = SheetStamps.TagDocument;
    public const string TagFormat = SheetStamps.TagFormat;
}
