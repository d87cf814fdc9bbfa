// Stand-in for Autodesk.AutoCAD.ApplicationServices (core part, AutoCAD .NET API): documents, the document manager, system variables, Idle; plus Internal.Utils.
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
[assembly: InternalsVisibleTo("accoreconsole")]
[assembly: InternalsVisibleTo("acmgd")]
namespace Autodesk.AutoCAD.ApplicationServices;

public enum DocumentLockMode { NotLocked = 0, Write = 1, AutoWrite = 16 }

public sealed class DocumentLock : IDisposable
{
    private readonly Document _doc; private readonly DocumentLockMode _prev; private bool _done;
    internal DocumentLock(Document doc, DocumentLockMode mode, string command)
    {
        _doc = doc; _prev = doc.Mode;
        // The result of RaiseLock is not used, so a veto from a DocumentLockModeChanged handler
        // does not stop the mode change here, unlike in AutoCAD.
        doc.Manager.RaiseLock(doc, command ?? "", _prev, mode);
        doc.Mode = mode;
    }
    public void Dispose() { if (_done) return; _done = true; _doc.Mode = _prev; }
}

public sealed class CommandEventArgs : EventArgs
{
    internal CommandEventArgs(string name) { GlobalCommandName = name; }
    public string GlobalCommandName { get; }
}
public delegate void CommandEventHandler(object sender, CommandEventArgs e);
public sealed class DocumentBeginCloseEventArgs : EventArgs
{
    internal bool Vetoed;
    public void Veto() => Vetoed = true;
}
public delegate void DocumentBeginCloseEventHandler(object sender, DocumentBeginCloseEventArgs e);

public sealed class Document : DisposableWrapper
{
    internal readonly DocumentCollection Manager;
    internal DocumentLockMode Mode = DocumentLockMode.NotLocked;
    internal bool CommandInProgressFlag;
    internal string Command = "";
    /// Strings sent by SendStringToExecute, run by the host after the current command.
    internal readonly Queue<string> Pending = new();
    internal Document(DocumentCollection manager, Database db, string name)
    {
        Manager = manager; Database = db; Name = name; Editor = new Editor(this);
    }
    public Database Database { get; }
    public Editor Editor { get; }
    public string Name { get; internal set; }
    public bool IsNamedDrawing => !string.IsNullOrEmpty(Database.Filename);
    public bool IsDisposed { get; internal set; }
    public bool IsActive => Manager?.MdiActiveDocument == this;
    public string CommandInProgress => CommandInProgressFlag ? Command : "";
    public DocumentLock LockDocument() => new(this, DocumentLockMode.Write, null);
    /// <summary>
    /// localCommandName and promptIfFails are ignored in this stub.
    /// </summary>
    public DocumentLock LockDocument(DocumentLockMode mode, string globalCommandName, string localCommandName, bool promptIfFails) => new(this, mode, globalCommandName);
    /// <summary>
    /// activate, wrapUpInactiveDoc and echoCommand are ignored; the string is only queued.
    /// </summary>
    public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Pending.Enqueue(command);

    public event CommandEventHandler CommandWillStart;
    public event CommandEventHandler CommandEnded;
    public event CommandEventHandler CommandCancelled;
    public event CommandEventHandler CommandFailed;
    public event DocumentBeginCloseEventHandler BeginDocumentClose;
    public event EventHandler ImpliedSelectionChanged;
    internal void RaiseImplied() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);
    internal void RaiseWillStart(string c) { Command = c; CommandInProgressFlag = true; CommandWillStart?.Invoke(this, new CommandEventArgs(c)); }
    internal void RaiseEnded(string c, bool cancelled, bool failed)
    {
        CommandInProgressFlag = false;
        var e = new CommandEventArgs(c);
        if (failed) CommandFailed?.Invoke(this, e); else if (cancelled) CommandCancelled?.Invoke(this, e); else CommandEnded?.Invoke(this, e);
        Command = "";
        Editor.RaiseQuiescent();
    }
    internal bool RaiseBeginClose() { var e = new DocumentBeginCloseEventArgs(); BeginDocumentClose?.Invoke(this, e); return !e.Vetoed; }
}

public sealed class DocumentCollectionEventArgs : EventArgs
{
    internal DocumentCollectionEventArgs(Document d) { Document = d; }
    public Document Document { get; }
}
public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
public sealed class DocumentLockModeChangedEventArgs : EventArgs
{
    internal bool Vetoed;
    internal DocumentLockModeChangedEventArgs(Document d, string c) { Document = d; GlobalCommandName = c; }
    public Document Document { get; }
    public string GlobalCommandName { get; }
    public void Veto() => Vetoed = true;
}
public delegate void DocumentLockModeChangedEventHandler(object sender, DocumentLockModeChangedEventArgs e);

public sealed class DocumentCollection : IEnumerable<Document>
{
    private readonly List<Document> _docs = new();
    private Document _active;
    internal DocumentCollection() { }
    public Document MdiActiveDocument
    {
        get => _active;
        set { if (_active == value) return; _active = value; if (value != null) { HostApplicationServices.WorkingDatabase = value.Database; DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value)); } }
    }
    public int Count => _docs.Count;
    public Document GetDocument(Database db) => _docs.FirstOrDefault(d => d.Database == db);
    public IEnumerator<Document> GetEnumerator() => _docs.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public event DocumentCollectionEventHandler DocumentCreated;
    public event DocumentCollectionEventHandler DocumentActivated;
    public event DocumentCollectionEventHandler DocumentToBeDestroyed;
    public event DocumentLockModeChangedEventHandler DocumentLockModeChanged;

    /// Wraps a database as a document, raises DocumentCreated and makes it active.
    internal Document Adopt(Database db, string name)
    {
        var d = new Document(this, db, name);
        _docs.Add(d);
        DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(d));
        MdiActiveDocument = d;
        return d;
    }
    public Document Add(string templateFileName)
    {
        var db = new Database(true, false);
        if (!string.IsNullOrEmpty(templateFileName) && File.Exists(templateFileName)) { db = new Database(false, false); db.ReadDwgFile(templateFileName, FileShare.Read, true, null); db.Filename = ""; }
        return Adopt(db, "Drawing" + (_docs.Count + 1) + ".dwg");
    }
    public Document Open(string fileName, bool forReadOnly) => Open(fileName, forReadOnly, null);
    internal Document Open(string fileName, bool forReadOnly, string password)
    {
        var db = new Database(false, false);
        db.ReadDwgFile(fileName, FileShare.Read, true, password);
        return Adopt(db, fileName);
    }
    internal void Close(Document d)
    {
        if (!d.RaiseBeginClose()) return;
        DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(d));
        _docs.Remove(d); d.IsDisposed = true; d.Database.Dispose();
        if (_active == d) { _active = null; MdiActiveDocument = _docs.LastOrDefault(); }
    }
    internal bool RaiseLock(Document d, string command, DocumentLockMode prev, DocumentLockMode cur)
    {
        var e = new DocumentLockModeChangedEventArgs(d, command);
        DocumentLockModeChanged?.Invoke(this, e);
        return !e.Vetoed;
    }
}
