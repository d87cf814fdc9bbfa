/*
 * Three AutoCAD diagnostic commands share this partial class. The first makes sure a dashed
 * linetype exists in the active drawing and runs ten named probe cases through one DiagContext. It
 * then creates probes, edits attributes and flushes the idle queue, sampling pending leader work
 * between steps. The second checks that DatabaseRegistry handles round-trip to documents, stay
 * null for side or default databases, and raise Destroyed on Forget. The third works in two calls:
 * the first moves four linked labels and stores expectations in the probeRecords field, and the
 * next verifies leader endpoints against them and clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcadPropertyBridge;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Resources;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elrotia.AcadPlugin
{
    public partial class DiagnosticsCommands
    {
        [CommandMethod("EL_DIAG_P103")]
        public void DiagP103()
        {
            // The probe cases and CreateProbe read db and dash from this context, so both are set
            // before any RunCase.
            DiagContext context = new DiagContext();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            context.db = doc.Database;
            Editor ed = doc.Editor;
            using (Transaction tr = context.db.TransactionManager.StartTransaction())
            {
                LinetypeTable linetypes = (LinetypeTable)tr.GetObject(context.db.LinetypeTableId, OpenMode.ForRead);
                // An existing linetype with this name is reused by id; only when it is absent is a
                // new record built.
                if (linetypes.Has(StringTable.GetString903()))
                {
                    context.dash = linetypes[StringTable.GetString903()];
                }
                else
                {
                    // The table was opened ForRead, so it must be upgraded before Add.
                    linetypes.UpgradeOpen();
                    LinetypeTableRecord linetype = new LinetypeTableRecord
                    {
                        Name = StringTable.GetString903(),
                        AsciiDescription = StringTable.GetString904(),
                        PatternLength = 1.5,
                        NumDashes = 2
                    };
                    // A positive length is a drawn dash and a negative one a gap; 1.0 plus 0.5
                    // matches the PatternLength of 1.5.
                    linetype.SetDashLengthAt(0, 1.0);
                    linetype.SetDashLengthAt(1, -0.5);
                    context.dash = linetypes.Add(linetype);
                    // Registering the new record with the transaction is what lets the commit keep
                    // it.
                    tr.AddNewlyCreatedDBObject(linetype, true);
                }
                // The linetype is committed before the cases run, so they can see it through
                // context.dash.
                tr.Commit();
            }

            // Cases run in list order against the shared context, and each returns one text line.
            List<string> results = new List<string>
            {
                context.RunCase(StringTable.GetString905(), ProbeCases.Callbacks.Case1),
                context.RunCase(StringTable.GetString906(), context.Case2),
                context.RunCase(StringTable.GetString907(), ProbeCases.Callbacks.Case3),
                context.RunCase(StringTable.GetString908(), ProbeCases.Callbacks.Case4),
                context.RunCase(StringTable.GetString909(), ProbeCases.Callbacks.Case5),
                context.RunCase(StringTable.GetString910(), context.Case6),
                context.RunCase(StringTable.GetString911(), context.Case7),
                context.RunCase(StringTable.GetString912(), context.Case8),
                context.RunCase(StringTable.GetString913(), context.Case9),
                context.RunCase(StringTable.GetString914(), context.Case10)
            };
            foreach (string line in results)
            {
                ed.WriteMessage(StringTable.GetString915() + line);
            }
            // The first two result lines are left out of the tally, so with ten cases the printed
            // total is 8, and IsPassLine decides which lines count.
            int passed = results.Skip(2).Count(ProbeCases.Callbacks.IsPassLine);
            ed.WriteMessage($"{StringTable.GetString916()}{results.Count - 2}{StringTable.GetString917()}{passed}{StringTable.StringAt56()}");

            // The order matters: each HasPendingWork snapshot is taken between specific creates,
            // nudges and idle flushes, so moving a RunPending call changes what is observed.
            ObjectId firstProbe = context.CreateProbe(false);
            ObjectId taggedBlock = context.CreateTaggedBlock();
            IdleQueue.RunPending(doc);
            context.NudgeProbe(firstProbe);
            // Captures whether nudging the first probe queued sync work before the next flush.
            bool syncPending = LeaderLabelSync.HasPendingWork(context.db);
            using (Transaction tr = context.db.TransactionManager.StartTransaction())
            {
                BlockReference block = (BlockReference)tr.GetObject(taggedBlock, OpenMode.ForRead);
                // Every attribute of the tagged block is overwritten and committed, then leader
                // work is sampled before the flush that follows.
                foreach (ObjectId attributeId in block.AttributeCollection)
                {
                    ((AttributeReference)tr.GetObject(attributeId, OpenMode.ForWrite)).TextString = StringTable.GetString918();
                }
                tr.Commit();
            }
            bool leaderPending = LeaderLayout.HasPendingLeaderWork(context.db);
            IdleQueue.RunPending(doc);
            // The second probe is created with the flag set and flushed once before it is nudged.
            ObjectId secondProbe = context.CreateProbe(true);
            IdleQueue.RunPending(doc);
            context.NudgeProbe(secondProbe);
            bool secondPending = LeaderLabelSync.HasPendingWork(context.db);
            IdleQueue.RunPending(doc);
            // The environment flag only affects the report when secondPending is false.
            bool envFlag = Environment.GetEnvironmentVariable(StringTable.GetString919()) == StringTable.StringAt6();
            // The summary joins the three snapshots with the result of CheckConsistency.
            ed.WriteMessage(
                $"{StringTable.GetString920()}{(syncPending ? StringTable.GetString922() : StringTable.GetString921())}" +
                $"{StringTable.GetString923()}{(leaderPending ? StringTable.GetString922() : StringTable.GetString921())}" +
                $"{StringTable.CachedString518()}{StringTable.GetString924()}" +
                $"{(secondPending ? StringTable.GetString927() : envFlag ? StringTable.GetString926() : StringTable.GetString925())}" +
                $"{StringTable.GetString928()}{context.CheckConsistency()}{StringTable.StringAt56()}");
        }

        [CommandMethod("EL_DIAG_P122")]
        public void DiagP122()
        {
            // The recorder's lines list must exist before the first Record call.
            CheckRecorder recorder = new CheckRecorder();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            recorder.lines = new List<string>();

            DocumentHandle docHandle = DatabaseRegistry.HandleFor(doc);
            // A handle taken from the active document must resolve back to that same Document
            // instance, compared by reference.
            recorder.Record(ReferenceEquals(DatabaseRegistry.Resolve(docHandle), doc), StringTable.GetString929());

            // This side database belongs to no document, and its handle is expected to resolve to
            // null both before and after disposal.
            Database sideDatabase = new Database(true, true);
            DocumentHandle sideHandle = DatabaseRegistry.HandleFor(sideDatabase);
            recorder.Record(DatabaseRegistry.Resolve(sideHandle) is null, StringTable.GetString930());
            sideDatabase.Dispose();
            recorder.Record(DatabaseRegistry.Resolve(sideHandle) is null, StringTable.GetString931());
            // A default handle must also resolve to null.
            recorder.Record(DatabaseRegistry.Resolve(default(DocumentHandle)) is null, StringTable.GetString932());

            recorder.forgotten = 0;
            // The handler is attached only around Forget, so the counter sees just the events that
            // call raises, and the check expects exactly one.
            DatabaseRegistry.Destroyed += recorder.OnDatabaseDestroyed;
            DatabaseRegistry.Forget(doc.Database);
            DatabaseRegistry.Destroyed -= recorder.OnDatabaseDestroyed;
            // After Forget, the old handle is expected to go stale.
            recorder.Record(DatabaseRegistry.Resolve(docHandle) is null, StringTable.GetString933());
            recorder.Record(recorder.forgotten == 1, StringTable.GetString934());

            // A handle issued after forgetting should resolve again.
            DocumentHandle freshHandle = DatabaseRegistry.HandleFor(doc);
            recorder.Record(DatabaseRegistry.Resolve(freshHandle) is not null, StringTable.GetString935());

            foreach (string line in recorder.lines)
            {
                ed.WriteMessage(StringTable.GetString936() + line);
            }
            // Only lines that IsFailLine accepts are counted in the final tally.
            ed.WriteMessage($"{StringTable.GetString937()}{recorder.lines.Count(ProbeCases.Callbacks.IsFailLine)}{StringTable.StringAt56()}");
        }

        [CommandMethod("EL_DIAG_P239")]
        public void DiagP239()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            using Transaction tr = db.TransactionManager.StartTransaction();
            // The transaction is a using declaration, so it is disposed without commit on the
            // early return below, when nothing has been modified.
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

            List<(BlockReference, BlockReference)> pairs = new List<(BlockReference, BlockReference)>();
            // Keeps only block references that have an XData link, a leader endpoint, and a link
            // handle resolving to a non-erased block reference.
            foreach (ObjectId id in modelSpace)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is BlockReference label)
                {
                    (long, Point3d)? link = LeaderLayout.ReadXDataLink(label);
                    if (link.HasValue)
                    {
                        (long, Point3d) linkValue = link.GetValueOrDefault();
                        Point3d? endPoint = LeaderLayout.GetLeaderEndPoint(label);
                        // TryGetObjectId returns false for a handle the database does not know, so
                        // such labels are skipped.
                        if (endPoint.HasValue && db.TryGetObjectId(new Handle(linkValue.Item1), out ObjectId targetId) && !targetId.IsErased)
                        {
                            if (tr.GetObject(targetId, OpenMode.ForRead) is BlockReference target)
                            {
                                pairs.Add((label, target));
                            }
                        }
                    }
                }
            }

            // Scale comes from the first label's absolute X scale; for example, an X scale of -2
            // gives 2, and no pairs gives 1.0.
            double scale = pairs.Count <= 0 ? 1.0 : Math.Abs(pairs[0].Item1.ScaleFactors.X);

            // probeRecords lives on the instance across invocations; null means this call does the
            // setup, and otherwise it verifies.
            if (probeRecords == null)
            {
                // Setup needs at least four pairs, one for each scenario.
                if (pairs.Count < 4)
                {
                    ed.WriteMessage($"{StringTable.GetString938()}{pairs.Count}{StringTable.GetString939()}");
                    return;
                }
                // The offset grows with scale; at scale 2 it is (3000, 1800).
                Vector3d offset = new Vector3d(1500.0 * scale, 900.0 * scale, 0.0);
                List<(long, string, Point3d?)> records = new List<(long, string, Point3d?)>();

                BlockReference first = pairs[0].Item1;
                first.UpgradeOpen();
                // The first label's XData is captured before the displacement and written back
                // after it. The second label gets the same displacement without that step, so the
                // two cases differ only there.
                ResultBuffer xdata = first.XData;
                first.TransformBy(Matrix3d.Displacement(offset));
                first.XData = xdata;
                // A null expectation means the verify phase checks the endpoint with IsNearShelf
                // rather than by distance.
                records.Add((first.Handle.Value, StringTable.GetString940(), null));

                BlockReference second = pairs[1].Item1;
                second.UpgradeOpen();
                second.TransformBy(Matrix3d.Displacement(offset));
                records.Add((second.Handle.Value, StringTable.GetString941(), null));

                (BlockReference third, BlockReference thirdTarget) = pairs[2];
                third.UpgradeOpen();
                Extents3d? extents = BlockGeometry.GetExtents(thirdTarget);
                Point3d anchor;
                if (extents.HasValue)
                {
                    Extents3d bounds = extents.GetValueOrDefault();
                    // The anchor sits a quarter of the way across the target's extents and halfway
                    // up; Min (0,0) and Max (100,40) give (25,20).
                    anchor = new Point3d((bounds.MinPoint.X * 3.0 + bounds.MaxPoint.X) / 4.0, (bounds.MinPoint.Y + bounds.MaxPoint.Y) / 2.0, 0.0);
                }
                else
                {
                    anchor = thirdTarget.Position;
                }
                // The anchor is snapped to the closest point on the block, falling back to the
                // unsnapped point when none is returned.
                anchor = BlockGeometry.ClosestPointOnBlock(thirdTarget, anchor).GetValueOrDefault(anchor);
                LeaderLayout.PointLeaderAt(third, anchor);
                // The third record stores the anchor itself as the exact expected endpoint.
                records.Add((third.Handle.Value, StringTable.GetString942(), anchor));

                BlockReference fourth = pairs[3].Item1;
                fourth.UpgradeOpen();
                // The fourth leader is aimed far off its own position, at (-4000, -3000) times
                // scale.
                LeaderLayout.PointLeaderAt(fourth, fourth.Position + new Vector3d(-4000.0 * scale, -3000.0 * scale, 0.0));
                records.Add((fourth.Handle.Value, StringTable.GetString943(), null));

                // Records are stored only after the commit, so a failed commit leaves probeRecords
                // null.
                tr.Commit();
                probeRecords = records;
                ed.WriteMessage($"{StringTable.GetString944()}{records.Count}{StringTable.StringAt56()}");
                return;
            }

            int failures = 0;
            // The verify phase uses pairs rebuilt from the drawing on this call and matches them
            // to records by handle value.
            foreach ((long handleValue, string caption, Point3d? expected) in probeRecords)
            {
                EntryRecord entry = new EntryRecord();
                entry.handleValue = handleValue;
                (BlockReference label, BlockReference target) = pairs.FirstOrDefault(entry.Matches);
                if (label is null)
                {
                    ed.WriteMessage(StringTable.GetString945() + caption + StringTable.GetString946());
                    failures++;
                }
                else
                {
                    // Every label in pairs had a non-null endpoint when collected, so Value is
                    // read directly.
                    Point3d endPoint = LeaderLayout.GetLeaderEndPoint(label).Value;
                    // The tolerance is 1e-6 times max(1, scale) plus 0.001; scale 1 gives 0.001001
                    // and scale 1000 gives 0.002.
                    bool ok = expected.HasValue
                        ? endPoint.DistanceTo(expected.GetValueOrDefault()) < 1e-06 * Math.Max(1.0, scale) + 0.001
                        : LeaderLayout.IsNearShelf(target, endPoint, scale);
                    if (!ok)
                    {
                        failures++;
                    }
                    string format = StringTable.CachedString507();
                    // The line reports the near-shelf test even for records checked by exact
                    // distance, along with the endpoint and the target position.
                    ed.WriteMessage(
                        $"{StringTable.GetString947()}{(ok ? StringTable.GetString949() : StringTable.GetString948())}" +
                        $"{StringTable.GetString902()}{caption}{StringTable.GetString950()}" +
                        $"{(LeaderLayout.IsNearShelf(target, endPoint, scale) ? StringTable.GetString952() : StringTable.GetString951())}" +
                        $"{StringTable.CachedString703()}{endPoint.X.ToString(format)}{StringTable.CachedString518()}{endPoint.Y.ToString(format)}" +
                        $"{StringTable.GetString953()}{target.Position.X.ToString(format)}{StringTable.CachedString518()}{target.Position.Y.ToString(format)}" +
                        $"{StringTable.StringAt364()}");
                }
            }
            // The commit follows the read-only checks, and clearing probeRecords makes the next
            // call run setup again.
            tr.Commit();
            probeRecords = null;
            ed.WriteMessage($"{StringTable.GetString954()}{failures}{StringTable.StringAt56()}");
        }
    }
}
