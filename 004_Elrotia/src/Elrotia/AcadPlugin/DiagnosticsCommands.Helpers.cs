/*
 * Provides the shared helpers behind the diagnostic commands. A per-database context runs numbered
 * edit cases, each in its own transaction on model space, and marks each one PASS or FAIL by
 * whether the label sync and the leader layout still report pending work afterwards. Two small
 * recorders collect result lines, and other helpers read, reset and snapshot drawing data. The
 * context cases share the made list: cases 2, 7 and 8 add to it, cases 6 and 9 edit every entity
 * in it, and case 10 erases those entities and empties it. DrawGroupLine and Expect share
 * _planState, which holds the last plan snapshot that Expect compares against.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcadPropertyBridge;
using Elrotia.Domain.Models;
using Obvovio.Acad.Sheets;
using Resources;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elrotia.AcadPlugin;

public partial class DiagnosticsCommands
{
    /// <summary>Контекст диагностики одного Database.</summary>
    private sealed partial class DiagContext
    {
        /// <summary>
        /// Must be assigned before any member is used; the null-forgiving initializer means nothing
        /// here sets it.
        /// </summary>
        internal Database db = null!;
        /// <summary>
        /// Linetype given to the line that case 2 draws.
        /// </summary>
        internal ObjectId dash;
        /// <summary>
        /// Number of probes made so far; it gives each probe its own receiver Id and x position.
        /// </summary>
        private int probes;

        /// <summary>Runs one edit in its own transaction on model space; it passes when the drawing stays idle after it.</summary>
        internal string RunCase(string name, Action<Transaction, BlockTableRecord> edit)
        {
            // Pending idle work of the active document is run before the edit, so the idle check
            // after the commit reflects this case.
            IdleQueue.RunPending(Application.DocumentManager.MdiActiveDocument);
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The edit receives the open transaction and model space opened for write; it
                    // appends or changes objects, and this method commits them.
                    edit(tr, (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite));
                    tr.Commit();
                }
                // The verdict is taken after the commit, e.g. a case named Case2 that leaves work
                // queued yields "FAIL Case2: pending sync/leader work".
                return IsIdle() ? $"PASS {name}\n" : $"FAIL {name}: pending sync/leader work\n";
            }
            catch (System.Exception ex) { return $"FAIL {name}: {ex.GetType().Name}: {ex.Message}\n"; }
        }

        /// <summary>Entities the context cases made; only these are edited and erased again.</summary>
        private readonly List<ObjectId> made = new();

        /// <summary>
        /// Draws a horizontal line from (0,20) to (100,20) with the dash linetype and records it,
        /// so cases 6, 9 and 10 act on it.
        /// </summary>
        internal void Case2(Transaction tr, BlockTableRecord ms) => made.Add(Add(tr, ms, new Line(new Point3d(0, 20, 0), new Point3d(100, 20, 0)) { LinetypeId = dash }));

        internal void Case6(Transaction tr, BlockTableRecord ms)
        {
            // Moves each recorded entity 5 units up, e.g. the case 2 line goes from y=20 to y=25.
            foreach (ObjectId id in made) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).TransformBy(Matrix3d.Displacement(new Vector3d(0, 5, 0)));
        }

        /// <summary>
        /// Creates the layer EL_DIAG_P103 only when it is missing, then puts a radius-10 circle
        /// centred at (50,50) on it and records the circle.
        /// </summary>
        internal void Case7(Transaction tr, BlockTableRecord ms)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!layers.Has("EL_DIAG_P103"))
            {
                // The table was opened for read and must be upgraded before Add.
                layers.UpgradeOpen();
                var layer = new LayerTableRecord { Name = "EL_DIAG_P103" };
                layers.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
            }
            made.Add(Add(tr, ms, new Circle(new Point3d(50, 50, 0), Vector3d.ZAxis, 10) { Layer = "EL_DIAG_P103" }));
        }

        /// <summary>
        /// Reuses a block definition named EL_DIAG_P103 when one exists (a different table from the
        /// layer of case 7), otherwise creates it, then inserts one new reference at (0,40).
        /// </summary>
        internal void Case8(Transaction tr, BlockTableRecord ms)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            ObjectId def = bt.Has("EL_DIAG_P103") ? bt["EL_DIAG_P103"] : ObjectId.Null;
            if (def.IsNull)
            {
                bt.UpgradeOpen();
                var rec = new BlockTableRecord { Name = "EL_DIAG_P103" };
                def = bt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                // Only the new definition's line is added here; it is not recorded, so cases 6, 9
                // and 10 touch only the reference.
                Add(tr, rec, new Line(Point3d.Origin, new Point3d(10, 10, 0)));
            }
            made.Add(Add(tr, ms, new BlockReference(new Point3d(0, 40, 0), def)));
        }

        internal void Case9(Transaction tr, BlockTableRecord ms)
        {
            // Sets ACI colour 1 on every recorded entity.
            foreach (ObjectId id in made) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 1);
        }

        internal void Case10(Transaction tr, BlockTableRecord ms)
        {
            // Erases all recorded entities and clears the list, so a later run of case 6 or 9
            // finds nothing to edit; the layer and block definition stay.
            foreach (ObjectId id in made) tr.GetObject(id, OpenMode.ForWrite).Erase();
            made.Clear();
        }

        /// <summary>
        /// Appends an entity to the given space, which must be open for write, registers it with
        /// the transaction and returns its id.
        /// </summary>
        private static ObjectId Add(Transaction tr, BlockTableRecord space, Entity e)
        {
            ObjectId id = space.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            return id;
        }

        /// <summary>Places a receiver symbol (with or without its leader label) as a probe that the sync follows.</summary>
        internal ObjectId CreateProbe(bool withLeader)
        {
            // Tooling layers are ensured before every insert.
            DrawingScale.EnsureToolingLayers(db);
            // The pre-increment makes the first probe use probes=1, so Ids run 900001, 900002 and
            // on.
            var receiver = new ElectricalReceiver { Id = 900000 + ++probes, Name = "P103", Quantity = 1 };
            // Each probe sits 300 units further along x at y=-300, e.g. the second probe at
            // (600,-300), inserted at the drawing's paper scale.
            return DrawingScale.InsertReceiver(db, receiver, 1, DrawingScale.Key(PlanSymbol.SocketOutlet),
                new Point3d(300 * probes, -300, 0), DrawingScale.PaperScale(db), 0, withLeader);
        }

        /// <summary>
        /// A tagged block here is the attributed test reference.
        /// </summary>
        internal ObjectId CreateTaggedBlock() => InsertTestReference();

        /// <summary>Moves a probe a little, as a user edit would.</summary>
        internal void NudgeProbe(ObjectId id)
        {
            using Transaction tr = db.TransactionManager.StartTransaction();
            ((Entity)tr.GetObject(id, OpenMode.ForWrite)).TransformBy(Matrix3d.Displacement(new Vector3d(10, 0, 0)));
            // The 10-unit shift along x takes effect only once this transaction commits.
            tr.Commit();
        }

        /// <summary>Leader labels whose symbol exists and is near them, out of all leader labels.</summary>
        internal string CheckConsistency()
        {
            // Counts each model-space block reference that has a leader link as a label, and as
            // broken when the handle does not resolve, is erased, is not a block reference, or
            // sits far from the label at the symbol's x scale; 4 labels with one far symbol give
            // "3/4".
            int labels = 0, broken = 0;
            using Transaction tr = db.TransactionManager.StartOpenCloseTransaction();
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                // References without a link are skipped and counted nowhere.
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference label || LeaderLayout.ReadXDataLink(label) is not { } link) continue;
                labels++;
                if (!db.TryGetObjectId(new Handle(link.Handle), out ObjectId sid) || sid.IsErased
                    || tr.GetObject(sid, OpenMode.ForRead) is not BlockReference sym || LeaderLayout.IsFarFromLabel(label, sym, Math.Abs(sym.ScaleFactors.X)))
                    broken++;
            }
            tr.Commit();
            return $"{labels - broken}/{labels}";
        }
        /// <summary>
        /// Вставляет в пространство модели ссылку на тестовый блок с атрибутом
        /// (определение блока создаётся при отсутствии).
        /// </summary>
        internal ObjectId InsertTestReference()
        {
            // The definition is created once with one attribute definition; every call inserts a
            // new reference at (0,80).
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                ObjectId blockId;
                if (bt.Has(StringTable.TestBlockName()))
                {
                    blockId = bt[StringTable.TestBlockName()];
                }
                else
                {
                    bt.UpgradeOpen();
                    var def = new BlockTableRecord { Name = StringTable.TestBlockName() };
                    blockId = bt.Add(def);
                    tr.AddNewlyCreatedDBObject(def, true);
                    var attDef = new AttributeDefinition(Point3d.Origin, StringTable.TestAttributeText(),
                        StringTable.TestAttributeTag(), StringTable.StringAt23(), db.Textstyle) { Height = 2.5 };
                    def.AppendEntity(attDef);
                    tr.AddNewlyCreatedDBObject(attDef, true);
                }

                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var br = new BlockReference(new Point3d(0, 80, 0), blockId);
                ObjectId id = ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);

                // The attribute reference is built from a separate temporary definition with the
                // same text, tag, prompt, style and height, not from the one in the block, so both
                // must be kept in step; it is placed by the reference's block transform.
                var att = new AttributeReference();
                using var tmpAttDef = new AttributeDefinition(Point3d.Origin, StringTable.TestAttributeText(),
                    StringTable.TestAttributeTag(), StringTable.StringAt23(), db.Textstyle) { Height = 2.5 };
                att.SetAttributeFromBlock(tmpAttDef, br.BlockTransform);
                br.AttributeCollection.AppendAttribute(att);
                tr.AddNewlyCreatedDBObject(att, true);

                tr.Commit();
                return id;
            }
        }

        /// <summary>Нет ли отложенной работы синхронизации и выносок.</summary>
        internal bool IsIdle()
        {
            // Idle means neither the label sync nor the leader layout reports pending work for
            // this database.
            return !LeaderLabelSync.HasPendingWork(db) && !LeaderLayout.HasPendingLeaderWork(db);
        }
    }
    /// <summary>The edits of EL_DIAG_P103 that need no context, and the verdict of a result line.</summary>
    private static class ProbeCases
    {
        internal static class Callbacks
        {
            /// <summary>
            /// Case 1 draws a line from the origin to (100,0) that is not recorded, so cases 6, 9
            /// and 10 leave it alone.
            /// </summary>
            internal static void Case1(Transaction tr, BlockTableRecord ms) => Add(tr, ms, new Line(Point3d.Origin, new Point3d(100, 0, 0)));
            internal static void Case3(Transaction tr, BlockTableRecord ms) => Add(tr, ms, new DBText { Position = new Point3d(0, -20, 0), Height = 2.5, TextString = "P103" });
            internal static void Case4(Transaction tr, BlockTableRecord ms) => Add(tr, ms, new MText { Location = new Point3d(0, -40, 0), TextHeight = 2.5, Contents = "P103" });

            /// <summary>Edits the probe text of case 3.</summary>
            internal static void Case5(Transaction tr, BlockTableRecord ms)
            {
                // Every DBText reading exactly "P103" gets a star appended; it then reads "P103*"
                // and no longer matches, so a second run changes nothing.
                foreach (ObjectId id in ms)
                    if (tr.GetObject(id, OpenMode.ForRead) is DBText t && t.TextString == "P103") { t.UpgradeOpen(); t.TextString = "P103*"; }
            }

            /// <summary>
            /// The verdict is an ordinal prefix test, so a line can match neither PASS nor FAIL.
            /// </summary>
            internal static bool IsPassLine(string line) => line.StartsWith("PASS", StringComparison.Ordinal);
            internal static bool IsFailLine(string line) => line.StartsWith("FAIL", StringComparison.Ordinal);

            private static void Add(Transaction tr, BlockTableRecord space, Entity e)
            {
                space.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
            }
        }
    }

    /// <summary>Result lines of EL_DIAG_P122 and the count of databases reported destroyed.</summary>
    private sealed class CheckRecorder
    {
        /// <summary>
        /// Must be assigned before Record is called.
        /// </summary>
        internal List<string> lines = null!;
        internal int forgotten;

        internal void Record(bool ok, string text) => lines.Add($"{(ok ? "PASS" : "FAIL")} {text}\n");

        /// <summary>
        /// Only counts the notification; the database passed in is not used.
        /// </summary>
        internal void OnDatabaseDestroyed(Database db) => forgotten++;
    }

    /// <summary>Finds the label/target pair of a remembered label handle (EL_DIAG_P239).</summary>
    private sealed class EntryRecord
    {
        internal long handleValue;

        /// <summary>
        /// A pair matches only when its label is not null and the label's handle value equals the
        /// remembered one.
        /// </summary>
        internal bool Matches((BlockReference, BlockReference) pair) => pair.Item1 is { } label && label.Handle.Value == handleValue;
    }

    /// <summary>Cell text on one line.</summary>
    private static string OneLine(string? text) => (text ?? "").Replace("\r", "").Replace("\n", " / ").Trim();

    /// <summary>Name of the block definition, the dynamic one for a dynamic block.</summary>
    private static string EffectiveName(Transaction tr, BlockReference br)
        => (br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord) is { IsNull: false } id ? ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name : "";

    /// <summary>Adds a PASS/FAIL line for one check.</summary>
    private static void Assert(bool ok, string text, List<string> lines) => lines.Add($"{(ok ? "PASS" : "FAIL")} {text}");

    /// <summary>
    /// Null when the card is null or lacks the key.
    /// </summary>
    private static string? CardValue(Dictionary<string, string>? card, string key) => card != null && card.TryGetValue(key, out var v) ? v : null;

    /// <summary>The object stored under a key of the named-object dictionary, or null.</summary>
    private static DBObject? GetNamedObject(Database db, string key)
    {
        // Reads the named-object dictionary through an open-close transaction; the result is null
        // when the key is absent.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        var obj = nod.Contains(key) ? tr.GetObject(nod.GetAt(key), OpenMode.ForRead) : null;
        tr.Commit();
        return obj;
    }

    /// <summary>Removes the project data and the project card from the drawing.</summary>
    private static void ResetProjectData(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        // Each of the three keys is looked up in turn and missing keys are skipped, so a second
        // call does nothing.
        foreach (var key in new[] { ProjectStorage.DictName, ProjectCard.Key, ProjectCard.LegacyKey })
            if (nod.Contains(key))
            {
                var id = nod.GetAt(key);
                // The entry is removed from the dictionary before its object is erased.
                nod.Remove(key);
                tr.GetObject(id, OpenMode.ForWrite).Erase();
            }
        tr.Commit();
    }

    /// <summary>
    /// Last plan snapshot; null until DrawGroupLine or Expect first sets it.
    /// </summary>
    private static string? _planState;

    /// <summary>Draws a group cable line through the x,y pairs; the plan state before it is the baseline of <see cref="Expect"/>.</summary>
    private static ObjectId DrawGroupLine(int group, params double[] xy)
    {
        var db = Application.DocumentManager.MdiActiveDocument.Database;
        // The snapshot is taken before the line exists, so the next Expect sees the new line as a
        // change.
        _planState = PlanState(db);
        using var tr = db.TransactionManager.StartTransaction();
        var pl = new Polyline();
        // Reads xy as x,y pairs and drops an odd trailing value, e.g. (0,0,100,0,5) gives two
        // vertices.
        for (int i = 0; i + 1 < xy.Length; i += 2) pl.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var id = ms.AppendEntity(pl);
        tr.AddNewlyCreatedDBObject(pl, true);
        // The cable xdata application is registered before the cable data is written to the
        // polyline.
        DrawingScale.RegisterApp(tr, db, StringTable.CableXDataApp());
        GroupAutoRouteCommands.WriteCableData(pl, group, "", false);
        tr.Commit();
        return id;
    }

    /// <summary>The step must have changed the links of the group lines; otherwise the self-check stops.</summary>
    private static void Expect(string what)
    {
        // Prints PASS or FAIL with the new snapshot and stores it as the baseline even on failure,
        // before throwing.
        var doc = Application.DocumentManager.MdiActiveDocument;
        var now = PlanState(doc.Database);
        bool changed = now != _planState;
        _planState = now;
        doc.Editor.WriteMessage($"{(changed ? "PASS" : "FAIL")} {what}: {now}\n");
        if (!changed) throw new InvalidOperationException("FAIL " + what);
    }

    /// <summary>Each group line with the panel or receiver tags its ends touch.</summary>
    private static string PlanState(Database db)
    {
        // Panels are tagged "P" plus their id and receivers "E" plus rid and instance, each at its
        // tag point.
        var tags = PanelRegistry.Tags(db).Select(t => (t.At, Name: "P" + t.PanelId))
            .Concat(PanelRegistry.ReceiverTags(db).Select(t => (t.At, Name: $"E{t.Rid}.{t.Inst}"))).ToList();
        // An end takes the first tag within 500 units, or "-", e.g. a group 2 line from panel 3 to
        // open space reads "2:P3--".
        string End(Point3d p) => tags.Where(t => t.At.DistanceTo(p) < 500).Select(t => t.Name).FirstOrDefault() ?? "-";
        var parts = new List<string>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                if (tr.GetObject(id, OpenMode.ForRead) is Curve c && GroupAutoRouteCommands.ReadCableData(c) is { } data)
                    parts.Add($"{data.Group}:{End(c.StartPoint)}-{End(c.EndPoint)}");
            tr.Commit();
        }
        // Ordinal sorting makes the snapshot independent of model-space order, so only a change in
        // links alters it.
        parts.Sort(StringComparer.Ordinal);
        return string.Join(" ", parts);
    }
}
