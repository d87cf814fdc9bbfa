namespace Elrotia.AcadPlugin.Layout;

/// <summary>AutoCAD commands (global names, as <c>Document.CommandInProgress</c> gives them) that move or place plan symbols.</summary>
internal static class CommandNames
{
    public const string SymbolMove = "MOVE";
    public const string GripMove = "GRIP_STRETCH";
    public const string SymbolPlace = "COPY";
    public const string PlacePlain = "INSERT";
}
