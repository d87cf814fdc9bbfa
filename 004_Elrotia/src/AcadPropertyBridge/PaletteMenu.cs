using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Elrotia.AcadPlugin;
using Obvovio.Acad;

namespace AcadPropertyBridge;

/// <summary>
/// The object menu of the palettes: the commands that the section plug-ins offer for a kind of
/// object (see <see cref="ObjectActions"/>), run on the object the menu was opened for.
/// </summary>
internal static class PaletteMenu
{
    internal sealed record PaletteItem(string Text, string Command, string Icon);

    private const string Owner = "Elrotia";
    private static (Database Db, long Handle)? _pending;

    /// <summary>Tells the object menus the kind of the object selected in the drawing.</summary>
    public static void BuildMenu() => ObjectActions.SetKind(Owner, CurrentKind);

    private static string CurrentKind()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc?.Editor.SelectImplied() is not { Status: PromptStatus.OK } sel || sel.Value.Count != 1) return "";
        return PropertyCommands.DescribeObject(sel.Value.GetObjectIds()[0]);
    }

    public static List<PaletteItem> GetItemsByKind(string kind)
        => ObjectActions.ForKind(kind).Select(i => new PaletteItem(i.Text, i.Command, i.Icon as string ?? "")).ToList();

    /// <summary>Runs a menu command on the object of the given handle (0: none).</summary>
    public static void ExecuteCommand(string command, long handle)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null || string.IsNullOrEmpty(command)) return;
        _pending = handle != 0 ? (doc.Database, handle) : null;
        ObvovioPalette.PendingHandle = handle != 0 ? handle : null;
        doc.SendStringToExecute(command + "\n", true, false, false);
    }

    /// <summary>
    /// The object the menu command was run on and a point on it; without one, the user picks an
    /// object (the core console has nobody to ask).
    /// </summary>
    public static (ObjectId, Point3d)? PickObjectAndPoint(Database db)
    {
        ObjectId id = ObjectId.Null;
        if (_pending is { } p && p.Db == db && db.TryGetObjectId(new Handle(p.Handle), out var pid) && !pid.IsErased) id = pid;
        _pending = null;
        if (id.IsNull && !ElrotiaPlugin.CoreConsole)
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            var res = ed.GetEntity(new PromptEntityOptions("\nВыберите объект: "));
            if (res.Status == PromptStatus.OK) id = res.ObjectId;
        }
        if (id.IsNull) return null;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var at = tr.GetObject(id, OpenMode.ForRead) switch { BlockReference b => b.Position, Curve c => c.StartPoint, _ => Point3d.Origin };
        tr.Commit();
        return (id, at);
    }
}
