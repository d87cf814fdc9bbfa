/*
 * Keeps the view model's single active project in step with the active AutoCAD drawing, whose
 * database carries that project as embedded JSON through ProjectStorage. Attach runs once: it
 * gives the view model its save and open callbacks and subscribes to document-manager events. Each
 * activation calls BindDocument, which first flushes unsaved edits into the previously bound
 * drawing, then loads the new drawing's embedded project or starts a fresh one, and records its
 * database in _bound. Save and close handlers are registered once per database through _hooked,
 * and they act only while their database equals _bound. All state is static and shared, and
 * nothing binds before Attach has set _vm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Elrotia.Data.Serialization;
using Elrotia.WPF;
using Elrotia.WPF.ViewModels;

namespace AcadPropertyBridge;

internal static class DrawingProjectSync
{
    /// <summary>
    /// Set by the first Attach call and null until then. Every handler reads it into a local and
    /// checks it before use.
    /// </summary>
    private static MainViewModel? _vm;
    /// <summary>
    /// Database whose project is currently loaded in the view model. Save and close handlers
    /// compare their own database with this before acting.
    /// </summary>
    private static Database? _bound;
    /// <summary>
    /// Databases that already have save handlers, so HookSaveEvents adds them at most once. Entries
    /// are removed when their document is about to be destroyed.
    /// </summary>
    private static readonly HashSet<Database> _hooked = new();

    internal static Database? Bound => _bound;

    public static void Attach(MainViewModel vm)
    {
        // Later calls are ignored, so the events are never subscribed twice and the first view
        // model stays in charge.
        if (_vm != null) return;
        _vm = vm;
        vm.SaveToHost = SaveActiveDrawing;
        vm.OpenInHost = OpenDrawing;

        DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
        // Drawings that were already open before Attach get their hooks here. Later ones get them
        // through DocumentCreated.
        foreach (Document doc in docs)
            HookSaveEvents(doc);
        docs.DocumentCreated += (_, e) => HookSaveEvents(e.Document);
        docs.DocumentActivated += (_, e) => BindDocument(e.Document);
        docs.DocumentToBeDestroyed += (_, e) =>
        {
            if (e.Document != null) _hooked.Remove(e.Document.Database);
            // Only the bound drawing's closing matters. The project is closed when the document
            // manager holds at most one document; any exception from that is swallowed.
            if (e.Document?.Database != _bound) return;
            _bound = null;
            try
            {
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count <= 1)
                    _vm?.CloseProject(Resources.StringTable.StringAt23());
            }
            catch { }
        };
        // Binds whatever drawing is active at attach time. BindDocument ignores a null document.
        BindDocument(docs.MdiActiveDocument);
    }

    /// <summary>
    /// Only the file part of the document name, e.g. C:\jobs\a.dwg gives a.dwg. It is used as the
    /// host name shown in the view model.
    /// </summary>
    private static string DrawingName(Document doc) => Path.GetFileName(doc.Name);

    /// <summary>
    /// Adds the drawing to the recent list only when a project is active and the drawing is named
    /// and exists on disk. Any exception is swallowed.
    /// </summary>
    private static void TouchRecent(Document doc)
    {
        try
        {
            MainViewModel? vm = _vm;
            if (vm != null && vm.HasActiveProject && doc.IsNamedDrawing && File.Exists(doc.Name))
                vm.TouchRecentDrawing(doc.Name);
        }
        catch { }
    }

    /// <summary>
    /// The path is taken as a drawing when it ends with the string-table suffix, and otherwise as a
    /// project file whose linked drawing is looked up. Returns false when no existing drawing file
    /// results or opening fails.
    /// </summary>
    private static bool OpenDrawing(string path)
    {
        string? drawingPath = null;
        string? projectPath = null;
        if (path.EndsWith(Resources.StringTable.Np(), StringComparison.OrdinalIgnoreCase))
            drawingPath = path;
        else
        {
            projectPath = path;
            // A missing or nonexistent link leaves drawingPath null, so the check below returns
            // false.
            string? linked = ProjectSerializer.Load(path).DrawingPathFor(path);
            if (linked != null && File.Exists(linked))
                drawingPath = linked;
        }
        if (drawingPath == null || !File.Exists(drawingPath)) return false;

        DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
        string fullPath = Path.GetFullPath(drawingPath);
        Document? doc = null;
        foreach (Document open in docs)
        {
            // Comparing against the full path lets a relative or differently cased path find an
            // already open document instead of opening it twice.
            if (string.Equals(open.Name, fullPath, StringComparison.OrdinalIgnoreCase))
            {
                doc = open;
                break;
            }
        }
        if (doc == null)
            doc = docs.Open(fullPath, false);
        if (doc == null) return false;
        if (docs.MdiActiveDocument != doc)
            docs.MdiActiveDocument = doc;
        BindDocument(doc);
        if (_vm == null) return true;

        // The project file is loaded only when the drawing has no embedded project and the view
        // model has no unsaved edits. Otherwise what BindDocument loaded stays, and a status
        // message names the drawing.
        if (!ProjectStorage.HasProject(doc.Database) && !_vm.IsDirty && projectPath != null)
        {
            _vm.OpenProjectFromFile(projectPath);
            _vm.ProjectHostName = DrawingName(doc);
        }
        else if (projectPath != null)
        {
            _vm.StatusText = Resources.StringTable.NQ() + DrawingName(doc) + Resources.StringTable.Nq();
        }
        TouchRecent(doc);
        return true;
    }

    /// <summary>
    /// Each handler checks db == _bound when it fires, so hooks on drawings that are not bound stay
    /// inert until that drawing is bound.
    /// </summary>
    internal static void HookSaveEvents(Document doc)
    {
        if (doc == null || !_hooked.Add(doc.Database)) return;
        Database db = doc.Database;
        // Writing in BeginSave puts the project into the database before the file is written, so
        // the saved drawing contains it. Errors are only logged and do not stop the save.
        db.BeginSave += (_, _) =>
        {
            if (db != _bound) return;
            MainViewModel? vm = _vm;
            if (vm == null || !vm.HasActiveProject || !vm.IsDirty) return;
            try
            {
                ProjectStorage.SaveProjectJson(db, vm.BuildProjectJson());
                vm.MarkSavedToHost(DrawingName(doc));
            }
            catch (Exception ex)
            {
                Dbg.Error(Resources.StringTable.aSZ(), ex);
            }
        };
        db.SaveComplete += (_, _) =>
        {
            if (db == _bound) TouchRecent(doc);
        };
        // Closing the bound drawing gives a last chance to embed unsaved project edits.
        doc.BeginDocumentClose += (_, _) =>
        {
            if (db == _bound) SaveIfDirty(doc);
        };
    }

    /// <summary>
    /// Writes under a document lock and does not call MarkSavedToHost, so the view model still
    /// reports itself dirty afterwards.
    /// </summary>
    private static void SaveIfDirty(Document doc)
    {
        MainViewModel? vm = _vm;
        if (vm == null || !vm.HasActiveProject || !vm.IsDirty || doc.Database != _bound) return;
        try
        {
            using (doc.LockDocument())
                ProjectStorage.SaveProjectJson(doc.Database, vm.BuildProjectJson());
        }
        catch (Exception ex)
        {
            Dbg.Error(Resources.StringTable.NR(), ex);
        }
    }

    public static void BindDocument(Document? doc)
    {
        // No-op when this database is already bound, so repeated activations of the same drawing
        // do not reload it.
        if (_vm == null || doc == null || doc.Database == _bound) return;

        if (_bound != null)
        {
            // Only the database is stored, so the previous document is found by scanning the open
            // documents.
            foreach (Document open in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {
                if (open.Database == _bound)
                {
                    SaveIfDirty(open);
                    break;
                }
            }
        }

        string name = DrawingName(doc);
        string? json = null;
        // On a read failure the drawing is unbound and the project is closed, rather than leaving
        // the previous drawing's project shown under this one.
        try { json = ProjectStorage.LoadProjectJson(doc.Database); }
        catch (Exception ex)
        {
            Dbg.Error(Resources.StringTable.Nr(), ex);
            _bound = null;
            _vm.CloseProject(name);
            return;
        }

        if (json != null)
        {
            try
            {
                _vm.LoadProjectFromJson(json, name);
                _bound = doc.Database;
                TouchRecent(doc);
            }
            catch (Exception ex)
            {
                Dbg.Error(Resources.StringTable.NS(), ex);
                // Parse failures are also echoed to this drawing's command line with the exception
                // message.
                doc.Editor.WriteMessage(Resources.StringTable.Ns() + name + Resources.StringTable.NT() + ex.Message + "\n");
                _vm.CloseProject(name);
                _bound = null;
                return;
            }
        }
        else
        {
            // A drawing without an embedded project starts a fresh one. A failure here is only
            // logged, and binding still goes ahead.
            try { _vm.StartForDrawing(name); }
            catch (Exception ex) { Dbg.Error(Resources.StringTable.Nt(), ex); }
        }

        // Reached after a successful load or a fresh start. Sheet and plan hooks are refreshed for
        // the newly bound database.
        _bound = doc.Database;
        SheetHooks.PushProjectCard(doc.Database);
        SheetHooks.RefreshFacts(doc.Database);
        DocumentWatcher.RefreshPlanStatus(doc);
    }

    /// <summary>
    /// Used as the view model's save callback. It binds the active drawing if needed, writes the
    /// project under a lock, marks it saved, then queues a string-table command in that document.
    /// </summary>
    private static bool SaveActiveDrawing()
    {
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (_vm == null || doc == null) return false;
        if (doc.Database != _bound)
            BindDocument(doc);
        // BindDocument leaves _bound unchanged when loading fails, so nothing is saved then.
        if (doc.Database != _bound) return false;
        try
        {
            using (doc.LockDocument())
                ProjectStorage.SaveProjectJson(doc.Database, _vm.BuildProjectJson());
            _vm.MarkSavedToHost(DrawingName(doc));
            doc.SendStringToExecute(Resources.StringTable.NU(), true, false, false);
            return true;
        }
        catch (Exception ex)
        {
            Dbg.Error(Resources.StringTable.Nu(), ex);
            return false;
        }
    }
}
