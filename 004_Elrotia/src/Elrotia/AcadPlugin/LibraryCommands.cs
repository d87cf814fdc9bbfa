/*
 * Inserts library components into the active drawing and saves selected objects as new component
 * drawings in a group folder. Both commands take their input from the static Pending fields, or
 * from environment variables when those are null, and clear the fields at once so a value serves
 * one run only. Insert reads the component DWG into a separate database, gathers its model-space
 * ids and hands a clone action to BlockInserter, with or without a target point. Add collects a
 * selection and a name, takes the lower-left corner of the selection's extents as the base point,
 * WBLOCKs the objects to a file and refreshes the palette.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Elrotia.WPF;
using Elrotia.WPF.Views;
using Elrotia.Data;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.WPF.ViewModels;
using AcadPropertyBridge;
using App.Transactions;
using Resources;

namespace Elrotia.AcadPlugin;

/// <summary>Команды библиотеки: ElrotiaLib.dwg — папка компонентов, её подпапки —
/// группы. Вставка получает файл и точку из палитры, в консоли ядра — из переменных
/// окружения.</summary>
public class LibraryCommands
{
    /// <summary>База библиотеки: рядом с dll, уровнем выше или в каталоге ELROTIA
    /// на одном из верхних уровней.</summary>
    internal static string FindLibraryPath()
    {
        // When the assembly location gives no directory, a value from StringTable is used as the
        // starting folder instead.
        string dllDir = Path.GetDirectoryName(typeof(LibraryCommands).Assembly.Location)
                       ?? StringTable.StringAt196();
        // The dll folder is checked first, then its parent; Directory.Exists means ElrotiaLib.dwg
        // is matched only as a folder, not as a file.
        foreach (string d in new[] { dllDir, Directory.GetParent(dllDir)?.FullName })
            if (d != null && Directory.Exists(Path.Combine(d, "ElrotiaLib.dwg")))
                return Path.Combine(d, "ElrotiaLib.dwg");
        var dir = new DirectoryInfo(dllDir);
        // up = 0 is the dll folder itself, so at most the folder and seven ancestors are tried,
        // fewer if the root is reached; e.g. from C:\a\bin it tries C:\a\bin\ELROTIA,
        // C:\a\ELROTIA, C:\ELROTIA.
        for (int up = 0; up < 8 && dir != null; up++, dir = dir.Parent)
        {
            string db = Path.Combine(dir.FullName, "ELROTIA", "ElrotiaLib.dwg");
            if (Directory.Exists(db)) return db;
        }
        // Callers get null when no candidate exists.
        return null;
    }

    /// <summary>
    /// Read and cleared by Insert; when non-null it takes precedence over ELROTIA_LIB_INSERT.
    /// </summary>
    internal static string PendingFile;
    internal static string PendingGroupDir;                      // EL_LIB_ADD
    internal static Point3d? PendingPoint;                       // выбранная точка вставки

    /// <summary>Палитра на вкладке библиотеки.</summary>
    [CommandMethod("EL_LIB")]
    public void Show() => ObvovioPalette.ShowTab(ObvovioTab.Library);

    /// <summary>Вставка компонента AutoCAD'ом из WBLOCK-файла.</summary>
    [CommandMethod("EL_LIB_INSERT")]
    public void Insert()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;

        string path = PendingFile ?? Environment.GetEnvironmentVariable("ELROTIA_LIB_INSERT");
        Point3d? pt = PendingPoint;
        // The environment point is read only in the core console and only when no point is
        // pending; it must be "x;y" in invariant culture, e.g. "12.5;-3" gives (12.5, -3, 0), and
        // any other form leaves pt null.
        if (pt == null &&
            ElrotiaPlugin.CoreConsole &&
            Environment.GetEnvironmentVariable("ELROTIA_LIB_INSERT_POINT") is string p &&
            p.Split(';') is { Length: 2 } xy &&
            double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
            double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
            pt = new Point3d(x, y, 0);
        // Cleared before the file check, so a failed run does not pass its file or point on to the
        // next one.
        PendingFile = null;
        PendingPoint = null;

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            ed.WriteMessage("\nEL_LIB_INSERT: не задан файл компонента.");
            return;
        }

        string name = Path.GetFileNameWithoutExtension(path);
        Log(path, pt == null ? "открытие (метод app, без транзакции)" : "открытие (WBLOCK)");

        try
        {
            // No default drawing and no document: the source is only a container to clone from.
            using var src = new Database(false, true);
            src.ReadDwgFile(path, FileShare.Read, true, null);
            // CloseInput(true) loads the whole file and releases it before cloning.
            src.CloseInput(true);

            // Все верхнеуровневые объекты пространства модели.
            var ids = new ObjectIdCollection();
            using (var tx = src.TransactionManager.StartOpenCloseTransaction())
            using (TransactionScopes.CreateCommitScope(tx))
            {
                var ms = (BlockTableRecord)tx.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(src), OpenMode.ForRead);
                // Only the direct entries of model space are collected; block definitions they use
                // come along during the wblock clone.
                foreach (ObjectId id in ms) ids.Add(id);
                tx.Commit();
            }

            Log(path, "WBLOCK: v" + src.OriginalFileVersion + ", объектов " + ids.Count);
            if (ids.Count == 0)
            {
                ed.WriteMessage("\nЭлемент \"" + name + "\": пустой файл, вставлять нечего.");
                return;
            }

            bool ok;
            // A null point selects HasEntitiesAfterAction, otherwise MoveEntitiesTo receives the
            // point; in both cases BlockInserter runs CloneIntoBlock itself.
            using (LeaderLayout.BeginApplying()) ok = pt == null
                ? BlockInserter.HasEntitiesAfterAction(doc, CloneIntoBlock)
                : BlockInserter.MoveEntitiesTo(doc, CloneIntoBlock, pt.Value);

            Log(path, ok ? "вставлен успешно" : "провалился");

            if (!ok)
                ed.WriteMessage("\nЭлемент \"" + name +
                                "\": не удалось перенести в чертёж (WblockCloneObjects). Подробности — EL_LOG.");
            else
                ed.WriteMessage("\nЭлемент \"" + name + "\" вставлен (" + ids.Count +
                                " объектов).");
            Log(path, StringTable.vd());

            // Captures src, ids and db, so it has to run while src is still open; src is disposed
            // only at the end of the try block.
            void CloneIntoBlock()
            {
                var map = new IdMapping();
                // With DuplicateRecordCloning.Ignore, records such as layers or block definitions
                // that already exist in the target keep their target definitions.
                src.WblockCloneObjects(ids, SymbolUtilityServices.GetBlockModelSpaceId(db), map,
                    DuplicateRecordCloning.Ignore, false);
                // Only pairs marked IsCloned are counted, so this number can differ from
                // ids.Count.
                Log(path, "Wblock: скопировано объектов " + map.Cast<IdPair>().Count(x => x.IsCloned));
            }
        }
        catch (System.Exception ex)
        {
            Log(path, "ИСКЛЮЧЕНИЕ: " + ex.Message);
            Dbg.Error("EL_LIB_INSERT: " + path, ex);
            ed.WriteMessage("\nЭлемент \"" + name + "\": ошибка вставки — " + ex.Message + ".");
        }
    }

    /// <summary>«+ Группа»: выделенные объекты сохраняются в папку группы —
    /// WBLOCK в файл под введённым именем, палитра перечитывает библиотеку.
    /// Без выделения — сначала просит выбрать.</summary>
    [CommandMethod("EL_LIB_ADD", CommandFlags.UsePickSet)]
    public void Add()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        bool core = ElrotiaPlugin.CoreConsole;
        // Cleared right away, like the insert fields, even when the run stops early.
        string groupDir = PendingGroupDir ?? Environment.GetEnvironmentVariable("ELROTIA_LIB_GROUP");
        PendingGroupDir = null;
        if (string.IsNullOrWhiteSpace(groupDir))
        {
            ed.WriteMessage("\nEL_LIB_ADD: не задана папка группы.");
            return;
        }

        PromptSelectionResult sel = core
            ? ed.SelectAll()                                     // консоль без окна выделения — чертёж целиком
            : ed.SelectImplied();                                // текущее выделение, иначе спросит
        // If nothing is implied or selected, a prompt is shown with the palettes suppressed;
        // cancelling or an empty selection ends the command silently.
        if (sel.Status != PromptStatus.OK || sel.Value.Count == 0)
        {
            using (PaletteCommands.SuppressPalettes())
                sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nВыберите элемент(ы) для добавления в библиотеку: " });
            if (sel.Status != PromptStatus.OK || sel.Value.Count == 0) return;
        }
        var ids = new ObjectIdCollection(sel.Value.GetObjectIds());

        string name;
        // The validator rejects any name for which LibraryStore.SafeName returns null; a cancelled
        // dialog yields null and stops at the check below.
        if (!core)
            name = Ask.Text("Добавление компонента", "Имя компонента (" + ids.Count + StringTable.vi()
                           + Path.GetFileName(groupDir) + StringTable.vJ(), "",
                           v => LibraryStore.SafeName(v) != null ? null : "Имя содержит недопустимые для файла символы.");
        else name = StringTable.vj();                            // консоль — имя по умолчанию

        if (name == null) return;
        try
        {
            Point3d basePt;
            using (var tx = db.TransactionManager.StartOpenCloseTransaction())
            using (TransactionScopes.CreateCommitScope(tx))
            {
                // Extents of all selected entities are merged; entities whose GeometricExtents
                // throws are skipped.
                Extents3d? ext = null;
                foreach (ObjectId id in ids)
                {
                    var e = tx.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    try { Extents3d x = e.GeometricExtents; if (ext == null) ext = x; else { var a = ext.Value; a.AddExtents(x); ext = a; } }
                    catch { }
                }
                tx.Commit();
                // Example: merged extents (10,5)-(40,20) give base point (10,5,0); with no
                // measurable entity the origin is used.
                basePt = ext != null
                    ? new Point3d(ext.Value.MinPoint.X, ext.Value.MinPoint.Y, 0)
                    : Point3d.Origin;
            }

            Directory.CreateDirectory(groupDir);
            string output = LibraryStore.FreePath(groupDir, name);
            using (Database w = db.Wblock(ids, basePt))
                w.SaveAs(output, DwgVersion.Current);
            // The reported name comes from the path returned by FreePath, not from the text the
            // user typed.
            ed.WriteMessage("\nЭлемент \"" + Path.GetFileNameWithoutExtension(output)
                            + "\" добавлен в библиотеку (" + Path.GetFileName(groupDir)
                            + ", " + ids.Count + " объектов).");
            // Skipped in the core console, where there is no palette to refresh.
            if (!core) RefreshLibrary(output);
        }
        catch (System.Exception ex)
        {
            Dbg.Error("EL_LIB_ADD: " + groupDir, ex);
            ed.WriteMessage("\nEL_LIB_ADD: ошибка — " + ex.Message + ".");
        }
    }

    /// <summary>Перечитывает вкладку библиотеки после сохранения нового элемента.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RefreshLibrary(string output)
    {
        // Does nothing when no palette view model exists; refresh errors are ignored so they
        // cannot turn a saved component into a reported failure.
        try { ObvovioPalette.Vm?.Library.Refresh(); } catch { }
    }

    /// <summary>Строка журнала вставки: имя файла компонента и сообщение.</summary>
    private static void Log(string path, string msg)
        => DragDropHelper.AppendLog("[EL_LIB_INSERT] " + Path.GetFileName(path) + ": " + msg);
}
