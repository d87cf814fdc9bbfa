/*
 * Finds model-space symbol blocks that carry pair XData, reaching them either directly or through
 * a linked label, and gives each one a callout label. Arrange picks the scope and a mode, from a
 * string in the core console or from dialogs otherwise, then calls Run and reports its Result. Run
 * does all its work under one document lock and one transaction. It builds a LabelItem per symbol
 * and clears stored group handles. In Auto mode it groups row symbols under a lead, then sets each
 * floor's lead labels on a comb, falling back to short callouts where placement fails. Otherwise
 * it writes short or full labels for every lead. The local functions BuildLabelText and WriteLabel
 * share Run's transaction, receiver map and paper scale.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.WPF;
using Elrotia.WPF.ViewModels;
using Elrotia.WPF.Views;
using AcadPropertyBridge;
using Resources;
using RT = Autodesk.AutoCAD.Runtime;
namespace Elrotia.AcadPlugin;
public class LabelArrange {
    const string Title = "Расставить выноски";
    /// <summary>
    /// Paper millimetres. The value appears in the mode dialog text and is also the comb's MaxSlide
    /// before scaling, so changing it changes both.
    /// </summary>
    public const double DepthMm = 80;
    /// <summary>
    /// Run makes a copy with MaxSlide replaced by DepthMm and passes it through Scaled(paper), so
    /// these values are given before conversion to model units.
    /// </summary>
    static readonly CombOptions Options = new(60, 3.4, 3.6, 4, 0.8, 0.8, 1.2, 5000);
    /// <summary>
    /// Auto groups rows and combs the labels; Short and Full write one label kind for every lead,
    /// with no grouping and no comb.
    /// </summary>
    public enum Mode { Auto, Short, Full }
    [RT.CommandMethod("EL_LBL_ARRANGE", RT.CommandFlags.UsePickSet | RT.CommandFlags.Redraw)]
    public void Arrange() {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        bool core = ElrotiaPlugin.CoreConsole;
        ObjectId[]? picked = null;
        // The core console has no pick-first set, so it selects everything; picked is then
        // non-null and Run filters it the same way as a user selection.
        var pre = core ? ed.SelectAll() : ed.SelectImplied();
        if (pre.Status == PromptStatus.OK) {
            picked = pre.Value.GetObjectIds();
            if (!core) ed.SetImpliedSelection(Array.Empty<ObjectId>());
        }
        var mode = Mode.Auto;
        Result result;
        if (core) {
            var hint = ed.GetString(StringTable.ModePrompt());
            // If the prompt fails, StringAt23 is used. Any answer other than the short or full
            // keyword gives Auto.
            string m = hint.Status == PromptStatus.OK ? hint.StringResult : StringTable.StringAt23();
            mode = m == StringTable.ShortKeyword() ? Mode.Short : m == StringTable.FullKeyword() ? Mode.Full : Mode.Auto;
        } else {
            var src = picked == null ? StringTable.WholeDrawingScope() : StringTable.SelectedObjectsScope();
            string depthTxt = $"{StringTable.DepthLabel()}{DepthMm.ToString(StringTable.StringAt335())}{StringTable.MillimetreUnit()}";
            // The fourth option's text depends on whether a selection already exists; it is
            // checked as index 3 below.
            int? mi = Ask.Choice(StringTable.ArrangeTitle(), string.Concat(StringTable.ModeQuestionStart(), src, StringTable.ScopeSeparator(), depthTxt, StringTable.ModeQuestionEnd()),
                [StringTable.CancelOption(), StringTable.ShortOption(), StringTable.FullOption(), picked == null ? StringTable.AutoWholeOption() : StringTable.CachedString389()]);
            if (mi is null) return;
            // With a preselection, index 3 ends the command. Without one, the user picks objects
            // while palettes are suppressed and is asked for the mode again. There, index 3 or
            // null cancels.
            if (mi == 3) {
                if (picked != null) return;
                PromptSelectionResult ppr;
                using (PaletteCommands.SuppressPalettes())
                    ppr = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = StringTable.SelectForAllPrompt() });
                if (ppr.Status != PromptStatus.OK) return;
                picked = ppr.Value.GetObjectIds();
                mi = Ask.Choice(StringTable.ArrangeTitle(), StringTable.ArrangeAllQuestion(),
                    [StringTable.CancelOption(), StringTable.ShortOption(), StringTable.FullOption(), StringTable.CachedString389()]);
                if (mi is null or 3) return;
            }
            // 1 gives Short, 2 gives Full, and any other index gives Auto.
            mode = mi == 1 ? Mode.Short : mi == 2 ? Mode.Full : Mode.Auto;
        }
        // A failure in Run is logged and, outside the core console, shown in a dialog. The return
        // skips the regen and the summary.
        try { result = Run(doc, picked, mode); }
        catch (Exception exc) {
            Dbg.Error(StringTable.ArrangeTitle(), exc);
            if (!core) Ask.Choice(StringTable.ArrangeTitle(), StringTable.ErrorPrefix() + exc.Message, [StringTable.OkOption()]);
            return;
        }
        // A failed regen is ignored; the drawing changes are already committed.
        try { ed.Regen(); } catch { }
        // When nothing was placed, the dialog reports either that no receivers were found or how
        // many symbols were skipped because they still use an MLeader.
        if (result.Placed == 0 && !core) { Ask.Choice(StringTable.ArrangeTitle(), result.OldStyle <= 0 ? StringTable.NoReceiversMessage() : $"{StringTable.OldStylePrefix()}{result.OldStyle}{StringTable.OldStyleSuffix()}", [StringTable.OkOption()]); return; }
        ed.WriteMessage($"{StringTable.StringAt56()}{(core ? StringTable.CoreLabelsCaption() : StringTable.StringAt43())}{StringTable.GetString902()}{result.Text}{StringTable.CachedString380()}");
    }
    public static Result Run(Document doc, IEnumerable<ObjectId>? picked, Mode mode = Mode.Auto) {
        var db = doc.Database;
        // Every distance tolerance in Run multiplies this factor. For example, with paper = 50 a
        // symbol without bounds gets a 200×200 box.
        double paper = DrawingScale.ModelUnitsPerPaperMm(db);
        var cmp = (Options with { MaxSlide = DepthMm }).Scaled(paper);
        var floors = FloorStore.LoadFloors(db);
        // The view model is used only when a project is active; otherwise byId stays empty and
        // keys are built from existing label text.
        MainViewModel? vm = PaletteCommands.CurrentVm; if (vm is not { HasActiveProject: true }) vm = null;
        var byId = vm?.Receivers.ToDictionary(r => r.Model.Id, r => r.Model) ?? new Dictionary<int, ElectricalReceiver>();
        int oldTag = 0, groups = 0, moved = 0, comb = 0, shorts = 0, fulls = 0;
        // Disposal runs in reverse order: the transaction first, then the lock, then the apply
        // scope. An early exception therefore aborts the uncommitted transaction.
        using var sup = LeaderLayout.BeginApplying();
        using var _lock = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var msBtr = SymbolUtilityServices.GetBlockModelSpaceId(db);
        var ms = (BlockTableRecord)tr.GetObject(msBtr, OpenMode.ForWrite);
        // Maps a symbol handle value to its label's id; used both for a symbol's own handle and
        // for a handle stored in XData.
        var byHandle = LeaderLayout.IndexLeadersByHandle(tr, db);
        var onFile = new HashSet<ObjectId>();
        // With no selection, every model-space entity is scanned. Only the two DXF names owned by
        // model space pass. A linked label contributes its symbol, and a pair block contributes
        // itself. The set removes the duplicate when both are picked.
        foreach (var id in picked ?? ms.Cast<ObjectId>()) {
            if (id.IsErased || (id.ObjectClass.DxfName != StringTable.CachedString592() && id.ObjectClass.DxfName != StringTable.LabelDxfName())) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity te || te.OwnerId != msBtr) continue;
            if (LeaderLayout.ReadXDataLink(te) is { } link) {
                if (db.TryGetObjectId(new Handle(link.Item1), out var sid) && !sid.IsErased) onFile.Add(sid);
            } else if (te is BlockReference bref && PlanReader.ReadPairXData(bref) is not null) {
                onFile.Add(id);
            }
        }
        var found = new Dictionary<long, LabelItem>();
        foreach (var sid in onFile) {
            if (tr.GetObject(sid, OpenMode.ForRead) is not BlockReference sym) continue;
            if (PlanReader.ReadPairXData(sym) is not { } pair) continue;
            var (rid, inst) = pair;
            if (LeaderLayout.HasOtherXDataMarker(sym)) continue;
            BlockReference? label = null;
            if (byHandle.TryGetValue(sym.Handle.Value, out var lid) && !lid.IsErased) {
                // Opens erased objects no, locked-layer objects yes, so labels on locked layers
                // can still be read.
                var obj = tr.GetObject(lid, OpenMode.ForRead, false, true);
                // A symbol whose label is an MLeader is counted as old style and left out
                // entirely.
                if (obj is MLeader) { oldTag++; continue; }
                label = obj as BlockReference;
            }
            // Without geometric bounds, a square of side 4·paper around the insertion point stands
            // in.
            var box = BlockGeometry.Bounds(sym) ?? new Extents3d(sym.Position - new Vector3d(2 * paper, 2 * paper, 0), sym.Position + new Vector3d(2 * paper, 2 * paper, 0));
            var center = new Point3d((box.MinPoint.X + box.MaxPoint.X) / 2, (box.MinPoint.Y + box.MaxPoint.Y) / 2, 0);
            // Floor is 0 when the centre lies in no floor.
            var b = new LabelItem { Sym = sym, Label = label, Box = box, Floor = Floor.At(floors, center.X, center.Y)?.Id ?? 0, Rid = rid, Inst = inst };
            string h = SymbolHeight.Read(sym)?.ToString(StringTable.CachedString509(), System.Globalization.CultureInfo.InvariantCulture) ?? StringTable.StringAt23();
            if (byId.TryGetValue(rid, out var rcv)) {
                // The key joins receiver fields, block name and height; it is the key handed to
                // LabelRows.Find for grouping.
                b.Key = $"{rcv.Name}{StringTable.StringAt143()}{rcv.PowerKw.ToString(StringTable.CachedString509())}{StringTable.StringAt143()}{rcv.PhaseCount}{StringTable.StringAt143()}{rcv.Connection}{StringTable.StringAt143()}{BlockGeometry.SelfName(tr, sym)}{StringTable.StringAt143()}{h}";
                b.Position = PlanLinker.PositionOf(rcv);
            } else {
                var ownText = label;
                // With no receiver, the label text is taken from the direct label or from the
                // label whose handle is stored in the symbol's XData.
                if (ownText == null && LeaderLayout.ReadXDataHandle(sym) is { } oh && byHandle.TryGetValue(oh, out var oid) && !oid.IsErased)
                    ownText = tr.GetObject(oid, OpenMode.ForRead, false, true) as BlockReference;
                string ownLabel = ownText != null ? LeaderLayout.ReadLabelText(ownText) ?? StringTable.StringAt23() : StringTable.StringAt23();
                var (obLine, obName, obTail) = PlanLinker.LabelParts(ownLabel);
                b.Key = $"{obName}{StringTable.StringAt143()}{obTail}{StringTable.StringAt143()}{BlockGeometry.SelfName(tr, sym)}{StringTable.StringAt143()}{h}";
                // The position comes from XData first; it is parsed from the label line only when
                // a direct label exists.
                b.Position = LeaderLayout.ReadXDataString(sym) ?? (label == null ? StringTable.StringAt23() : PlanLinker.PositionFromLabel(obLine));
            }
            found[sym.Handle.Value] = b;
        }
        var items = found.Values.ToList();
        // The early return still commits and passes oldTag, so Arrange can explain why nothing was
        // placed.
        if (items.Count == 0) { tr.Commit(); return new Result(0, 0, 0, 0, 0, oldTag); }
        // In every mode, a stored lead handle is reset to null before regrouping, so groups from
        // an earlier run do not persist.
        foreach (var b in items) if (LeaderLayout.ReadXDataHandle(b.Sym).HasValue) {
            b.Sym.UpgradeOpen();
            LeaderLayout.WriteXData(tr, db, b.Sym, null, StringTable.StringAt23());
        }
        if (mode == Mode.Auto) {
            foreach (var rw in LabelRows.Find(items.Select((b, i) => new RowSymbol(i, b.Key, b.Center)).ToList(), 1.5 * paper, 20 * paper, 2)) {
                var members = rw.Select(i => items[i]).ToList();
                var fl = floors.FirstOrDefault(f => f.Id == members[0].Floor);
                // The lead is the member whose centre is nearest any side of its floor, taking the
                // smallest of four distances. For floor X 0..100 and centre X = 5, that distance
                // is 5. Without a floor, the first member leads.
                var lead = fl == null
                    ? members[0]
                    : members.OrderBy(m => Math.Min(Math.Min(m.Center.X - fl.MinX, fl.MaxX - m.Center.X), Math.Min(m.Center.Y - fl.MinY, fl.MaxY - m.Center.Y))).First();
                lead.Lead = lead;
                // The lead stores its own handle and members store the lead's handle. Member
                // labels are erased, so only the lead shows the group.
                lead.Sym.UpgradeOpen(); LeaderLayout.WriteXData(tr, db, lead.Sym, lead.Sym.Handle.Value, lead.Position);
                foreach (var m in members) if (m != lead) {
                    m.Lead = lead; lead.Members.Add(m);
                    m.Sym.UpgradeOpen(); LeaderLayout.WriteXData(tr, db, m.Sym, lead.Sym.Handle.Value, m.Position);
                    if (m.Label != null) { m.Label.UpgradeOpen(); m.Label.Erase(); m.Label = null; }
                }
                // moved counts every member of the row, the lead included.
                groups++; moved += members.Count;
            }
        }
        // Ungrouped items keep Lead null, so this keeps them plus each group lead.
        var leads = items.Where(b => b.Lead == null || b.Lead == b).ToList();
        if (mode != Mode.Auto) {
            // Label kind: 0 full, 1 short, 2 group. In these modes, every lead's label is
            // recreated through WriteLabel.
            int percent = mode == Mode.Short ? 1 : 0;
            foreach (var b in leads) {
                WriteLabel(b, percent);
                if (percent == 1) shorts++; else fulls++;
            }
            tr.Commit();
            return new Result(0, 0, 0, shorts, fulls, oldTag);
        }
        foreach (var b in leads) {
            // In Auto, existing labels are kept and only their XData and text are rewritten;
            // missing ones are created.
            int percent = b.Members.Count > 0 ? 2 : 0;
            if (b.Label == null) WriteLabel(b, percent); else {
                b.Label.UpgradeOpen();
                LeaderLayout.WriteLeaderXData(tr, b.Label, b.Sym, percent, BuildLabelText(b, percent));
            }
        }
        foreach (var grp in leads.GroupBy(b => b.Floor)) {
            // Sorting by handle gives the comb a stable input order, and places[i] matches bs[i].
            var bs = grp.OrderBy(b => b.Sym.Handle.Value).ToList();
            var fl = floors.FirstOrDefault(f => f.Id == grp.Key);
            double flMinX, flMinY, flMaxX, flMaxY;
            // Floor 0 or an unknown floor falls back to the symbols' combined box padded by
            // 5·paper.
            if (fl != null && grp.Key != 0) {
                flMinX = fl.MinX; flMinY = fl.MinY; flMaxX = fl.MaxX; flMaxY = fl.MaxY;
            } else {
                flMinX = bs.Min(b => b.Box.MinPoint.X) - 5 * paper;
                flMinY = bs.Min(b => b.Box.MinPoint.Y) - 5 * paper;
                flMaxX = bs.Max(b => b.Box.MaxPoint.X) + 5 * paper;
                flMaxY = bs.Max(b => b.Box.MaxPoint.Y) + 5 * paper;
            }
            var places = LabelComb.Arrange(bs.Select(b => new CombLabel(b.Center, LeaderLayout.GetLabelExtent(tr, b.Label))).ToList(), flMinX, flMinY, flMaxX, flMaxY, cmp);
            for (int i = 0; i < bs.Count; i++) {
                var p = places[i];
                // A clean place moves the label onto a shelf, starting where the ray leaves the
                // symbol. Otherwise the label is recreated as a short or group callout and counted
                // as short.
                if (p.Clean) {
                    var brb = bs[i].Label.Position;
                    var elbowPos = new Point3d(p.Elbow.X, p.Elbow.Y, brb.Z);
                    LeaderLayout.MoveLabelToShelf(tr, bs[i].Label, bs[i].Sym, Crossbar(bs[i].Box, p.Start, p.Elbow, elbowPos.Z), elbowPos, p.Left);
                    comb++;
                } else {
                    WriteLabel(bs[i], bs[i].Members.Count > 0 ? 2 : 1);
                    shorts++;
                }
            }
        }
        tr.Commit();
        return new Result(groups, moved, comb, shorts, fulls, oldTag);

        // Null when the receiver id is not in the active project.
        ElectricalReceiver? ReceiverOf(LabelItem b) => byId.GetValueOrDefault(b.Rid);

        // With a receiver, PlanLinker builds the text, and group text omits members sharing the
        // lead's receiver. Without one, the old label text is split into parts. Kind 1 is the
        // position alone, and kind 2 is the range of member positions plus the item's own.
        string BuildLabelText(LabelItem b, int percent) {
            var receiver = byId.GetValueOrDefault(b.Rid);
            if (receiver != null) {
                var others = b.Members.Select(ReceiverOf).Where(r => r != null && r.Id != receiver.Id).Select(r => r!);
                return percent switch {
                    1 => PlanLinker.ShortLabel(receiver),
                    2 => PlanLinker.GroupLabel(receiver, others, SymbolHeight.Read(b.Sym)),
                    _ => PlanLinker.Label(receiver, SymbolHeight.Read(b.Sym)),
                };
            }
            string text = b.Label != null ? LeaderLayout.ReadLabelText(b.Label) ?? b.Position : b.Position;
            var (line, name, tail) = PlanLinker.LabelParts(text);
            string position = b.Position.Length > 0 ? b.Position : PlanLinker.PositionFromLabel(line);
            return percent switch {
                1 => position,
                2 => PlanLinker.LabelFromParts(PlanLinker.PositionRange(b.Members.Select(m => m.Position).Append(position)), name, tail),
                _ => PlanLinker.LabelFromParts(position, name, tail),
            };
        }

        // Any old label is erased and a new callout created, and b.Label is replaced by the new
        // object opened for write.
        void WriteLabel(LabelItem b, int percent) {
            string text = BuildLabelText(b, percent);
            if (b.Label != null) { b.Label.UpgradeOpen(); b.Label.Erase(); }
            var labelId = LeaderLayout.CreateCalloutLeader(tr, db, ms, b.Sym, text, paper, StringTable.CalloutStyleName(), percent);
            b.Label = tr.GetObject(labelId, OpenMode.ForWrite) as BlockReference;
        }
    }
    /// <summary>
    /// Точка, где луч от начала к излому выходит из эллипса, вписанного в габарит символа;
    /// если пересечения нет, возвращается начало.
    /// </summary>
    static Point3d Crossbar(Extents3d box, P2 start, P2 elbow, double z) {
        // Coordinates are rescaled so the inscribed ellipse becomes the unit circle. Solving |o +
        // t·u|² = 1 and taking the larger root gives the exit. For box 0..4 × 0..2 and a ray from
        // (2,1) toward (10,1), a = 0.25, b = 0, c = −1, t = 2, and the result is (4,1).
        double cx = (box.MinPoint.X + box.MaxPoint.X) / 2, cy = (box.MinPoint.Y + box.MaxPoint.Y) / 2;
        double hx = (box.MaxPoint.X - box.MinPoint.X) / 2, hy = (box.MaxPoint.Y - box.MinPoint.Y) / 2;
        double dx = elbow.X - start.X, dy = elbow.Y - start.Y, len = Math.Sqrt(dx * dx + dy * dy);
        // A flat box or a zero-length ray has no usable exit.
        if (hx < 1e-9 || hy < 1e-9 || len < 1e-9) return new Point3d(start.X, start.Y, z);
        dx /= len; dy /= len;
        double ox = (start.X - cx) / hx, oy = (start.Y - cy) / hy, ux = dx / hx, uy = dy / hy;
        double a = ux * ux + uy * uy, b = 2 * (ox * ux + oy * uy), c = ox * ox + oy * oy - 1, disc = b * b - 4 * a * c;
        if (disc < 0) return new Point3d(start.X, start.Y, z);
        double t = (-b + Math.Sqrt(disc)) / (2 * a);
        // The exit must lie strictly between the start and the elbow.
        if (t <= 0 || t >= len) return new Point3d(start.X, start.Y, z);
        return new Point3d(start.X + t * dx, start.Y + t * dy, z);
    }
    /// <summary>
    /// Rows counts groups and RowSymbols their members. Placed sums every label written, and Text
    /// joins only the nonzero parts.
    /// </summary>
    public readonly record struct Result(int Rows, int RowSymbols, int Comb, int Short, int Full, int OldStyle) {
        public int Placed => Comb + Short + Full;
        public string Text => string.Join(StringTable.CachedString518(), new[] {
            Rows > 0 ? $"{StringTable.RowsTextPrefix()}{Rows}{StringTable.RowsTextInfix()}{RowSymbols}{StringTable.StringAt364()}" : null,
            Comb > 0 ? $"{StringTable.CombTextPrefix()}{Comb}" : null,
            Short > 0 ? $"{StringTable.ShortTextPrefix()}{Short}" : null,
            Full > 0 ? $"{StringTable.FullTextPrefix()}{Full}" : null,
            OldStyle > 0 ? $"{StringTable.OldStyleTextPrefix()}{OldStyle}{StringTable.OldStyleTextSuffix()}" : null }.Where(s => s != null));
    }
    /// <summary>
    /// Mutable per-symbol state shared between the grouping, labelling and comb steps.
    /// </summary>
    sealed class LabelItem {
        public BlockReference Sym = null!; public BlockReference? Label; public Extents3d Box; public int Floor; public int Rid, Inst;
        public string Key = StringTable.StringAt23(), Position = StringTable.StringAt23();
        public P2 Center => new((Box.MinPoint.X + Box.MaxPoint.X) / 2, (Box.MinPoint.Y + Box.MaxPoint.Y) / 2);
        /// <summary>
        /// Lead stays null until grouping, and Members is filled only on a lead.
        /// </summary>
        public LabelItem Lead = null!; public readonly List<LabelItem> Members = [];
    }
}
