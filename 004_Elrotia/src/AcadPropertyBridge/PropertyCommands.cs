/*
 * Describes drawing objects to a properties window as lists of row dictionaries and writes the
 * window's edits back. Kind classifies an object, the registered describer builds its rows, and
 * editable rows carry setters that go through SetField for project fields or Mutate for data
 * stored on the object. Both feed one static batch, which is flushed at once outside a command or
 * when the running command ends. Flushing records project edits on a per-drawing stack keyed by an
 * undo counter kept in the drawing, and OnCommandFinished replays that stack after the commands in
 * UndoCommands. Script commands read their steps from environment variables to set and print rows
 * and fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Transactions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Lighting;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Plan;
using Elrotia.Domain.Trays;
using Elrotia.WPF.ViewModels;
using Resources;
using RoomData = (string Name, string Note, double? Height, string Extra, string Tag, bool? Passage);

namespace AcadPropertyBridge;

/// <summary>The properties window's provider for plan objects: reads an object's rows, applies
/// the edits made in the window inside a transaction and keeps them undoable together with the
/// drawing. The same rows are reachable from the scripted test commands.</summary>
internal static partial class PropertyCommands
{
    /// <summary>
    /// The one open batch shared by all drawings. BatchFor flushes it when an edit arrives for a
    /// different drawing, so at most one drawing has pending edits at any time.
    /// </summary>
    private static PropertyBatch _batch;
    /// <summary>
    /// Positions in the set and poke scripts. NextStep advances them once per call and nothing in
    /// this class resets them, so repeated runs of the same command walk through the script steps
    /// in order, even across documents.
    /// </summary>
    private static int _setStep;
    private static int _pokeStep;

    /// <summary>Registers one row provider per object kind with the properties window.</summary>
    public static void RegisterPropertyHosts()
    {
        // Each registration pairs a title with a predicate and a describer. The predicate calls
        // DescribeObject, which opens its own transaction, and compares the result with one kind.
        // DescribeReceiver serves two kinds: the one Kind gives to receiver blocks with the
        // lighting XData and the one it gives to those without.
        Obvovio.Acad.PropertyHost.Register(
            StringTable.StringAt98(), StringTable.GetString1726(), id => DescribeObject(id) == StringTable.GetString1738(), DescribeReceiver);
        Obvovio.Acad.PropertyHost.Register(
            StringTable.StringAt98(), StringTable.GetString1727(), id => DescribeObject(id) == StringTable.GetString1739(), DescribeReceiver);
        Obvovio.Acad.PropertyHost.Register(
            StringTable.StringAt98(), StringTable.GetString1728(), id => DescribeObject(id) == StringTable.GetString877(), DescribePanel);
        Obvovio.Acad.PropertyHost.Register(
            StringTable.StringAt98(), StringTable.GetString1729(), id => DescribeObject(id) == StringTable.GetString1743(), DescribeRoute);
        Obvovio.Acad.PropertyHost.Register(
            StringTable.StringAt98(), StringTable.GetString1730(), id => DescribeObject(id) == StringTable.GetString1741(), DescribeDeviceBlock);
        Obvovio.Acad.PropertyHost.Register(
            StringTable.StringAt98(), StringTable.GetString1731(), id => DescribeObject(id) == StringTable.GetString1742(), DescribeTray);
        Obvovio.Acad.PropertyHost.Register(
            StringTable.StringAt98(), StringTable.GetString1732(), id => DescribeObject(id) == StringTable.GetString1745(), DescribeRoom);
        Obvovio.Acad.PropertyHost.Register(
            StringTable.StringAt98(), StringTable.GetString1733(), id => DescribeObject(id) == StringTable.GetString1740(), DescribeControlDevice);
        Obvovio.Acad.PropertyHost.Register(
            StringTable.StringAt98(), StringTable.GetString1734(), id => DescribeObject(id) == StringTable.GetString1746(), DescribeFloor);
        Obvovio.Acad.PropertyHost.Register(
            StringTable.StringAt98(), StringTable.GetString1735(), id => DescribeObject(id) == StringTable.GetString1747(), DescribeAnnotation);
        Obvovio.Acad.PropertyHost.Register(
            StringTable.StringAt98(), StringTable.GetString1736(), id => DescribeObject(id) == StringTable.StringAt237(), DescribeDocumentObject);
    }

    /// <summary>The kind of object a selection is judged by; an empty kind for anything the
    /// window does not describe.</summary>
    internal static string DescribeObject(ObjectId id)
    {
        // A null, erased or invalid id yields the fallback kind without opening a transaction. Any
        // exception while reading turns into the same fallback, so a failing read never reaches
        // the window's predicate.
        if (id.IsNull || id.IsErased || !id.IsValid)
            return StringTable.StringAt23();
        try
        {
            using var tr = id.Database.TransactionManager.StartOpenCloseTransaction();
            using (TransactionScopes.CreateCommitScope(tr))
                return Kind(tr, tr.GetObject(id, OpenMode.ForRead));
        }
        catch
        {
            return StringTable.StringAt23();
        }
    }

    /// <summary>The kind of an already-open object.</summary>
    private static string Kind(Transaction tr, DBObject obj)
    {
        // The tests are ordered and the first match wins. Among block references, receiver XData
        // beats panel XData, which beats the light-control check and then the device XData; a
        // block that matches none of these falls through to the tests further down.
        if (obj is BlockReference block)
        {
            // A receiver block counts as the lighting kind when it also carries the lighting
            // application's XData, otherwise as the plain receiver kind. DescribeReceiver reads
            // the same XData to decide whether to add lighting rows.
            if (PlanReader.ReadPairXData(block).HasValue)
                return BindByXData(block, StringTable.GetString1737())
                    ? StringTable.GetString1739()
                    : StringTable.GetString1738();
            if (PlanReader.ReadIntXData(block).HasValue)
                return StringTable.GetString877();
            if (LightControlCommands.IsLightControlDevice(block))
                return StringTable.GetString1740();
            if (BindByXData(block, StringTable.GetString1447()))
                return StringTable.GetString1741();
        }
        // For curves a tray beats a route and a route beats a room, so a tray curve that also
        // carries box ids is still described as a tray. Only a Polyline can be a room, which
        // DescribeRoom and EditRoom rely on when they cast.
        if (obj is Curve curve)
        {
            if (TrayData.IsTrayCurve(curve))
                return StringTable.GetString1742();
            if (RouteCommands.ReadBoxIds(curve).Any())
                return StringTable.GetString1743();
            if (curve is Polyline && BindByXData(curve, StringTable.GetString1744()))
                return StringTable.GetString1745();
        }
        // These last tests apply to any object, including blocks and curves that matched nothing
        // above: floor XData first, then any annotation mark, then, for entities only, membership
        // in a generated document's group.
        if (BindByXData(obj, StringTable.GetString1089())) return StringTable.GetString1746();
        if (MarkOf(obj) != null) return StringTable.GetString1747();
        if (obj is Entity && DocumentKindOf(tr, obj).HasValue) return StringTable.StringAt237();
        return StringTable.StringAt23();
    }

    /// <summary>Whether the object carries XData of the given application.</summary>
    private static bool BindByXData(DBObject obj, string appName)
    {
        // GetXDataForApplication returns null when the object has no XData for that application.
        // The returned buffer is disposed right away because only its presence matters.
        using var xd = obj.GetXDataForApplication(appName);
        return xd != null;
    }

    /// <summary>One window row; an edit hook and an action are wrapped so that a failure is
    /// logged instead of reaching the window.</summary>
    private static Dictionary<string, object> Row(string group, string label, string kind, object value = null,
        string unit = "", string help = "", bool locked = false, string[] options = null,
        Func<ObjectId, object, string> set = null, Action<ObjectId[]> run = null, bool single = false)
    {
        // These four keys are present in every row, even with a null value. The optional keys
        // below are added only when they carry something, so the window reads a missing key as the
        // default.
        var row = new Dictionary<string, object>
        {
            [StringTable.StringAt34()] = group,
            [StringTable.StringAt60()] = label,
            [StringTable.GetString1748()] = kind,
            [StringTable.StringAt61()] = value,
        };
        // The unit and help texts must not be null, because Length is read on them; callers here
        // pass a string-table value when they have none. An empty text adds no key.
        if (unit.Length > 0)
            row[StringTable.GetString1749()] = unit;
        if (help.Length > 0)
            row[StringTable.StringAt233()] = help;
        if (locked)
            row[StringTable.GetString1750()] = true;
        if (options != null)
            row[StringTable.GetString1751()] = options;
        // The setter is wrapped in Guard, so an exception thrown by the edit comes back to the
        // window as an error string rather than propagating.
        if (set != null)
            row[StringTable.GetString1752()] = new Func<ObjectId, object, string>((id, v) => Guard(() => set(id, v)));
        // The action is wrapped the same way, but because it returns nothing an exception is only
        // logged.
        if (run != null)
            row[StringTable.StringAt39()] = new Action<ObjectId[]>(ids =>
            {
                try
                {
                    run(ids);
                }
                catch (Exception ex)
                {
                    Elrotia.WPF.Dbg.Error(StringTable.GetString4674(), ex);
                }
            });
        if (single)
            row[StringTable.StringAt58()] = true;
        return row;
    }

    /// <summary>
    /// An info row has the info kind and no setter or action, so the window can only display its
    /// text.
    /// </summary>
    private static Dictionary<string, object> InfoRow(string group, string label, string text, string help = "", bool single = false)
    {
        return Row(group, label, StringTable.StringAt262(), text, StringTable.StringAt23(), help, false, null, null, null, single);
    }

    /// <summary>
    /// Command rows and action rows share the same group and kind, which is how ListGroupedObjects
    /// recognises them. A command row's action runs a palette command on the selected ids through
    /// RunPaletteCommand.
    /// </summary>
    private static Dictionary<string, object> CommandRow(string label, string command, string help = "")
    {
        return Row(StringTable.GetString1753(), label, StringTable.GetString1754(), null, StringTable.StringAt23(), help, false,
            null, null, ids => RunPaletteCommand(ids, command), false);
    }

    /// <summary>
    /// Like a command row, but it runs the given action instead; Row wraps that action so a failure
    /// is only logged.
    /// </summary>
    private static Dictionary<string, object> ActionRow(string label, Action<ObjectId[]> run, string help = "")
    {
        return Row(StringTable.GetString1753(), label, StringTable.GetString1754(), null, StringTable.StringAt23(), help, false,
            null, null, run, false);
    }

    /// <summary>Adds the palette menu's commands for the given kind as action rows.</summary>
    private static void AddPaletteRows(List<Dictionary<string, object>> rows, string kind)
    {
        // Adds one command row per palette menu item for the kind, in the order GetItemsByKind
        // yields them.
        foreach (PaletteMenu.PaletteItem item in PaletteMenu.GetItemsByKind(kind))
            rows.Add(CommandRow(item.Text, item.Command, StringTable.StringAt23()));
    }

    private static void RunPaletteCommand(ObjectId[] ids, string command)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // Nothing runs without an active document or with no ids; a failed license check also
        // stops here.
        if (doc == null || ids.Length == 0)
            return;
        if (!LicenseGuard.EnsureLicensed())
            return;
        // Each window id is mapped through the property host's Current before erased ones are
        // dropped, so live may be shorter than ids or empty.
        var live = ids.Select(Obvovio.Acad.PropertyHost.Current).Where(id => !id.IsErased).ToArray();
        try
        {
            // A failure to set the implied selection is ignored, and the command still runs with
            // the handle below.
            doc.Editor.SetImpliedSelection(live);
        }
        catch
        {
        }
        // The first live object's handle goes to the command, or 0 when none survived. With no
        // live ids, FirstOrDefault gives a null id, which DescribeObject turns into the fallback
        // kind, so the room branch is skipped.
        long handle = live.Length != 0 ? live[0].Handle.Value : 0L;
        // For a room outline, the handle is also left on the palette as the pending handle before
        // the command runs.
        if (DescribeObject(live.FirstOrDefault()) == StringTable.GetString1745())
            ObvovioPalette.PendingHandle = handle;
        PaletteMenu.ExecuteCommand(command, handle);
    }

    /// <summary>
    /// Runs a setter and turns any exception into a logged error plus a returned string made of a
    /// fixed prefix and the exception message. This is the form in which every setter passed to Row
    /// reports a failure.
    /// </summary>
    private static string Guard(Func<string> set)
    {
        try
        {
            return set();
        }
        catch (Exception ex)
        {
            Elrotia.WPF.Dbg.Error(StringTable.GetString1755(), ex);
            return StringTable.GetString1756() + ex.Message;
        }
    }

    /// <summary>
    /// Formats in the Ru culture with at most two decimals by default. For example, 3.456 becomes
    /// 3.46 and 2.0 becomes 2, using that culture's separator.
    /// </summary>
    private static string FormatNumber(double value, string format = "0.##")
    {
        return value.ToString(format, Ru);
    }

    /// <summary>The project the drawing is bound to, or null when the drawing is not the bound one.</summary>
    private static HostContext HostOf(Database db)
    {
        // Under the core console, the project comes from a file instead of the main view model.
        if (ElrotiaPlugin.CoreConsole)
            return ConsoleHostOf(db);
        // Outside the console there is a host only when the drawing has an active view model and
        // is also the drawing the project is bound to. Otherwise the result is null, which the
        // receiver, panel and route describers show as an info row and SetField returns as an
        // error.
        var vm = PlanSnapshot.ActiveVmFor(db);
        if (vm == null || DrawingProjectSync.Bound != db)
            return null;
        // The context is built from the view model's panel and receiver models on each call.
        // Snapshot, Apply and SayAction route back into the same view model.
        return new HostContext
        {
            Ctx = new PropertyContext(
                vm.Panels.Select(panel => panel.Model).ToList(),
                vm.Receivers.Select(receiver => receiver.Model).ToList(),
                vm.ObjectMethod),
            Snapshot = vm.CaptureSnapshot,
            Apply = vm.ApplyPropertyEdit,
            SayAction = text => vm.StatusText = text,
            MainViewModelRef = vm,
        };
    }

    /// <summary>The console host: the project file named by the environment, recalculated after
    /// every edit.</summary>
    private static HostContext ConsoleHostOf(Database db)
    {
        // The console project is loaded once per drawing and cached in ConsoleProjects until the
        // document closes. A missing, blank or nonexistent path is not cached, so the next call
        // checks the environment again.
        if (!ConsoleProjects.TryGetValue(db, out var project))
        {
            string path = Environment.GetEnvironmentVariable(StringTable.GetString1542());
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;
            ConsoleProjects[db] = project = ProjectService.LoadProject(path);
        }
        // The console snapshot is null, so batches and replays pass a null before-state. Apply
        // ignores it and instead recalculates the whole project and the voltage drop on each call,
        // then prints the text.
        return new HostContext
        {
            Ctx = new PropertyContext(project.Panels, project.Receivers, project.CalculationMethod),
            Snapshot = () => null,
            Apply = (_, text) =>
            {
                RtmProjectCalculator.Recalculate(project.Panels, project.Receivers, true, project.Supply, project.CalculationMethod);
                VoltageDropFromTp.Apply(project.Panels, project.Supply);
                ConsoleSay(db, StringTable.GetString1768() + text);
            },
            SayAction = text => ConsoleSay(db, StringTable.GetString1768() + text),
        };
    }

    /// <summary>
    /// Console output goes to the editor of the drawing's document, wrapped in the same string on
    /// both sides. A missing document prints nothing, and any failure is swallowed so that
    /// reporting never breaks an edit.
    /// </summary>
    private static void ConsoleSay(Database db, string text)
    {
        try
        {
            DatabaseRegistry.DocumentOf(DatabaseRegistry.KeyOf(db))?.Editor.WriteMessage(
                StringTable.StringAt56() + text + StringTable.StringAt56());
        }
        catch
        {
        }
    }

    /// <summary>Adds the domain's editable fields of one target as rows.</summary>
    private static void AddRows(List<Dictionary<string, object>> rows, PropertyContext ctx, string target, int id)
    {
        // Fields come from the domain list for the target. Their locked state and options are
        // evaluated once, here, when the rows are built.
        foreach (PropertyField field in PropertyFields.For(target, ctx, id))
        {
            bool locked = field.Locked?.Invoke(ctx, id) ?? false;
            // The key is copied into a local on each iteration, so each setter lambda captures its
            // own field's key.
            string key = field.Key;
            // A locked field gets no setter at all. An unlocked one routes through SetField, which
            // maps the window's object back to the domain id of the same target.
            rows.Add(Row(field.Group, field.Label, field.Kind, field.Display(ctx, id), field.Unit, field.Help, locked,
                field.Options?.Invoke(ctx, id),
                locked ? null : new Func<ObjectId, object, string>((oid, v) => SetField(oid, target, key, v)),
                null, field.Single));
        }
    }

    /// <summary>The domain id the object stands for as the given target.</summary>
    private static int? TargetIdOf(ObjectId id, string target)
    {
        // The object is reread on each edit, so the target id follows the object's current XData
        // rather than what was shown when the rows were built.
        using var tr = id.Database.TransactionManager.StartOpenCloseTransaction();
        using (TransactionScopes.CreateCommitScope(tr))
        {
            var obj = tr.GetObject(id, OpenMode.ForRead);
            // A receiver target takes the first item of the receiver pair, which DescribeReceiver
            // also reads as the receiver id; the instance is left out.
            if (target == StringTable.GetString1738())
                return PlanReader.ReadPairXData(obj)?.Item1;
            if (target == StringTable.GetString877())
                return PlanReader.ReadIntXData(obj);
            // Any other target is treated as a route's group, and its distinct box ids must come
            // to exactly one. For example, ids 7,7 give 7, while 7,9 or no ids give null, which
            // SetField reports as an error.
            var groups = RouteCommands.ReadBoxIds(obj).Distinct().ToList();
            return groups.Count == 1 ? groups[0] : null;
        }
    }

    /// <summary>
    /// Creates a drawing's edit stack on first use; it stays in Stacks until the document closes.
    /// </summary>
    private static PropertyEditStack StackOf(Database db)
    {
        if (!Stacks.TryGetValue(db, out var stack))
            Stacks[db] = stack = new PropertyEditStack();
        return stack;
    }

    /// <summary>The open batch of the drawing; a batch of another drawing is flushed first.</summary>
    private static PropertyBatch BatchFor(Database db)
    {
        // The batch is reused only for the same database. A batch for another drawing is flushed
        // before the new one replaces it.
        var batch = _batch;
        if (batch != null && batch.Database == db)
            return batch;
        if (_batch != null)
            FlushBatch();
        var created = new PropertyBatch { Database = db };
        _batch = created;
        return created;
    }

    /// <summary>
    /// True while a command is in progress in the drawing's document. While that holds, edits wait
    /// in the batch and the command-end handlers flush them; a failure to reach the document counts
    /// as no command, so the edit is flushed at once.
    /// </summary>
    private static bool IsCommandActive(Database db)
    {
        try
        {
            return !string.IsNullOrEmpty(DatabaseRegistry.DocumentOf(DatabaseRegistry.KeyOf(db))?.CommandInProgress);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Applies one field edit to the project; the edit joins the drawing's undo counter.</summary>
    private static string SetField(ObjectId id, string target, string key, object value)
    {
        // The steps run in order: license, domain id, batch and host, snapshot, domain edit, undo
        // bookkeeping, flush. An early return adds nothing to the batch.
        var db = id.Database;
        if (!LicenseGuard.EnsureLicensed())
            return StringTable.GetString1757();
        int? targetId = TargetIdOf(id, target);
        if (!targetId.HasValue)
            return StringTable.GetString1758();
        var batch = BatchFor(db);
        // The host and the before-snapshot are taken once per batch, at its first edit. A batch
        // with several edits therefore reports all of them against the state before the first one.
        batch.Host ??= HostOf(db);
        if (batch.Host == null)
            return StringTable.GetString1759();
        batch.Before ??= batch.Host.Snapshot();
        // PropertyFields.Apply returns either an error string, which the window shows, or an edit
        // record. A null edit with no error records nothing but still reaches the flush below.
        var (edit, error) = PropertyFields.Apply(batch.Host.Ctx, target, targetId.Value, key, value);
        if (error != null)
            return error;
        if (edit != null)
        {
            // Only the first edit of a batch moves the undo counter. For example, a stored counter
            // of 4 gives an UndoIndex of 5, a new stack is reset to 4, and 5 is written to the
            // drawing; later edits in the same batch share index 5.
            if (batch.Edits.Count == 0)
            {
                batch.UndoIndex = ReadUndoCounter(db) + 1;
                if (!Stacks.ContainsKey(db))
                    StackOf(db).Reset(batch.UndoIndex - 1);
                // The counter lives in the drawing itself, so the drawing's own undo and redo move
                // it back or forward. OnCommandFinished then moves the edit stack to whatever
                // value it reads.
                WriteUndoCounter(db, batch.UndoIndex);
            }
            batch.Edits.Add(edit);
            batch.Plan = true;
        }
        // Outside a command the batch is flushed at once, so one edit in the window becomes one
        // recorded step. Inside a command the edits collect until the command ends.
        if (!IsCommandActive(db))
            FlushBatch();
        return null;
    }

    /// <summary>Writes to the object in its own transaction, committed only when the writer
    /// reports no error.</summary>
    private static string Mutate(ObjectId id, Func<Transaction, DBObject, string> write, Action<PropertyBatch> mark = null)
    {
        // Unlike SetField, this writes to the object itself and never adds to the batch's Edits,
        // so these changes are not recorded on the property edit stack. The mark only sets the
        // batch's refresh flags.
        var db = id.Database;
        if (!LicenseGuard.EnsureLicensed())
            return StringTable.GetString1757();
        string error;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The object is opened for write inside a regular transaction. A non-null string from
            // the writer aborts it, so a refused value leaves the object unchanged and the string
            // goes back to the window.
            error = write(tr, tr.GetObject(id, OpenMode.ForWrite));
            if (error == null)
                tr.Commit();
            else
                tr.Abort();
        }
        if (error == null)
        {
            // Only a committed write touches the batch. With no mark, the batch flags stay false
            // and the flush refreshes nothing for this write.
            var batch = BatchFor(db);
            mark?.Invoke(batch);
            if (!IsCommandActive(db))
                FlushBatch();
        }
        return error;
    }

    /// <summary>Records the pending edits and refreshes what they touched on the plan.</summary>
    private static void FlushBatch()
    {
        // _batch is cleared before any work, so a failure below, or a BatchFor call made while
        // refreshing, cannot see the batch that is being flushed.
        var batch = _batch;
        _batch = null;
        if (batch == null)
            return;
        try
        {
            var doc = DatabaseRegistry.DocumentOf(DatabaseRegistry.KeyOf(batch.Database));
            // Edits are recorded under the batch's undo index before the host applies them. The
            // status text names a single edit through EditText; with several, it gives a fixed
            // prefix and the count.
            if (batch.Edits.Count > 0)
            {
                StackOf(batch.Database).Record(batch.UndoIndex, batch.Edits);
                var host = batch.Host;
                if (host != null)
                    host.Apply(batch.Before, batch.Edits.Count != 1
                        ? $"{StringTable.GetString1760()}{batch.Edits.Count}"
                        : EditText(batch.Host.Ctx, batch.Edits[0]));
            }
            // Without a document the refresh steps are skipped, even though the edits above have
            // already been recorded and applied.
            if (doc == null)
                return;
            // The refresh work runs under the document lock. Symbol heights are refreshed for the
            // ids Mutate collected, tray labels are rebuilt after tray edits, and tray layout is
            // processed after laying edits; any of these three also marks leader labels dirty.
            using (doc.LockDocument())
            {
                if (batch.Heights.Count > 0)
                    PanelRegistry.RefreshSymbolHeights(batch.Database, batch.Heights);
                if (batch.Trays)
                    TrayData.RebuildTrayLabels(batch.Database);
                if (batch.Laying)
                    TrayRouting.ProcessTrayLayout(batch.Database, null, null);
                if (batch.Trays || batch.Laying || batch.Heights.Count > 0)
                    LeaderLabelSync.MarkDirty(batch.Database);
                // The plan is relabelled after domain edits and after height changes, but not
                // after a pure tray or laying edit.
                if (batch.Plan || batch.Heights.Count > 0)
                    RefreshPlan(doc, batch.Host);
            }
        }
        catch (Exception ex)
        {
            // A failure anywhere in the flush is logged and not rethrown, so the calling setter or
            // event handler carries on.
            Elrotia.WPF.Dbg.Error(StringTable.GetString1761(), ex);
        }
    }

    /// <summary>
    /// Builds the single-edit status from a prefix, the described target and the field's label. An
    /// unknown field adds nothing after the separator.
    /// </summary>
    private static string EditText(PropertyContext ctx, PropertyEdit edit)
    {
        return string.Concat(StringTable.GetString1762(), PropertyFields.Describe(ctx, edit.Target, edit.Id),
            StringTable.GetString1111(), PropertyFields.Find(edit.Target, edit.Field)?.Label);
    }

    /// <summary>
    /// In the core console, the plan is relabelled from the host's receivers and the returned count
    /// is printed; a null host is looked up again, and with no host nothing happens. Outside the
    /// console, the palette refreshes the document's labels.
    /// </summary>
    private static void RefreshPlan(Document doc, HostContext host)
    {
        if (ElrotiaPlugin.CoreConsole)
        {
            var current = host ?? HostOf(doc.Database);
            if (current != null)
            {
                int count = LeaderLayout.ApplyPlanRelabel(doc, current.Ctx.Receivers);
                ConsoleSay(doc.Database, $"{StringTable.GetString1763()}{count}");
            }
            return;
        }
        PaletteCommands.RefreshDocumentLabels(doc);
    }

    /// <summary>The undo counter stored in the drawing's named objects dictionary.</summary>
    private static int ReadUndoCounter(Database db)
    {
        // A missing entry, a non-Xrecord entry or an empty buffer all read as 0, which SetField
        // then treats as the counter before the first edit.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        using (TransactionScopes.CreateCommitScope(tr))
        {
            var dict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!dict.Contains(StringTable.GetString1764()))
                return 0;
            var data = (tr.GetObject(dict.GetAt(StringTable.GetString1764()), OpenMode.ForRead) as Xrecord)?.Data?.AsArray();
            return data != null && data.Length > 0 ? Convert.ToInt32(data[0].Value) : 0;
        }
    }

    private static void WriteUndoCounter(Database db, int value)
    {
        // Writes the counter as a 32-bit integer (group code 90) into the named objects
        // dictionary. It updates the existing Xrecord, or creates and registers a new one under
        // the same key; the dictionary is upgraded to write only when an entry must be added.
        using var tr = db.TransactionManager.StartTransaction();
        var dict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        var data = new ResultBuffer(new TypedValue(90, value));
        if (dict.Contains(StringTable.GetString1764())
            && tr.GetObject(dict.GetAt(StringTable.GetString1764()), OpenMode.ForWrite) is Xrecord record)
        {
            record.Data = data;
        }
        else
        {
            dict.UpgradeOpen();
            var created = new Xrecord { Data = data };
            dict.SetAt(StringTable.GetString1764(), created);
            tr.AddNewlyCreatedDBObject(created, true);
        }
        tr.Commit();
    }

    /// <summary>Hooks a document once: command ends flush the batch or replay undo/redo.</summary>
    public static void HookDocument(Document doc)
    {
        // Hooked is keyed by database, so a second call for the same document adds no second set
        // of handlers. The entry is removed on close.
        if (doc == null || !Hooked.Add(doc.Database))
            return;
        var db = doc.Database;
        doc.CommandEnded += (_, e) => OnCommandFinished(doc, e.GlobalCommandName);
        // A cancelled or failed command flushes the pending batch just as a finished one does, so
        // edits made during it are still recorded. These two handlers never replay the stack.
        doc.CommandCancelled += (_, _) =>
        {
            if (_batch?.Database == db)
                FlushBatch();
        };
        doc.CommandFailed += (_, _) =>
        {
            if (_batch?.Database == db)
                FlushBatch();
        };
        // On close, the drawing's stack, console project and hook entry are dropped. A pending
        // batch for the drawing is discarded without being flushed.
        doc.BeginDocumentClose += (_, _) =>
        {
            Stacks.Remove(db);
            ConsoleProjects.Remove(db);
            Hooked.Remove(db);
            if (_batch?.Database == db)
                _batch = null;
        };
    }

    private static void OnCommandFinished(Document doc, string command)
    {
        try
        {
            var db = doc.Database;
            // A command that ends while a batch is open for this drawing only flushes it. Undo
            // replay is considered only when no batch was pending.
            if (_batch?.Database == db)
            {
                FlushBatch();
                return;
            }
            // Replay needs one of the undo command names (compared case-insensitively) and a stack
            // for the drawing, which exists only after the first recorded edit.
            if (command == null || !UndoCommands.Contains(command) || !Stacks.TryGetValue(db, out var stack))
                return;
            int counter = ReadUndoCounter(db);
            // The stack is moved to the counter the drawing now holds and returns the edits to
            // replay, each with the flag passed on to Replay. An empty list means the command
            // crossed no property edit.
            var moves = stack.Move(counter);
            if (moves.Count == 0)
                return;
            var host = HostOf(db);
            if (host == null)
                return;
            // The direction of the whole replay is taken from the first move. Each replay may
            // return a notice; nulls are dropped and duplicates merged.
            bool undo = moves[0].Item2;
            var notices = moves
                .Select(move => PropertyFields.Replay(host.Ctx, move.Item1, move.Item2))
                .Where(notice => notice != null)
                .Distinct()
                .ToList();
            // The status compares the number of moves minus the number of notices with the total
            // number of moves; for example, 3 moves with 1 distinct notice show 2 and 3. The
            // before-state is null here.
            host.Apply(null, (undo ? StringTable.GetString1766() : StringTable.GetString1765())
                + $"{StringTable.GetString1767()}{moves.Count - notices.Count}{StringTable.CachedString552()}{moves.Count}");
            // The plan refresh runs under the document lock, as it does in FlushBatch.
            using (doc.LockDocument())
                RefreshPlan(doc, host);
            if (notices.Count > 0)
            {
                // The notices are joined into one text, which goes both to the host's status and
                // to the properties window as a notice.
                string text = string.Join(StringTable.StringAt46(), notices);
                host.SayAction(text);
                Obvovio.Acad.PropertyHost.Notice(text, true);
            }
            // The console also prints the direction, the counter reached, the move count and the
            // notice count.
            if (ElrotiaPlugin.CoreConsole)
                ConsoleSay(db, $"{StringTable.GetString1768()}{(undo ? StringTable.GetString1769() : StringTable.GetString1107())}"
                    + $"{StringTable.GetString1770()}{counter}{StringTable.GetString1771()}{moves.Count}"
                    + $"{StringTable.GetString1772()}{notices.Count}");
        }
        catch (Exception ex)
        {
            Elrotia.WPF.Dbg.Error(StringTable.GetString1773(), ex);
        }
    }

    /// <summary>Rows of a receiver symbol placed on the plan.</summary>
    private static List<Dictionary<string, object>> DescribeReceiver(ObjectId oid)
    {
        // The object's XData is read inside a short read transaction that is closed before the
        // project is consulted.
        var rows = new List<Dictionary<string, object>>();
        var db = oid.Database;
        int receiverId, instance, line;
        double? height;
        bool lighting;
        EmergencyKind emergency;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            var obj = tr.GetObject(oid, OpenMode.ForRead);
            // A block without the receiver pair yields no rows.
            if (PlanReader.ReadPairXData(obj) is not { } pair)
                return rows;
            (receiverId, instance) = pair;
            height = SymbolHeight.Read(obj);
            lighting = BindByXData(obj, StringTable.GetString1737());
            line = LightControlCommands.ReadLineNumber(obj);
            emergency = LightControlCommands.ReadEmergencyKind(obj);
        }
        var host = HostOf(db);
        var rec = host?.Ctx.Receiver(receiverId);
        // Without a bound project, or when the project has no receiver with that id, the window
        // shows a single info row whose text tells the two cases apart.
        if (host is null || rec is null)
        {
            rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1775(),
                host is null ? StringTable.GetString1777() : StringTable.GetString1776(), StringTable.StringAt23(), false));
            return rows;
        }
        var ctx = host.Ctx;
        // Shows the symbol's instance against the receiver's quantity, with the quantity raised to
        // at least 1. For example, instance 2 with a quantity of 0 shows 2 against 1.
        rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1778(),
            $"{instance}{StringTable.CachedString552()}{Math.Max(1, rec.Quantity)}", StringTable.StringAt23(), true));
        AddRows(rows, ctx, StringTable.GetString1738(), receiverId);
        var panel = ctx.PanelOf(rec);
        var group = rec.PanelGroup;
        rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1779(),
            panel?.Name ?? StringTable.GetString1780(), StringTable.GetString1781(), false));
        // No group gives a fixed text. Otherwise the text is a prefix and the group number, with
        // the phase appended only for legs A, B or C.
        string groupText = group == null
            ? StringTable.GetString1782()
            : $"{StringTable.GetString1618()}{group.GroupNumber}"
                + (group.Phase is PhaseLeg.A or PhaseLeg.B or PhaseLeg.C
                    ? StringTable.StringAt216() + group.Phase
                    : StringTable.StringAt23());
        rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1783(), groupText, StringTable.StringAt23(), false));
        // This row appears only when the receiver has a non-empty TxPosition.
        if (rec.TxPosition is { Length: > 0 } position)
            rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1784(), position, StringTable.StringAt23(), false));
        // The height row edits the symbol in the drawing through SetSymbolHeight, not the project,
        // the same setter the panel, device and control-device rows use.
        rows.Add(Row(StringTable.GetString1785(), StringTable.GetString1786(), StringTable.GetString1787(), height,
            StringTable.GetString1788(), StringTable.GetString1789(), false, null, SetSymbolHeight, null, false));
        if (lighting)
        {
            rows.Add(InfoRow(StringTable.GetString1790(), StringTable.GetString1791(),
                line > 0 && line < Roman.Length ? Roman[line] : StringTable.GetString1792(),
                StringTable.GetString1793(), false));
            rows.Add(InfoRow(StringTable.GetString1790(), StringTable.GetString1796(),
                emergency switch
                {
                    EmergencyKind.Safety => StringTable.GetString1794(),
                    EmergencyKind.Evacuation => StringTable.GetString1795(),
                    _ => StringTable.CachedString515(),
                },
                StringTable.GetString1797(), false));
        }
        // The current is formatted with a string-table format in the Ru culture and followed by a
        // unit text.
        rows.Add(InfoRow(StringTable.GetString1798(), StringTable.GetString1799(),
            FormatNumber(rec.CurrentA, StringTable.GetString800()) + StringTable.GetString1800(),
            StringTable.GetString1801(), false));
        if (group != null)
        {
            // A group without a computed voltage drop shows a fixed text in place of the
            // percentage.
            string drop = group.VoltageDropPercent is double percent
                ? FormatNumber(percent, StringTable.GetString800()) + StringTable.GetString1805()
                : StringTable.GetString1804();
            rows.Add(InfoRow(StringTable.GetString1798(), StringTable.GetString1802(),
                FormatNumber(group.CalculatedCurrentA, StringTable.GetString800()) + StringTable.GetString1803() + drop,
                StringTable.StringAt23(), false));
        }
        // The action rows capture the receiver id read above, so they act on that receiver even if
        // the object's XData changes later.
        rows.Add(ActionRow(StringTable.GetString1806(), _ => EditReceiver(receiverId), StringTable.GetString1807()));
        rows.Add(CommandRow(StringTable.GetString1808(), StringTable.GetString1809(), StringTable.StringAt23()));
        rows.Add(CommandRow(StringTable.GetString1810(), StringTable.GetString1811(), StringTable.StringAt23()));
        // These two extra command rows exist only for lighting receivers.
        if (lighting)
        {
            rows.Add(CommandRow(StringTable.GetString1812(), StringTable.GetString1813(), StringTable.StringAt23()));
            rows.Add(CommandRow(StringTable.GetString1814(), StringTable.GetString1815(), StringTable.StringAt23()));
        }
        rows.Add(CommandRow(StringTable.GetString1816(), StringTable.GetString1722(), StringTable.StringAt23()));
        rows.Add(ActionRow(StringTable.GetString1817(), _ => ShowReceiverInPalette(receiverId), StringTable.StringAt23()));
        return rows;
    }

    private static void EditReceiver(int id)
    {
        // Does nothing under the core console or without a license; otherwise it ensures the main
        // view exists and opens the receiver's editor by id.
        if (ElrotiaPlugin.CoreConsole || !LicenseGuard.EnsureLicensed())
            return;
        PaletteCommands.EnsureMainView().EditReceiverById(id);
    }

    private static void ShowReceiverInPalette(int id)
    {
        // Unlike EditReceiver there is no license check here; under the console nothing happens.
        if (ElrotiaPlugin.CoreConsole)
            return;
        new PaletteCommands().ShowPalette();
        PaletteCommands.RevealReceiverAt(id);
    }

    /// <summary>Stores the symbol's mounting height; zero clears it.</summary>
    private static string SetSymbolHeight(ObjectId oid, object value)
    {
        // Only a double up to 20 is taken; another type, a negative value or anything over 20
        // returns the error text. A value of 0 stores null, so 2.5 is stored as 2.5 while 0
        // removes the height.
        if (value is not double height || height < 0d || height > 20d)
            return StringTable.GetString1818();
        return Mutate(oid,
            (tr, obj) =>
            {
                SymbolHeight.StoreHeight(tr, oid.Database, obj, height > 0d ? height : null);
                return null;
            },
            batch =>
            {
                // The id is queued so the flush refreshes that symbol's height, and Plan makes the
                // flush relabel the plan as well.
                batch.Heights.Add(oid);
                batch.Plan = true;
            });
    }

    /// <summary>Rows of a panel symbol placed on the plan.</summary>
    private static List<Dictionary<string, object>> DescribePanel(ObjectId oid)
    {
        var rows = new List<Dictionary<string, object>>();
        var db = oid.Database;
        int panelId;
        double? height;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            var obj = tr.GetObject(oid, OpenMode.ForRead);
            // A block without the panel id XData yields no rows. The id and the stored height are
            // read before the project is consulted.
            if (PlanReader.ReadIntXData(obj) is not int value)
                return rows;
            panelId = value;
            height = SymbolHeight.Read(obj);
        }
        var host = HostOf(db);
        var panel = host?.Ctx.Panel(panelId);
        // A missing project and a missing panel are shown as one info row with different texts.
        if (host == null || panel == null)
        {
            rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1779(),
                host == null ? StringTable.GetString1777() : StringTable.GetString1819(), StringTable.StringAt23(), false));
            return rows;
        }
        var ctx = host.Ctx;
        AddRows(rows, ctx, StringTable.GetString877(), panelId);
        // The panel tree is rebuilt from all panels on each call. Its Parent gives a (group,
        // panel) pair, shown as the parent's name, a separator and the group number; a panel with
        // no parent shows a fixed text.
        var tree = PanelTree.Build(ctx.Panels);
        string parentText = tree.Parent(panel) is { } parent
            ? $"{parent.Item2.Name}{StringTable.GetString1027()}{parent.Item1.GroupNumber}"
            : StringTable.GetString1822();
        rows.Add(InfoRow(StringTable.GetString1820(), StringTable.GetString1821(), parentText, StringTable.GetString1823(), false));
        // Shows the method MethodOf resolves using the object-wide method, plus a suffix when the
        // panel itself sets no method.
        var method = tree.MethodOf(panel, ctx.ObjectMethod);
        rows.Add(InfoRow(StringTable.GetString1820(), StringTable.GetString1824(),
            (method == CalculationMethod.Rtm ? StringTable.GetString1826() : StringTable.GetString1825())
                + (!panel.Method.HasValue ? StringTable.GetString1827() : StringTable.StringAt23()),
            StringTable.GetString1828(), false));
        // Power, current and power factor share one row, each formatted with its own format
        // string.
        rows.Add(InfoRow(StringTable.GetString1798(), StringTable.GetString1829(),
            $"{FormatNumber(panel.CalculatedPowerKw, StringTable.CachedString505())}{StringTable.GetString1830()}"
                + $"{FormatNumber(panel.CalculatedCurrentA, StringTable.GetString800())}{StringTable.GetString1803()}"
                + $"{FormatNumber(panel.CalculatedPowerFactor, StringTable.CachedString505())}",
            StringTable.StringAt23(), false));
        rows.Add(InfoRow(StringTable.GetString1798(), StringTable.GetString1831(),
            FormatNumber(panel.UpstreamVoltageDropPercent, StringTable.GetString800()) + StringTable.GetString1832(),
            StringTable.StringAt23(), false));
        // The mixed-load line is computed from new lists of the panels and receivers and is shown
        // only when it is non-empty.
        string mixed = new HierarchicalLoads(ctx.Panels.ToList(), ctx.Receivers.ToList(), ctx.ObjectMethod).Mixed(panel)?.Line;
        if (mixed is { Length: > 0 })
            rows.Add(InfoRow(StringTable.GetString1798(), StringTable.GetString1833(), mixed, StringTable.StringAt23(), false));
        rows.Add(Row(StringTable.GetString1785(), StringTable.GetString1786(), StringTable.GetString1787(), height,
            StringTable.GetString1788(), StringTable.GetString1834(), false, null, SetSymbolHeight, null, false));
        // The select action with a command runs that command after selecting the panel; the one
        // without a command opens the palette instead.
        rows.Add(ActionRow(StringTable.GetString1835(), _ => EditPanel(panelId), StringTable.GetString1836()));
        rows.Add(ActionRow(StringTable.GetString1837(), _ => SelectPanel(panelId, StringTable.GetString2004()), StringTable.GetString1838()));
        rows.Add(ActionRow(StringTable.GetString1817(), _ => SelectPanel(panelId, null), StringTable.StringAt23()));
        return rows;
    }

    private static void EditPanel(int id)
    {
        if (ElrotiaPlugin.CoreConsole || !LicenseGuard.EnsureLicensed())
            return;
        PaletteCommands.EnsureMainView().EditPanelById(id);
    }

    /// <summary>Selects the panel in the main view, then opens the palette or runs the command.</summary>
    private static void SelectPanel(int id, string command)
    {
        // Under the console or without a license nothing happens. The main view is ensured before
        // CurrentVm is read; an unknown panel id skips the selection, but the palette or the
        // command still follows.
        if (ElrotiaPlugin.CoreConsole || !LicenseGuard.EnsureLicensed())
            return;
        PaletteCommands.EnsureMainView();
        var vm = PaletteCommands.CurrentVm;
        if (vm != null)
        {
            var panel = vm.Panels.FirstOrDefault(p => p.Model.Id == id);
            if (panel != null)
                vm.SelectPanelCommand.Execute(panel);
        }
        if (command == null)
        {
            new PaletteCommands().ShowPalette();
            return;
        }
        ObvovioPalette.SendCommandString(command);
    }

    /// <summary>Rows of a cable route line: its group, its laying method and elevation.</summary>
    private static List<Dictionary<string, object>> DescribeRoute(ObjectId oid)
    {
        var rows = new List<Dictionary<string, object>>();
        var db = oid.Database;
        List<int> groupIds;
        string layingKey;
        long? linked;
        double? elevation;
        double length;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            // A non-curve object yields no rows. The distinct group ids, laying key, linked tray
            // handle, elevation and length are all read in this transaction.
            if (tr.GetObject(oid, OpenMode.ForRead) is not Curve curve)
                return rows;
            groupIds = RouteCommands.ReadBoxIds(curve).Distinct().ToList();
            layingKey = TrayRouting.ReadNormalizedLayingKey(curve);
            linked = TrayRouting.ReadLinkedHandle(curve);
            elevation = CadEntityHelpers.ReadDoubleXData(curve);
            // Length is the curve distance between the start and end parameters times the drawing
            // unit scale. For example, a distance of 12000 with a scale of 0.001 gives 12.
            length = (curve.GetDistanceAtParameter(curve.EndParam)
                - curve.GetDistanceAtParameter(curve.StartParam)) * PlanRouteBuilder.GetDrawingUnitScale(db);
        }
        var host = HostOf(db);
        // Group ids the project does not know are dropped, so a route with one known and one
        // unknown id is still treated as having a single group.
        var groups = host == null
            ? new List<PanelGroup>()
            : groupIds.Select(groupId => host.Ctx.Group(groupId)).Where(g => g != null).ToList();
        // The rows depend on how many known groups remain. No project gives one info row; exactly
        // one group gives its details and editable fields; none or several give a list of group
        // labels.
        if (host == null)
        {
            rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1839(), StringTable.GetString1777(), StringTable.StringAt23(), false));
        }
        else if (groups.Count == 1)
        {
            var group = groups[0];
            rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1779(),
                group.Panel?.Name ?? StringTable.StringAt23(), StringTable.StringAt23(), false));
            rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1783(),
                StringTable.GetString1618() + group.GroupNumber, StringTable.StringAt23(), false));
            // These fields use the group target, whose setter goes back through TargetIdOf. An
            // edit therefore succeeds only while the route still carries exactly one distinct
            // group id.
            AddRows(rows, host.Ctx, StringTable.StringAt34(), group.Id);
            // The RCD row appears only when CommonRcd finds one for the group.
            string rcd = CommonRcdName(group);
            if (rcd != null)
                rows.Add(InfoRow(StringTable.GetString1820(), StringTable.GetString1840(),
                    StringTable.GetString1841() + rcd, StringTable.GetString1842(), false));
            string drop = group.VoltageDropPercent is double percent
                ? FormatNumber(percent, StringTable.GetString800()) + StringTable.GetString1805()
                : StringTable.GetString1804();
            rows.Add(InfoRow(StringTable.GetString1798(), StringTable.GetString1843(),
                FormatNumber(group.CalculatedCurrentA, StringTable.GetString800()) + StringTable.GetString1803() + drop,
                StringTable.StringAt23(), false));
            // The cable length in metres gets a suffix that depends on whether the group has a
            // non-empty route tree. Without a computed length a fixed text is shown.
            string cable = group.CableLengthM is double metres
                ? FormatNumber(metres, StringTable.CachedString507()) + StringTable.GetString1845()
                    + (group.RouteTree is { Count: > 0 } ? StringTable.GetString1847() : StringTable.GetString1846())
                : StringTable.GetString1792();
            rows.Add(InfoRow(StringTable.GetString1798(), StringTable.GetString1844(), cable, StringTable.GetString1848(), false));
        }
        else
        {
            rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1849(),
                groups.Count == 0 ? StringTable.GetString1850() : string.Join(StringTable.CachedString518(), groups.Select(GroupLabel)),
                StringTable.GetString1851(), false));
        }
        // Options are the assignable laying methods. A route linked to a tray shows the tray
        // method whatever its own key says, and a current method that is not assignable is put
        // first so the window can still display it.
        var ways = LayingMethods.Assignable.Select(way => way.Name).ToList();
        string current = linked.HasValue
            ? LayingMethods.Get(StringTable.GetString1742()).Name
            : LayingMethods.Get(layingKey).Name;
        if (!ways.Contains(current))
            ways.Insert(0, current);
        rows.Add(Row(StringTable.GetString836(), StringTable.GetString1852(), StringTable.GetString1853(), current,
            StringTable.StringAt23(), StringTable.GetString1854(), false, ways.ToArray(),
            (id, v) =>
            {
                // The chosen name must match an assignable method. The method's key is written to
                // the curve, and Laying makes the flush rerun the tray layout.
                var way = LayingMethods.Assignable.FirstOrDefault(w => w.Name == v as string);
                if (way == null)
                    return StringTable.GetString4675();
                return Mutate(id, (tr, obj) =>
                {
                    TrayRouting.WriteLayingKey(tr, db, obj, way.Key);
                    return null;
                }, batch => batch.Laying = true);
            }, null, false));
        rows.Add(Row(StringTable.GetString836(), StringTable.GetString1855(), StringTable.GetString1787(), elevation,
            StringTable.GetString1788(), StringTable.GetString1856(), false, null,
            (id, v) =>
            {
                // Elevation must be from 0 to 50 inclusive. The negated test also refuses NaN,
                // because NaN fails both comparisons.
                if (v is not double e || !(e >= 0d && e <= 50d))
                    return StringTable.GetString4669();
                return Mutate(id, (tr, obj) =>
                {
                    CadEntityHelpers.WriteDoubleXData(tr, db, obj, e);
                    return null;
                }, batch => batch.Laying = true);
            }, null, false));
        // The length row is read-only and uses the same unit text as the cable row.
        rows.Add(InfoRow(StringTable.GetString836(), StringTable.GetString1857(),
            FormatNumber(length, StringTable.GetString800()) + StringTable.GetString1845(), StringTable.StringAt23(), false));
        // Palette commands for routes follow. For a single group, an extra action selects its
        // panel and opens the palette.
        AddPaletteRows(rows, StringTable.GetString1743());
        if (groups.Count == 1)
        {
            int panelId = groups[0].PanelId;
            rows.Add(ActionRow(StringTable.GetString1858(), _ => SelectPanel(panelId, null), StringTable.StringAt23()));
        }
        return rows;
    }

    private static string CommonRcdName(PanelGroup group)
    {
        // The name of the RCD CommonRcd finds for the group, or null when it finds none.
        return CommonRcd.Of(group)?.Name;
    }

    /// <summary>Rows of a device block marked for the plan.</summary>
    private static List<Dictionary<string, object>> DescribeDeviceBlock(ObjectId oid)
    {
        var rows = new List<Dictionary<string, object>>();
        double? height;
        using (var tr = oid.Database.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
            height = SymbolHeight.Read(tr.GetObject(oid, OpenMode.ForRead));
        // Device blocks have no project data: their rows are a fixed description, the symbol
        // height and two command rows.
        rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1859(), StringTable.GetString1860(), StringTable.GetString1861(), false));
        rows.Add(Row(StringTable.GetString1785(), StringTable.GetString1786(), StringTable.GetString1787(), height,
            StringTable.GetString1788(), StringTable.GetString1862(), false, null, SetSymbolHeight, null, false));
        rows.Add(CommandRow(StringTable.GetString1863(), StringTable.GetString1864(), StringTable.StringAt23()));
        rows.Add(CommandRow(StringTable.GetString1865(), StringTable.GetString1866(), StringTable.StringAt23()));
        return rows;
    }

    /// <summary>Rows of a light-control device block.</summary>
    private static List<Dictionary<string, object>> DescribeControlDevice(ObjectId oid)
    {
        var rows = new List<Dictionary<string, object>>();
        double? height;
        string name = StringTable.StringAt23();
        using (var tr = oid.Database.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            var obj = tr.GetObject(oid, OpenMode.ForRead);
            height = SymbolHeight.Read(obj);
            // The block name is appended to the description only when the object is a block
            // reference with a non-empty name.
            if (obj is BlockReference block)
                name = block.Name;
        }
        rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1859(),
            StringTable.GetString1867() + (name.Length > 0
                ? StringTable.CachedString703() + name + StringTable.StringAt364()
                : StringTable.StringAt23()),
            StringTable.GetString1868(), false));
        // The help text embeds 0.9 formatted in the Ru culture.
        rows.Add(Row(StringTable.GetString1785(), StringTable.GetString1786(), StringTable.GetString1787(), height,
            StringTable.GetString1788(),
            StringTable.GetString1869() + FormatNumber(0.9, StringTable.CachedString505()) + StringTable.GetString1870(),
            false, null, SetSymbolHeight, null, false));
        rows.Add(CommandRow(StringTable.GetString1871(), StringTable.GetString1872(), StringTable.StringAt23()));
        return rows;
    }

    /// <summary>Rows of a cable tray line.</summary>
    private static List<Dictionary<string, object>> DescribeTray(ObjectId oid)
    {
        var rows = new List<Dictionary<string, object>>();
        TrayPlacement tray;
        using (var tr = oid.Database.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
            tray = TrayData.ReadTrayData(tr.GetObject(oid, OpenMode.ForRead));
        // An object whose tray data cannot be read yields no rows. Each tray setter below clones
        // the stored placement, changes one value and passes it to EditTray, which checks for
        // clashes before writing.
        if (tray == null)
            return rows;
        // Size options are the catalog titles without duplicates. A size not in the catalog shows
        // its title or, failing that, its code, and is placed first.
        var sizes = TrayCatalog.All.Select(size => size.Title).Distinct().ToList();
        string currentSize = tray.Size?.Title ?? tray.Code;
        if (!sizes.Contains(currentSize))
            sizes.Insert(0, currentSize);
        rows.Add(Row(StringTable.GetString1873(), StringTable.GetString1874(), StringTable.GetString1853(), currentSize,
            StringTable.StringAt23(), StringTable.GetString1875(), false, sizes.ToArray(),
            (id, v) =>
            {
                // An unknown title is refused before anything is read from the drawing.
                var size = TrayCatalog.All.FirstOrDefault(s => s.Title == v as string);
                if (size == null)
                    return StringTable.GetString4668();
                return EditTray(id, t =>
                {
                    var copy = t.Clone();
                    copy.Code = size.Code;
                    return copy;
                });
            }, null, false));
        rows.Add(Row(StringTable.GetString1873(), StringTable.GetString1876(), StringTable.GetString1082(), tray.Cover,
            StringTable.StringAt23(), StringTable.StringAt23(), false, null,
            (id, v) => EditTray(id, t =>
            {
                var copy = t.Clone();
                // Any non-bool value sets the cover to false.
                copy.Cover = v is bool cover && cover;
                return copy;
            }), null, false));
        rows.Add(Row(StringTable.GetString1873(), StringTable.GetString1877(), StringTable.GetString1787(), tray.ElevationM,
            StringTable.GetString1788(), StringTable.GetString1878(), false, null,
            (id, v) =>
            {
                // Uses the same 0 to 50 range as route elevations, with NaN refused.
                if (v is not double e || !(e >= 0d && e <= 50d))
                    return StringTable.GetString4669();
                return EditTray(id, t =>
                {
                    var copy = t.Clone();
                    copy.ElevationM = e;
                    return copy;
                });
            }, null, false));
        // The options are all entries of TrayMount.All by name; the current value is shown through
        // TrayMount.Get.
        var mountings = TrayMount.All.Select(way => way.Name).ToArray();
        rows.Add(Row(StringTable.GetString1873(), StringTable.GetString1879(), StringTable.GetString1853(),
            TrayMount.Get(tray.Mounting).Name, StringTable.StringAt23(), StringTable.StringAt23(), false, mountings,
            (id, v) =>
            {
                var mounting = TrayMount.All.FirstOrDefault(way => way.Name == v as string);
                if (mounting == null)
                    return StringTable.GetString4670();
                return EditTray(id, t =>
                {
                    var copy = t.Clone();
                    copy.Mounting = mounting.Value;
                    return copy;
                });
            }, null, false));
        rows.Add(Row(StringTable.GetString1873(), StringTable.GetString1880(), StringTable.GetString1787(), tray.SupportStepM,
            StringTable.GetString1788(), StringTable.StringAt23(), false, null,
            (id, v) =>
            {
                // The support step must be above 0.1 and at most 6, so 0.1 itself is refused.
                if (v is not double step || !(step > 0.1 && step <= 6d))
                    return StringTable.GetString4671();
                return EditTray(id, t =>
                {
                    var copy = t.Clone();
                    copy.SupportStepM = step;
                    return copy;
                });
            }, null, false));
        rows.Add(Row(StringTable.GetString1873(), StringTable.GetString1881(), StringTable.GetString1787(), tray.LimitPercent,
            StringTable.GetString1882(), StringTable.GetString1883(), false, null,
            (id, v) =>
            {
                // The limit must be from 0 to 100, and 0 stores null: 40 is kept, while 0 clears
                // the limit.
                if (v is not double limit || !(limit >= 0d && limit <= 100d))
                    return StringTable.GetString4672();
                return EditTray(id, t =>
                {
                    var copy = t.Clone();
                    copy.LimitPercent = limit > 0d ? limit : null;
                    return copy;
                });
            }, null, false));
        // The drops row and the row after it are read-only.
        rows.Add(InfoRow(StringTable.GetString1873(), StringTable.GetString1884(), DropsText(tray), StringTable.GetString1885(), false));
        rows.Add(InfoRow(StringTable.GetString1798(), StringTable.GetString1886(), StringTable.GetString1887(), StringTable.StringAt23(), false));
        AddPaletteRows(rows, StringTable.GetString1742());
        return rows;
    }

    private static string DropsText(TrayPlacement tray)
    {
        // Each end's text is empty when that end has no drop, and only parts with a non-zero
        // length are kept. With neither drop a default text is shown; otherwise the parts are
        // joined.
        var parts = new[]
            {
                DropText(tray.DropStart, StringTable.GetString1888()),
                DropText(tray.DropEnd, StringTable.GetString1889()),
            }
            .Where(part => part.Length > 0)
            .ToList();
        if (parts.Count != 0)
            return string.Join(StringTable.CachedString518(), parts);
        return StringTable.CachedString515();
    }

    /// <summary>Applies a tray change unless the new size and elevation clash with another tray.</summary>
    private static string EditTray(ObjectId oid, Func<TrayPlacement, TrayPlacement> change)
    {
        var db = oid.Database;
        TrayPlacement current;
        // The current placement is reread here rather than taken from the rows, so the change
        // applies to what the drawing holds now.
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
            current = TrayData.ReadTrayData(tr.GetObject(oid, OpenMode.ForRead));
        if (current == null)
            return StringTable.GetString1890();
        // The change runs on the reread placement. A result whose Size is null is refused before
        // the clash check.
        var now = change(current);
        var size = now.Size;
        if (size == null)
            return StringTable.GetString1891();
        // Clash detection runs on all tray lines, with this tray's line replaced by a copy
        // carrying the new size and elevation, and only clashes involving this handle count. The
        // first such clash is reported with the other tray and the overlap, and nothing is
        // written.
        long handle = oid.Handle.Value;
        var clash = TrayStacks.Clashes(TrayData.LoadTrayLines(db, null)
                .Select(line => line.Handle == handle ? line with { Size = size, ElevationM = now.ElevationM } : line)
                .ToList())
            .FirstOrDefault(c => c.Lower.Handle == handle || c.Upper.Handle == handle);
        if (clash != null)
        {
            var other = clash.Upper.Handle == handle ? clash.Lower : clash.Upper;
            return $"{StringTable.GetString1892()}{size.Mark}{StringTable.GetString1893()}{TrayLine.LevelText(now.ElevationM)}"
                + $"{StringTable.StringAt46()}{TrayStacks.Text(other, clash.OverlapM)}{StringTable.StringAt196()}";
        }
        // Without a clash the new placement is written through Mutate, and Trays makes the flush
        // rebuild the tray labels.
        return Mutate(oid, (tr, obj) =>
        {
            TrayData.WriteTrayData(tr, db, (Entity)obj, now);
            return null;
        }, batch => batch.Trays = true);
    }

    /// <summary>The outline a room is kept on: the linked outline if there is one, else the given one.</summary>
    private static Polyline ResolveRoomOutline(Transaction tr, Database db, Polyline outline)
    {
        // The outline's openings XData may hold the handle of a linked outline. Only a live
        // polyline behind that handle is used; otherwise the given outline keeps the data.
        if (RoomCommands.ReadOpeningsXData(outline) is long handle
            && db.TryGetObjectId(new Handle(handle), out var linkedId) && !linkedId.IsErased
            && tr.GetObject(linkedId, OpenMode.ForRead) is Polyline linked)
            return linked;
        return outline;
    }

    private static RoomData? ReadRoomData(Polyline outline)
    {
        // The buffer starts with the application name entry, so the name and note sit at indexes 1
        // and 2. Fewer than three entries means the outline has no room data.
        using var xd = outline.GetXDataForApplication(StringTable.GetString1744());
        var data = xd?.AsArray();
        if (data == null || data.Length < 3)
            return null;
        string name = data[1].Value as string ?? StringTable.StringAt23();
        string note = data[2].Value as string ?? StringTable.StringAt23();
        // Optional entries fall back to null: a height of 0 or less, an empty extra text and an
        // empty tag. For example, a buffer of four entries with height 0 reads as a name, a note,
        // no height and no extra text or tag.
        double? height = data.Length > 3 && data[3].Value is double h && h > 0d ? h : null;
        string extra = data.Length > 4 && data[4].Value is string e && e.Length > 0 ? e : null;
        string tag = data.Length > 5 && data[5].Value is string t && t.Length > 0 ? t : null;
        return (name, note, height, extra, tag, RoomCommands.ReadPassageFlag(data));
    }

    /// <summary>Changes a room's data and refreshes its tag.</summary>
    private static string EditRoom(ObjectId oid, Func<RoomData, (RoomData Room, string Error)> change)
    {
        // The target is resolved to the linked outline first, in a read transaction, because
        // Mutate opens whatever object it is given for write.
        var db = oid.Database;
        var target = oid;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
            target = ResolveRoomOutline(tr, db, (Polyline)tr.GetObject(oid, OpenMode.ForRead)).ObjectId;
        // The room data is read again inside the write transaction. Missing data, or an error from
        // the change function, aborts the write and returns the text.
        return Mutate(target, (tr, obj) =>
        {
            var outline = (Polyline)obj;
            if (ReadRoomData(outline) is not { } room)
                return StringTable.GetString4677();
            var (changed, error) = change(room);
            if (error != null)
                return error;
            // After the XData is written, the room tag is updated in model space, with its layer
            // and text style ensured first. No batch mark is passed, so the flush refreshes
            // nothing for rooms.
            RoomCommands.WriteRoomXData(outline, changed.Name, changed.Note, changed.Height, changed.Extra, changed.Tag, changed.Passage);
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            RoomCommands.EnsureLayer(tr, db, StringTable.GetString2840(), 7, true);
            DrawingScale.EnsureTextStyle(tr, db, StringTable.GetString1993());
            RoomCommands.UpdateRoomTag(tr, db, space, outline, changed.Name);
            return null;
        }, null);
    }

    /// <summary>Rows of a room outline: its data, each editable through <see cref="EditRoom"/>, and its area.</summary>
    private static List<Dictionary<string, object>> DescribeRoom(ObjectId oid)
    {
        var rows = new List<Dictionary<string, object>>();
        var db = oid.Database;
        RoomData? data;
        double area;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            // Both the data and the area come from the resolved outline. The area is scaled by the
            // square of the unit scale, so 20,000,000 with a scale of 0.001 gives 20.
            var outline = ResolveRoomOutline(tr, db, (Polyline)tr.GetObject(oid, OpenMode.ForRead));
            data = ReadRoomData(outline);
            area = outline.Area * Math.Pow(PlanRouteBuilder.GetDrawingUnitScale(db), 2);
        }
        // Without room data no rows are shown at all, not even the palette commands.
        if (data is not { } room)
            return rows;
        string group = StringTable.GetString1894();
        // Trims the entered value, mapping a non-string to the fallback text first.
        string Text(object v) => (v as string ?? StringTable.StringAt23()).Trim();
        // Each setter rebuilds the tuple with one element replaced and the rest taken from the
        // data EditRoom rereads, so edits to different fields do not overwrite each other.
        rows.Add(Row(group, StringTable.GetString1895(), PropertyField.Text, room.Name, StringTable.StringAt23(), StringTable.StringAt23(), false, null,
            (id, v) => EditRoom(id, r => ((Text(v), r.Note, r.Height, r.Extra, r.Tag, r.Passage), null)), null, false));
        rows.Add(Row(group, StringTable.GetString1896(), PropertyField.Text, room.Note, StringTable.StringAt23(), StringTable.StringAt23(), false, null,
            (id, v) => EditRoom(id, r => ((r.Name, Text(v), r.Height, r.Extra, r.Tag, r.Passage), null)), null, false));
        // Height must be from 0 to 50 inclusive, and 0 clears it. Anything else, NaN included,
        // returns the error text without touching the drawing.
        rows.Add(Row(group, StringTable.GetString1897(), StringTable.GetString1787(), room.Height, StringTable.GetString1788(), StringTable.GetString1898(), false, null,
            (id, v) => v is double h && h >= 0d && h <= 50d
                ? EditRoom(id, r => ((r.Name, r.Note, h > 0d ? h : null, r.Extra, r.Tag, r.Passage), null))
                : StringTable.GetString4669(), null, false));
        // A missing passage flag shows as false, and a non-bool value stores false.
        rows.Add(Row(group, StringTable.GetString1899(), StringTable.GetString1082(), room.Passage ?? false, StringTable.StringAt23(), StringTable.GetString1900(), false, null,
            (id, v) => EditRoom(id, r => ((r.Name, r.Note, r.Height, r.Extra, r.Tag, v is bool p && p), null)), null, false));
        // Extra and tag texts that are empty after trimming are stored as null.
        rows.Add(Row(group, StringTable.GetString1901(), PropertyField.Text, room.Extra, StringTable.StringAt23(), StringTable.StringAt23(), false, null,
            (id, v) => EditRoom(id, r => ((r.Name, r.Note, r.Height, Text(v) is { Length: > 0 } e ? e : null, r.Tag, r.Passage), null)), null, false));
        rows.Add(Row(group, StringTable.GetString1902(), PropertyField.Text, room.Tag, StringTable.StringAt23(), StringTable.StringAt23(), false, null,
            (id, v) => EditRoom(id, r => ((r.Name, r.Note, r.Height, r.Extra, Text(v) is { Length: > 0 } t ? t : null, r.Passage), null)), null, false));
        rows.Add(InfoRow(group, StringTable.GetString1903(), FormatNumber(area) + StringTable.GetString1904(), StringTable.StringAt23(), false));
        AddPaletteRows(rows, StringTable.GetString1745());
        return rows;
    }

    /// <summary>Rows of an object lying on a floor.</summary>
    private static List<Dictionary<string, object>> DescribeFloor(ObjectId oid)
    {
        var rows = new List<Dictionary<string, object>>();
        var db = oid.Database;
        Floor floor = null;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            if (tr.GetObject(oid, OpenMode.ForRead) is Entity entity)
            {
                try
                {
                    // Reading the geometric extents can throw for some entities. That exception is
                    // swallowed and leaves the object with no floor.
                    var extents = entity.GeometricExtents;
                    // Floors are loaded from the drawing on each call and matched at the centre of
                    // the extents; extents from (0,0) to (10,4) test the point (5,2).
                    floor = Floor.At(FloorStore.LoadFloors(db),
                        (extents.MinPoint.X + extents.MaxPoint.X) / 2d,
                        (extents.MinPoint.Y + extents.MaxPoint.Y) / 2d);
                }
                catch
                {
                }
            }
        }
        rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1906(),
            floor?.Name ?? StringTable.GetString1909(), StringTable.StringAt23(), false));
        if (floor != null)
        {
            rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1910(),
                Floor.Level(floor.LevelM), StringTable.StringAt23(), false));
            rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1911(),
                FormatNumber(floor.CeilingHeightM, StringTable.CachedString505()) + StringTable.GetString1845(),
                StringTable.StringAt23(), false));
            // For a copied floor, the master is looked up by MasterId in a fresh load. A master
            // that cannot be found adds no hint row.
            if (floor.IsCopy)
            {
                rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1912(),
                    StringTable.GetString1913(), StringTable.StringAt23(), false));
                var master = FloorStore.LoadFloors(db).FirstOrDefault(f => f.Id == floor.MasterId);
                if (master != null)
                    rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1914(),
                        floor.CopyHint(master.Name), StringTable.StringAt23(), false));
            }
        }
        rows.Add(CommandRow(StringTable.GetString1915(), StringTable.GetString1916(), StringTable.StringAt23()));
        rows.Add(CommandRow(StringTable.GetString1917(), StringTable.GetString1918(), StringTable.StringAt23()));
        return rows;
    }

    private static string MarkOf(DBObject obj)
    {
        // Marks are tried in table order and the first application found wins, so an object
        // carrying several marks shows the earliest one.
        foreach (var (app, title) in Marks)
        {
            if (BindByXData(obj, app))
                return title;
        }
        return null;
    }

    /// <summary>The plan object an annotation belongs to, found through its leader, route or
    /// handle XData.</summary>
    private static ObjectId FindOwner(Transaction tr, DBObject obj)
    {
        var db = obj.Database;
        // Links are tried in order: the leader link, then the route XData, then any handle held in
        // the object's raw XData. Each candidate counts only if it resolves to an owner kind.
        if (LeaderLayout.ReadXDataLink(obj) is { } link && ResolveOwner(tr, db, link.Item1) is ObjectId leaderOwner)
            return leaderOwner;
        if (RouteLayout.ReadRouteXData(obj) is { } route && ResolveOwner(tr, db, route.Item2) is ObjectId routeOwner)
            return routeOwner;
        // XData here is the whole buffer for all applications, and it is disposed after the scan.
        using var xd = obj.XData;
        if (xd == null)
            return ObjectId.Null;
        foreach (TypedValue value in xd.AsArray())
        {
            long? handle = null;
            // A 1005 entry holds a database handle as hex text. A 1000 string of at least two
            // characters that parses as hex is also tried, so "2F3A" gives 0x2F3A.
            if (value.TypeCode == 1005 && value.Value is string hex
                && long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long fromHandle))
                handle = fromHandle;
            else if (value.TypeCode == 1000 && value.Value is string text && text.Length >= 2
                && long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long fromText))
                handle = fromText;
            // The object's own handle is skipped so it cannot be its own owner.
            if (handle is long h && h != obj.Handle.Value && ResolveOwner(tr, db, h) is ObjectId owner)
                return owner;
        }
        return ObjectId.Null;
    }

    private static ObjectId? ResolveOwner(Transaction tr, Database db, long handle)
    {
        try
        {
            // Missing, erased or invalid handles give null, and so does any exception. Only
            // objects whose kind is in OwnerKinds count, so annotations, floor objects and
            // document objects are never owners.
            if (!db.TryGetObjectId(new Handle(handle), out var id) || id.IsErased || !id.IsValid)
                return null;
            return OwnerKinds.Contains(Kind(tr, tr.GetObject(id, OpenMode.ForRead))) ? id : null;
        }
        catch
        {
            return null;
        }
    }

    private static string KindTitle(string kind)
    {
        // Gives the title for an owner kind. The two receiver kinds have separate titles, and any
        // other kind gets the last, default title.
        if (kind == StringTable.GetString1738()) return StringTable.GetString1919();
        if (kind == StringTable.GetString1739()) return StringTable.GetString1920();
        if (kind == StringTable.GetString877()) return StringTable.GetString1921();
        if (kind == StringTable.GetString1743()) return StringTable.GetString1922();
        if (kind == StringTable.GetString1741()) return StringTable.GetString1923();
        if (kind == StringTable.GetString1742()) return StringTable.GetString1924();
        if (kind == StringTable.GetString1745()) return StringTable.GetString1925();
        if (kind == StringTable.GetString1740()) return StringTable.GetString1926();
        return StringTable.GetString1927();
    }

    /// <summary>Rows of an annotation: its mark and the object it belongs to.</summary>
    private static List<Dictionary<string, object>> DescribeAnnotation(ObjectId oid)
    {
        var rows = new List<Dictionary<string, object>>();
        // The transaction stays open for the whole method because FindOwner and Kind read further
        // objects through it.
        using var tr = oid.Database.TransactionManager.StartOpenCloseTransaction();
        using (TransactionScopes.CreateCommitScope(tr))
        {
            var obj = tr.GetObject(oid, OpenMode.ForRead);
            rows.Add(InfoRow(StringTable.GetString1774(), StringTable.CachedString733(),
                MarkOf(obj) ?? StringTable.GetString1928(), StringTable.GetString1929(), false));
            // The import row appears only when TxImport reads a stamp from the object.
            if (TxImport.ReadStamp(obj) != null)
                rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1930(),
                    StringTable.GetString1931(), StringTable.StringAt23(), false));
            var owner = FindOwner(tr, obj);
            if (!owner.IsNull)
            {
                // The owner's kind is computed again to pick its title, and the action row selects
                // the owner in the editor.
                string kind = Kind(tr, tr.GetObject(owner, OpenMode.ForRead));
                rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1932(), KindTitle(kind), StringTable.StringAt23(), false));
                rows.Add(ActionRow(StringTable.GetString1933(), _ => SelectObject(owner), StringTable.GetString1934()));
            }
            return rows;
        }
    }

    private static void SelectObject(ObjectId id)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // Needs an active document and a live id; a failing selection is ignored.
        if (doc == null || id.IsErased)
            return;
        try
        {
            doc.Editor.SetImpliedSelection(new[] { id });
        }
        catch
        {
        }
    }

    /// <summary>The generated document an object belongs to, read from the name of its group.</summary>
    private static (DocumentKind Kind, int Id)? DocumentKindOf(Transaction tr, DBObject obj)
    {
        var reactors = obj.GetPersistentReactorIds();
        // An object with no persistent reactors belongs to no generated document.
        if (reactors == null)
            return null;
        foreach (ObjectId reactorId in reactors)
        {
            // Only reactors whose DXF class name matches the string-table name are opened, which
            // makes the cast to Group hold; null and erased reactors are skipped.
            if (reactorId.IsNull || reactorId.IsErased || reactorId.ObjectClass.DxfName != StringTable.GetString1935())
                continue;
            string name = ((Autodesk.AutoCAD.DatabaseServices.Group)tr.GetObject(reactorId, OpenMode.ForRead)).Name
                ?? StringTable.StringAt23();
            // Group names must start with the common prefix. Each document kind extends that
            // prefix with its own kind and a separator, and the rest of the name must parse as an
            // integer: the kind's prefix followed by 12 gives 12, while a trailing letter gives no
            // match. The first group and kind that match win.
            if (!name.StartsWith(StringTable.CachedString579(), StringComparison.Ordinal))
                continue;
            foreach (var kind in DocKinds)
            {
                string prefix = StringTable.CachedString579() + kind.Kind + StringTable.CachedString580();
                if (name.StartsWith(prefix, StringComparison.Ordinal)
                    && int.TryParse(name.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                    return (kind, number);
            }
        }
        return null;
    }

    /// <summary>Rows of an object belonging to a generated document.</summary>
    private static List<Dictionary<string, object>> DescribeDocumentObject(ObjectId oid)
    {
        var rows = new List<Dictionary<string, object>>();
        var db = oid.Database;
        (DocumentKind Kind, int Id)? found;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
            found = DocumentKindOf(tr, tr.GetObject(oid, OpenMode.ForRead));
        // An object that belongs to no generated document yields no rows.
        if (found is not { } match)
            return rows;
        var (kind, number) = match;
        // For per-panel kinds the number is a panel id, and the panel's name is appended when the
        // project knows it.
        string panelName = kind.ByPanel ? HostOf(db)?.Ctx.Panel(number)?.Name : null;
        rows.Add(InfoRow(StringTable.GetString1774(), StringTable.GetString1936(),
            kind.Title + (panelName != null ? StringTable.StringAt46() + panelName : StringTable.StringAt23()),
            StringTable.GetString1937(), false));
        string command = kind.Command;
        // Kinds without a command get only the description row.
        if (command != null)
        {
            // Per-panel kinds select the panel, then run the command, and also offer the panel
            // editor. The other kinds send the command directly, but only outside the console and
            // with a license.
            if (kind.ByPanel)
            {
                rows.Add(ActionRow(StringTable.GetString1938(), _ => SelectPanel(number, command), StringTable.GetString1939()));
                rows.Add(ActionRow(StringTable.GetString1835(), _ => EditPanel(number), StringTable.StringAt23()));
            }
            else
            {
                rows.Add(ActionRow(StringTable.GetString1938(), _ =>
                {
                    if (!ElrotiaPlugin.CoreConsole && LicenseGuard.EnsureLicensed())
                        ObvovioPalette.SendCommandString(command);
                }, StringTable.GetString1939()));
            }
        }
        return rows;
    }

    /// <summary>Prints the model space objects grouped by kind with their common rows.</summary>
    internal static void ListGroupedObjects(Document doc)
    {
        var db = doc.Database;
        var ed = doc.Editor;
        var byKind = new Dictionary<string, List<ObjectId>>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            // Each model-space object is classified with Kind, and objects whose kind has zero
            // length are skipped.
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                string kind = Kind(tr, tr.GetObject(id, OpenMode.ForRead));
                if (kind.Length == 0)
                    continue;
                if (!byKind.TryGetValue(kind, out var ids))
                    byKind[kind] = ids = new List<ObjectId>();
                ids.Add(id);
            }
        }
        // Kinds are printed in key order. The provider title comes from the property host for the
        // first object, and only the common rows of the first two objects are listed.
        foreach (var pair in byKind.OrderBy(p => p.Key))
        {
            var provider = Obvovio.Acad.PropertyHost.Find(pair.Value[0]);
            ed.WriteMessage($"{StringTable.GetString1940()}{pair.Key}{StringTable.CachedString500()}{pair.Value.Count}"
                + $"{StringTable.GetString1941()}{provider?.Item2}{StringTable.CachedString637()}");
            foreach (var row in Obvovio.Acad.PropertyHost.Common(pair.Value.Take(2).ToList()))
            {
                // Each row prints its group, its label and either its value or a marker when the
                // row has that extra key. An editable marker follows when it has a setter and is
                // not locked, and an action marker when it has the command kind.
                ed.WriteMessage($"{StringTable.GetString1942()}{CellText(row, StringTable.StringAt34())}{StringTable.GetString1943()}"
                    + $"{CellText(row, StringTable.StringAt60())}{StringTable.GetString1054()}"
                    + $"{(row.ContainsKey(StringTable.StringAt62()) ? StringTable.GetString1944() : CellText(row, StringTable.StringAt61()))}"
                    + (row.ContainsKey(StringTable.GetString1752()) && !row.ContainsKey(StringTable.GetString1750())
                        ? StringTable.GetString1945()
                        : StringTable.StringAt23())
                    + (CellText(row, StringTable.GetString1748()) == StringTable.GetString1754()
                        ? StringTable.GetString1946()
                        : StringTable.StringAt23()));
            }
        }
        // The report ends with the number of kinds and the drawing's undo counter.
        ed.WriteMessage($"{StringTable.GetString1947()}{byKind.Count}{StringTable.GetString1948()}{ReadUndoCounter(db)}{StringTable.StringAt56()}");
    }

    private static string CellText(Dictionary<string, object> row, string key)
    {
        // A missing key gives the fallback text. Doubles use a string-table format in the Ru
        // culture, and bools one of two fixed texts; the true text is the one RunSetCommand
        // accepts as true.
        if (!row.TryGetValue(key, out var value))
            return StringTable.StringAt23();
        return value switch
        {
            double number => number.ToString(StringTable.CachedString509(), Ru),
            bool flag => flag ? StringTable.CachedString513() : StringTable.CachedString515(),
            _ => value?.ToString() ?? StringTable.StringAt23(),
        };
    }

    /// <summary>Scripted step: sets one row of the first objects of a kind through the window's
    /// own edit hook.</summary>
    internal static void RunSetCommand(Document doc)
    {
        var ed = doc.Editor;
        // Each call takes the next step of the set script. A step has the parts kind|label|value
        // and an optional count; fewer than three parts prints the usage text.
        string[] args = NextStep(StringTable.GetString1949(), ref _setStep).Split('|', StringSplitOptions.None);
        if (args.Length < 3)
        {
            ed.WriteMessage(StringTable.GetString1950());
            return;
        }
        // The count defaults to 1 and also falls back to 1 when it does not parse. A fourth part
        // of 3 updates the first three matching objects in model-space order.
        int count = args.Length > 3 && int.TryParse(args[3], out int parsed) ? parsed : 1;
        var ids = new List<ObjectId>();
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
            {
                if (Kind(tr, tr.GetObject(id, OpenMode.ForRead)) == args[0])
                    ids.Add(id);
            }
        }
        ids = ids.Take(count).ToList();
        // The row is looked up by label among the rows common to the chosen objects. It must carry
        // a setter of the window's delegate type; otherwise the kind, count and label are printed.
        var row = Obvovio.Acad.PropertyHost.Common(ids).FirstOrDefault(r => CellText(r, StringTable.StringAt60()) == args[1]);
        if (row == null || !row.TryGetValue(StringTable.GetString1752(), out var setter)
            || setter is not Func<ObjectId, object, string> set)
        {
            ed.WriteMessage($"{StringTable.GetString1951()}{args[0]}{StringTable.CachedString712()}{ids.Count}"
                + $"{StringTable.GetString1952()}{args[1]}{StringTable.GetString1250()}");
            return;
        }
        string kind = CellText(row, StringTable.GetString1748());
        object value;
        // Values are converted by row kind. Numbers accept a comma as decimal separator, so 2,5
        // becomes 2.5; booleans are true only for the text CellText prints for true; anything else
        // is passed on as text.
        if (kind == StringTable.GetString1787())
            value = double.Parse(args[2].Replace(',', '.'), CultureInfo.InvariantCulture);
        else if (kind == StringTable.GetString1082())
            value = args[2] == StringTable.CachedString513();
        else
            value = args[2];
        // Each object goes through the Guard-wrapped setter, so SetField and batching run just as
        // they do from the window, and errors are printed instead of thrown.
        foreach (var id in ids)
        {
            string error = set(id, value);
            if (error != null)
                ed.WriteMessage(StringTable.GetString1953() + error);
        }
        ed.WriteMessage($"{StringTable.GetString1954()}{args[1]}{StringTable.GetString1955()}{args[2]}{StringTable.GetString1956()}"
            + $"{ids.Count}{StringTable.GetString1957()}{ReadUndoCounter(doc.Database)}{StringTable.StringAt56()}");
    }

    /// <summary>The next step of a script held in an environment variable.</summary>
    private static string NextStep(string variable, ref int step)
    {
        // The variable holds steps separated by a string-table separator. Each call returns the
        // step at the counter and advances it; past the end it returns the fallback text without
        // advancing.
        string[] steps = (Environment.GetEnvironmentVariable(variable) ?? StringTable.StringAt23())
            .Split(new[] { StringTable.GetString1958() }, StringSplitOptions.None);
        if (step >= steps.Length)
            return StringTable.StringAt23();
        return steps[step++];
    }

    /// <summary>Scripted step: sets a domain field directly, without a drawing object.</summary>
    internal static void RunPokeCommand(Document doc)
    {
        string[] args = NextStep(StringTable.GetString1959(), ref _pokeStep).Split('|', StringSplitOptions.None);
        // A step with fewer than three parts skips the host lookup, so a short step and a missing
        // project print the same message.
        var host = args.Length >= 3 ? HostOf(doc.Database) : null;
        if (host == null)
        {
            doc.Editor.WriteMessage(StringTable.GetString1960());
            return;
        }
        int targetId;
        // The target is the first receiver, the first panel or, for any other kind, the first
        // group of any panel.
        if (args[0] == StringTable.GetString1738())
            targetId = host.Ctx.Receivers.First().Id;
        else if (args[0] == StringTable.GetString877())
            targetId = host.Ctx.Panels.First().Id;
        else
            targetId = host.Ctx.Panels.SelectMany(panel => panel.Groups).First().Id;
        var field = PropertyFields.Find(args[0], args[1]);
        // The field's own Canon and Set are called directly, bypassing SetField, so nothing enters
        // the batch or the edit stack. Numbers are parsed with the invariant culture and no comma
        // replacement.
        string error = field?.Set.Invoke(host.Ctx, targetId, field.Canon(field.Kind == StringTable.GetString1787()
            ? (object)double.Parse(args[2], CultureInfo.InvariantCulture)
            : args[2]));
        // The host applies with a null before-state and a text naming the kind, id, field and
        // value, plus the error when there was one. The field's value is then read back and
        // printed.
        host.Apply(null, $"{StringTable.GetString1961()}{args[0]}{StringTable.StringAt46()}{targetId}{StringTable.StringAt46()}"
            + $"{args[1]}{StringTable.GetString1054()}{args[2]}"
            + (error == null ? StringTable.StringAt23() : StringTable.GetString1111() + error));
        doc.Editor.WriteMessage($"{StringTable.GetString1962()}{args[1]}{StringTable.GetString1054()}"
            + $"{field?.Get.Invoke(host.Ctx, targetId)}{StringTable.StringAt56()}");
    }

    /// <summary>Scripted step: prints the requested rows, the first plan marks and the undo state.</summary>
    internal static void ReportStatus(Document doc)
    {
        var ed = doc.Editor;
        // Probes are separated by semicolons, with empty ones dropped. Each probe is kind|label
        // with an optional count; probes with fewer than two parts are skipped.
        foreach (string probe in (Environment.GetEnvironmentVariable(StringTable.GetString1963()) ?? StringTable.StringAt23())
                     .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] args = probe.Split('|', StringSplitOptions.None);
            if (args.Length < 2)
                continue;
            var ids = new List<ObjectId>();
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            using (TransactionScopes.CreateCommitScope(tr))
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
                {
                    if (Kind(tr, tr.GetObject(id, OpenMode.ForRead)) == args[0])
                        ids.Add(id);
                }
            }
            // For the first count objects of the kind (one by default), the property host's full
            // row list is searched by label, and the value or a not-found text is printed.
            foreach (var id in ids.Take(args.Length > 2 && int.TryParse(args[2], out int count) ? count : 1))
            {
                var row = Obvovio.Acad.PropertyHost.Describe(id).FirstOrDefault(r => CellText(r, StringTable.StringAt60()) == args[1]);
                ed.WriteMessage($"{StringTable.GetString1964()}{args[0]}{StringTable.StringAt46()}{id.Handle}{StringTable.GetString902()}"
                    + $"{args[1]}{StringTable.GetString1054()}"
                    + $"{(row == null ? StringTable.GetString1965() : CellText(row, StringTable.StringAt61()))}");
            }
        }
        // The report then prints the first three marks read from the plan, and the undo counter
        // with the stack's Count and Applied, or a default text when the drawing has no stack yet.
        foreach (var mark in PlanReader.Read(doc.Database).Eps.Take(3))
            ed.WriteMessage($"{StringTable.GetString1966()}{mark.ReceiverId}{StringTable.GetString1191()}{mark.Instance}"
                + $"{StringTable.GetString902()}{mark.Label}");
        ed.WriteMessage($"{StringTable.GetString1967()}{ReadUndoCounter(doc.Database)}{StringTable.GetString1968()}"
            + $"{(Stacks.TryGetValue(doc.Database, out var stack) ? stack.Count + StringTable.GetString1969() + stack.Applied : StringTable.CachedString515())}"
            + $"{StringTable.StringAt56()}");
    }

    /// <summary>The culture numbers are shown in.</summary>
    private static readonly System.Globalization.CultureInfo Ru =
        global::System.Globalization.CultureInfo.GetCultureInfo(StringTable.StringAt333());

    /// <summary>
    /// Projects loaded by ConsoleHostOf, one per drawing, dropped when the document closes.
    /// </summary>
    private static readonly Dictionary<Database, Project> ConsoleProjects = new();

    /// <summary>
    /// Property edit stacks per drawing. A stack exists only from the first recorded edit on, and
    /// OnCommandFinished does nothing for drawings without one.
    /// </summary>
    private static readonly Dictionary<Database, PropertyEditStack> Stacks = new();

    /// <summary>
    /// The four command names after which OnCommandFinished replays the stack, matched
    /// case-insensitively.
    /// </summary>
    private static readonly HashSet<string> UndoCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.GetString1718(), StringTable.GetString1719(), StringTable.GetString1720(), StringTable.GetString1721(),
    };

    /// <summary>
    /// Databases whose documents already carry the handlers added by HookDocument.
    /// </summary>
    private static readonly HashSet<Database> Hooked = new();

    /// <summary>
    /// Eight entries indexed by line number; DescribeReceiver uses only indexes 1 to 7, never the
    /// first entry.
    /// </summary>
    private static readonly string[] Roman =
    {
        StringTable.StringAt23(), StringTable.GetString1970(), StringTable.GetString1971(), StringTable.GetString1972(),
        StringTable.GetString1973(), StringTable.GetString1974(), StringTable.GetString1975(), StringTable.GetString1976(),
    };

    /// <summary>
    /// Pairs of XData application and mark title; their order is the priority MarkOf applies.
    /// </summary>
    private static readonly (string App, string Title)[] Marks =
    {
        (StringTable.GetString1559(), StringTable.GetString1977()),
        (StringTable.GetString1978(), StringTable.GetString1979()),
        (StringTable.GetString1448(), StringTable.GetString1980()),
        (StringTable.GetString1981(), StringTable.GetString1982()),
        (StringTable.GetString1983(), StringTable.GetString1984()),
        (StringTable.GetString1985(), StringTable.GetString1986()),
        (StringTable.GetString1987(), StringTable.GetString1988()),
        (StringTable.GetString1989(), StringTable.GetString1990()),
        (StringTable.GetString1991(), StringTable.GetString1992()),
        (StringTable.GetString1993(), StringTable.GetString1994()),
        (StringTable.GetString1995(), StringTable.GetString1996()),
        (StringTable.GetString1997(), StringTable.GetString1998()),
    };

    /// <summary>
    /// The eight kinds ResolveOwner accepts as owners of an annotation.
    /// </summary>
    private static readonly HashSet<string> OwnerKinds = new()
    {
        StringTable.GetString1738(), StringTable.GetString1739(), StringTable.GetString877(), StringTable.GetString1743(),
        StringTable.GetString1741(), StringTable.GetString1742(), StringTable.GetString1745(), StringTable.GetString1740(),
    };

    /// <summary>
    /// Each entry gives a document kind's group-name part, its title, its command and whether its
    /// number is a panel id. DocumentKindOf tries the entries in this order.
    /// </summary>
    private static readonly DocumentKind[] DocKinds =
    {
        new(StringTable.GetString1605(), StringTable.GetString1999(), StringTable.GetString2000(), false),
        new(StringTable.GetString1607(), StringTable.GetString2001(), StringTable.GetString2002(), true),
        new(StringTable.GetString2003(), StringTable.GetString1837(), StringTable.GetString2004(), true),
        new(StringTable.GetString1604(), StringTable.GetString2005(), StringTable.GetString2006(), true),
        new(StringTable.GetString789(), StringTable.GetString2007(), StringTable.GetString2008(), true),
        new(StringTable.GetString1599(), StringTable.GetString2009(), StringTable.GetString2010(), false),
        new(StringTable.GetString1600(), StringTable.GetString2011(), StringTable.GetString2012(), true),
        new(StringTable.GetString1598(), StringTable.GetString2013(), StringTable.GetString2014(), true),
        new(StringTable.GetString1601(), StringTable.GetString2015(), StringTable.GetString2016(), false),
        new(StringTable.GetString1602(), StringTable.GetString2017(), StringTable.GetString1908(), false),
        new(StringTable.GetString1596(), StringTable.GetString2018(), StringTable.GetString2019(), false),
        new(StringTable.GetString1595(), StringTable.GetString2020(), StringTable.GetString2021(), false),
        new(StringTable.GetString2022(), StringTable.CachedString423(), StringTable.GetString2023(), false),
        new(StringTable.GetString2024(), StringTable.CachedString481(), StringTable.GetString2025(), false),
        new(StringTable.CachedString572(), StringTable.GetString2026(), StringTable.GetString2027(), false),
        new(StringTable.GetString1603(), StringTable.GetString2028(), StringTable.GetString2029(), false),
    };

    /// <summary>The group's label: panel, number and description.</summary>
    internal static string GroupLabel(PanelGroup group)
    {
        // The label is the panel name and a separator, the group prefix with the number, then the
        // description between two fixed texts. Without a panel the name and separator are left
        // out, and an empty description adds nothing.
        string panel = group.Panel?.Name;
        string prefix = panel != null ? panel + StringTable.StringAt46() : StringTable.StringAt23();
        string description = group.Description;
        return prefix + StringTable.GetString1618() + group.GroupNumber
            + (description is { Length: > 0 }
                ? StringTable.CachedString643() + description + StringTable.CachedString637()
                : StringTable.StringAt23());
    }

    /// <summary>The text of one tray drop, empty when there is none.</summary>
    internal static string DropText(TrayEndDrop drop, string end)
    {
        // A drop shows the end's text, its level through TrayLine.LevelText and a unit text. No
        // drop gives the fallback text.
        if (drop != null)
            return end + StringTable.GetString2030() + TrayLine.LevelText(drop.ToM) + StringTable.GetString1845();
        return StringTable.StringAt23();
    }

    /// <summary>
    /// Holds what a describer or setter needs from a project: the property context plus delegates
    /// to snapshot, apply and report. The defaults are no-ops, so a host that sets fewer of them
    /// can still be called.
    /// </summary>
    private sealed class HostContext
    {
        public PropertyContext Ctx { get; init; }

        /// <summary>
        /// Set only by the view-model host; the console host leaves it null.
        /// </summary>
        public MainViewModel MainViewModelRef { get; init; }

        /// <summary>
        /// Gives the before-state handed to Apply; the console host returns null.
        /// </summary>
        public Func<string> Snapshot { get; init; } = () => null;

        /// <summary>
        /// Takes the before-state, which may be null, and a status text.
        /// </summary>
        public Action<string, string> Apply { get; init; } = (_, _) => { };

        public Action<string> SayAction { get; init; } = _ => { };
    }

    /// <summary>
    /// Pending work for one drawing between the edits and the flush: the domain edits for the stack
    /// and the host, and flags saying what on the plan needs refreshing.
    /// </summary>
    private sealed class PropertyBatch
    {
        /// <summary>
        /// Set at the batch's first SetField; a batch filled only by Mutate leaves it null.
        /// </summary>
        public HostContext Host;
        /// <summary>
        /// Snapshot taken once, before the first domain edit of the batch.
        /// </summary>
        public string Before;
        /// <summary>
        /// The undo counter value written at the first domain edit; all edits of the batch are
        /// recorded under it.
        /// </summary>
        public int UndoIndex;
        public bool Plan;
        public bool Trays;
        public bool Laying;

        public Database Database { get; init; }

        /// <summary>
        /// Domain edits that the flush records on the stack and passes to the host.
        /// </summary>
        public readonly List<PropertyEdit> Edits = new();
        /// <summary>
        /// Objects whose symbol height changed, refreshed together at the flush.
        /// </summary>
        public readonly List<ObjectId> Heights = new();
    }

    /// <summary>
    /// Kind is the part of the group name after the common prefix, Title the shown name, Command
    /// the command run for it, and ByPanel whether the number is a panel id.
    /// </summary>
    private sealed record DocumentKind(string Kind, string Title, string Command, bool ByPanel);
}
