namespace Elrotia.AcadPlugin;

/// <summary>Small helpers over the active AutoCAD document.</summary>
internal static class AcadHelpers
{
    /// <summary>Writes a message to the command line of the active document, if there is one.</summary>
    public static void Write(string message) =>
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(message);
}
