using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Elrotia.AcadPlugin;
using Elrotia.AcadPlugin.Layout;
using Elrotia.Domain.Plan;
using Elrotia.WPF;
using Elrotia.WPF.ViewModels;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadPropertyBridge;

/// <summary>
/// Re-sides wall-mounted symbols (sconces / sockets / switches) onto the
/// wall they belong to once an edit command that moved them has finished.
///
/// Attach is per open document. While one of the tracked
/// <see cref="Commands"/> is in progress, each <c>ObjectModified</c> on a
/// block reference is collected into a per-database pending set. When the
/// command ends or the editor returns to its quiescent "Command:" state,
/// the pending candidates are snapped to the current wall geometry.
/// </summary>
internal static class WallSnapTracker
{
    // Past this many carried symbols we are in a bulk operation; the
    // pending set is dropped instead of being re-snapped.
    private const int MaxSymbols = 20;
    private static bool _busy;

    /// <summary>
    /// Idempotent per database: the first call for a database installs the
    /// shared <c>ObjectModified</c> handler, later calls are no-ops.
    /// <para>Two per-document hooks trigger a re-snap:
    /// <c>Document.CommandEnded</c> and
    /// <c>Editor.EnteringQuiescentState</c>, which fires every time the
    /// editor returns to "Command:".</para>
    /// The per-database bookkeeping is released in <c>BeginDocumentClose</c>.
    /// Skipped under the headless Core Console host.
    /// </summary>
    public static void Attach(Document? doc)
    {
        if (doc is null) return;
        if (ElrotiaPlugin.CoreConsole) return;
        if (Pending.ContainsKey(doc.Database)) return;

        Database db = doc.Database;
        Pending[db] = [];
        // One ObjectModified handler per database.
        db.ObjectModified += static (sender, e) =>
        {
            if (_busy || LeaderLayout.IsApplying) return;
            if (e.DBObject is not BlockReference) return;
            if (sender is not Database sdb) return;
            if (!Pending.TryGetValue(sdb, out var pending)) return;
            try
            {
                var doc = Application.DocumentManager.GetDocument(sdb);
                // Only modifications made while a tracked command is in
                // progress are collected.
                if (doc is null
                    || !Commands.Contains(doc.CommandInProgress ?? string.Empty)) return;
                pending.Add(e.DBObject.ObjectId);
            }
            catch { /* database may be mid-dispose */ }
        };

        doc.CommandEnded += (_, __) => ProcessPending(doc);

        // Fires whenever the editor flips back to "Command:" prompt
        // (idle state), so the pending set is processed as soon as the
        // document is idle, regardless of how the last command ran.
        doc.Editor.EnteringQuiescentState += (_, __) => ProcessPending(doc);

        // Release the per-database bookkeeping once the document closes
        // so the dictionary doesn't grow indefinitely.
        doc.BeginDocumentClose += (_, __) => Pending.Remove(db);
    }

    // Per-database pending ObjectId set. Removing a closed document's
    // Database makes the shared handler's `Pending.TryGetValue` miss.
    private static readonly Dictionary<Database, HashSet<ObjectId>> Pending = new();

    // Commands whose block modifications are collected; processing waits
    // until none of them is in progress.
    private static readonly HashSet<string> Commands = new(StringComparer.OrdinalIgnoreCase)
    {
        CommandNames.SymbolMove,
        CommandNames.GripMove,
        CommandNames.SymbolPlace,
        CommandNames.PlacePlain,
    };

    private static void ProcessPending(Document doc)
    {
        Database db = doc.Database;
        if (_busy || !Pending.TryGetValue(db, out var pending) || pending.Count == 0) return;

        // A tracked command is still running: wait until it ends.
        if (!string.IsNullOrEmpty(doc.CommandInProgress) && Commands.Contains(doc.CommandInProgress))
        {
            return;
        }

        if (InputCapture.IsInputCaptured()) return;

        var candidates = pending.ToList();
        pending.Clear();
        if (candidates.Count > MaxSymbols)
        {
            return;
        }

        try
        {
            _busy = true;
            var s = PaletteCommands.CurrentVm is { HasActiveProject: true } vm
                ? vm.RouteSettings
                : new RouteSettings(2.0, 1.5, 0.5, 3.0, 1.5, 0.0, 0.2, 0.4, 0.6, 0.15, 0.3, 0.3, 1.0, 1.5, 2.0, 10.0, true);
            var idx = DrawingScale.WallSnapResult.Build(db, s);
            if (!idx.Any) return;

            // Host handles of the symbols that were moved.
            var handles = new HashSet<string>();
            var docLock = doc.LockDocument();
            using (docLock)
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in candidates)
                {
                    // Guard against an erased / cross-database ObjectId
                    // leaking into the set.
                    if (id.IsErased || id.Database != db) continue;
                    if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                    var hint = SymbolMoveCommands.GetWallRule(db, tr, br);
                    if (hint is not { Kind: not WallSnapKind.None }) continue;
                    var resolved = idx.ResolveAt(br.Position, hint, verifyHandle: true,
                        preferredRotation: br.Rotation);
                    if (resolved is not { } target) continue;
                    var (position, rotation) = target;

                    double dRot = Math.Abs(Math.IEEERemainder(rotation - br.Rotation, 2 * Math.PI));
                    bool moved = position.DistanceTo(br.Position) >= 1e-6 || dRot >= 1e-6;
                    if (!moved) continue;

                    br.UpgradeOpen();
                    br.Position = position;
                    br.Rotation = rotation;
                    using var rbx = br.GetXDataForApplication(XDataSchema.AppName);
                    if (rbx?.AsArray() is { Length: > 2 } tvs && tvs[2].Value is string w
                        && w.Length > 0)
                    {
                        handles.Add(w);
                    }
                }
                tr.Commit();
            }

            var docLock2 = doc.LockDocument();
            using (docLock2)
            {
                foreach (string handle in handles)
                {
                    SymbolMoveCommands.SelectSwitchByHandle(db, handle);
                }
            }
        }
        catch (System.Exception ex)
        {
            Dbg.Error("SymbolRefollowReactor", ex);
        }
        finally
        {
            _busy = false;
        }
    }
}
