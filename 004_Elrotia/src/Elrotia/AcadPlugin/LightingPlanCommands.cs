/*
 * Provides two AutoCAD commands: one draws a room's illuminance contour lines, optional grid
 * values and a lowest-point marker; the other builds a lighting schedule table from rooms' stored
 * lighting data. The contour path runs Iso → IsolineField → LoadLightingContext. That loader
 * rebuilds the room context, finds the luminaire's photometry in the store and evaluates the
 * field. IsolineField then erases the room's old marks through ClearLightMarks, which matches the
 * room handle stored in XData, draws new marks tagged the same way and writes the computed values
 * back into the design. The schedule path runs Build → Draw, and Table and RunLightingSchedule
 * call Draw through BlockInserter.ReplaceGroupLayout so that an existing schedule group is
 * replaced.
 */
using AcadPropertyBridge;
using App.Transactions;
using Resources;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Lighting;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.WPF.Views;
using Obvovio.Core.Lighting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elrotia.AcadPlugin;

// Lighting verification and documentation.
// EL_LIGHT_ISO — contour lines of a room's illuminance field on the calculation
// layer: for each level a traced curve with a label, coloured against the norm;
// the "full" mode also labels the grid point values. Choosing the third option
// removes the room's marks instead.
// EL_LIGHT_TABLE — the lighting schedule as a native table: rooms, area, norm,
// luminaire, count, power, actual E, density and control, plus an optional
// table of switch groups.

public class LightingPlanCommands
{
    internal const string RegAppIso = "OBVOVIO_LISO";
    internal const string LayerIso = "EL_ОСВЕЩЕНИЕ_РАСЧЁТ";

    /// <summary>
    /// There are three entry paths, each using mode 0 for contours, 1 for contours plus grid values
    /// and 2 for erasing marks. A headless run reads a point and always uses full mode. A room
    /// handed over by the palette is processed once in the chosen mode. Otherwise the user picks
    /// one mode and then picks rooms until the pick loop ends.
    /// </summary>
    [CommandMethod("EL_LIGHT_ISO")]
    public void Iso()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor; var db = doc.Database;
        if (ElrotiaPlugin.CoreConsole)
        {
            // Headless run: the point comes from an environment variable instead of a pick.
            var tok = (Environment.GetEnvironmentVariable(StringTable.WI()) ?? StringTable.GetString1037()).Split(';');
            // Expects two invariant-culture numbers separated by ';' as X and Y, and forces Z to
            // 0.
            var p = new Point3d(double.Parse(tok[0], CultureInfo.InvariantCulture),
                double.Parse(tok[1], CultureInfo.InvariantCulture), 0);
            try
            {
                // If no room contains the point, nothing is drawn or written.
                if (RoomCommands.FindRoomIdAt(db, p) is { } r) ed.WriteMessage(StringTable.xr() + IsolineField(doc, r, true));
            }
            catch (System.Exception ex) { ed.WriteMessage(StringTable.xS() + ex); }
            return;
        }
        // A room handed over by the palette is processed without picking.
        if (ObvovioPalette.TakePendingObjectId(db) is { } pre)
        {
            // A dismissed prompt returns null, which matches neither branch below, so the command
            // ends without changes.
            int? staleMode = Ask.Choice(StringTable.xs(), StringTable.xT(),
                new[] { StringTable.xt(), StringTable.xU(), StringTable.xu() });
            if (staleMode is 2) ClearLightMarks(db, pre.Handle.ToString());
            else if (staleMode is 0 or 1) IsolineField(doc, pre, staleMode == 1);
            return;
        }
        int? mode = Ask.Choice(StringTable.xs(), StringTable.xV(),
            new[] { StringTable.xt(), StringTable.xU(), StringTable.xu() });
        // Dismissing the mode prompt ends the command before any point is picked.
        if (mode == null) return;
        int drawn = 0;
        while (true)
        {
            PromptPointResult res;
            // Palettes are suppressed only while the point is being picked.
            using (PaletteCommands.SuppressPalettes())
                res = ed.GetPoint(new PromptPointOptions(StringTable.xv()) { AllowNone = true });
            // AllowNone lets Enter end the loop, as does cancelling, because any status other than
            // OK breaks out.
            if (res.Status != PromptStatus.OK) break;
            // A pick outside every room shows a message, and the loop continues instead of ending.
            if (RoomCommands.FindRoomIdAt(db, res.Value) is not { } rId)
            { Ask.Choice(StringTable.xs(), StringTable.xW(), new[] { StringTable.mN() }); continue; }
            // Erasing counts every room picked, even one without marks, while drawing counts only
            // rooms for which IsolineField returned true.
            if (mode == 2) { ClearLightMarks(db, rId.Handle.ToString()); drawn++; }
            else if (IsolineField(doc, rId, mode == 1)) drawn++;
        }
        ed.WriteMessage(StringTable.xw() + drawn + StringTable.CachedString380());
    }

    /// <summary>Lighting context and field evaluation for the room,
    /// or null after telling the user why (no design, no luminaires, unknown luminaire file).</summary>
    internal static (LightingCommands.LightFixture Ctx, LightResult Res,
        LightingDesign Design)? LoadLightingContext(Database db, ObjectId household)
    {
        // A null context returns null without a message; only the cases below inform the user.
        var ctx = LightingCommands.BuildRoomContext(db, household);
        if (ctx is null) return null;
        var design = ctx.Light.Design;
        // The message is skipped in the headless console, where no dialog can be shown.
        if (design is null || ctx.OnPlan.Count == 0)
        {
            if (ElrotiaPlugin.CoreConsole) return null;
            Ask.Choice(StringTable.RL(), ctx.Title + StringTable.xX(), new[] { StringTable.mN() }); return null;
        }
        var store = LightingCommands.Store;
        // The luminaire is matched by the file recorded in the design, and the first store entry
        // with that file is used.
        var entry = store.Items.FirstOrDefault(e => e.File == design.LuminaireFile);
        if (entry is null)
        { Ask.Choice(StringTable.RL(), ctx.Title + StringTable.xx() + design.LuminaireName + StringTable.xY(), new[] { StringTable.mN() }); return null; }
        var photometry = store.Photometry(entry);
        double axis = LightingCalc.LengthAxisC(photometry);
        var frame = ctx.Frame;
        // When the room has no stored height, 3.0 m is used; the reflectances come from the room's
        // saved lighting data.
        var room = frame.Room(ctx.Room.HeightM ?? 3.0, design.WorkPlaneM,
            ctx.Light.RhoCeiling, ctx.Light.RhoWalls, ctx.Light.RhoFloor);
        // Every luminaire on the plan becomes one placement at the design mounting height. For
        // example, a plan angle of 90° with an axis of 90° gives 0°.
        var points = ctx.OnPlan.Select(t => new LuminairePlace(t.X, t.Y, design.MountingM, t.AngleDeg - axis)).ToList();
        var result = LightingCalc.Evaluate(room, photometry, points, design.Kz,
            0, DesignSettings.Current.LightingWallMarginM, null);
        return (ctx, result, design);
    }

    /// <summary>Draws the contour lines of one room (with <c>full</c> also the grid values),
    /// replacing the room's previous marks.</summary>
    private static bool IsolineField(Document doc, ObjectId household, bool full)
    {
        // Returns false only when the context cannot be loaded. Loading happens before the erase,
        // so a failed load leaves the room's old marks in place.
        Database db = doc.Database;
        var lp = LoadLightingContext(db, household);
        if (lp is null) return false;
        var (ctx, result, design) = lp.Value;
        string handle = household.Handle.ToString();
        // ClearLightMarks commits its own transaction before the drawing transaction below starts.
        ClearLightMarks(db, handle);
        // mpu — drawing unit scale, g — text scale of the drawing.
        double mpu = PlanRouteBuilder.GetDrawingUnitScale(db);
        double g = DrawingScale.ModelUnitsPerPaperMm(db);
        using var tr = db.TransactionManager.StartTransaction();
        DrawingStandard.EnsureLayer(tr, db, StringTable.xy());
        // The application must be registered before Out assigns XData under that name.
        DrawingScale.RegisterApp(tr, db, StringTable.Th());
        var style = DrawingStandard.EnsureTextStyle(tr, db);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        // Room frame point --> model space point in drawing units.
        Point3d W(double x, double y) { var (sx, sy) = ctx.Frame.ToPlan(x, y); return new Point3d(sx / mpu, sy / mpu, 0); }
        // The layout is the application name at index 0 and the room handle at index 1, which is
        // exactly what ClearLightMarks compares.
        ResultBuffer XRb() => new(new TypedValue(1001, StringTable.Th()), new TypedValue(1000, handle));
        // Sets layer, colour and style, appends the entity, then attaches XData and adjusts text
        // alignment. Both of those steps come after the entity is added to the database. With bg
        // set, an MText gets a background fill 1.1 times its extent.
        void Out(Entity e, short color, bool bg = false)
        {
            e.SetDatabaseDefaults(db); e.Layer = StringTable.xy(); e.ColorIndex = color;
            if (e is MText tx0) tx0.TextStyleId = style;
            if (e is DBText db0) db0.TextStyleId = style;
            ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true);
            e.XData = XRb();
            if (e is DBText tx) tx.AdjustAlignment(db);
            if (bg && e is MText tm) { tm.BackgroundFill = true; tm.UseBackgroundColor = true; tm.BackgroundScaleFactor = 1.1; } // readable over the lines
        }
        int labels = 0;
        // Contours are drawn only when the result carries a field; grid values below need the same
        // field.
        if (result.Field is { } field)
            foreach (double level in Isolines.Levels(result.EMin, result.EMax, design.RequiredLx, 6))
            {
                // colour per level relative to the norm: red below, green at it, blue above.
                short col = level < design.RequiredLx - 1e-6 ? (short)1
                    : Math.Abs(level - design.RequiredLx) < 1e-6 ? (short)3 : (short)5;
                // Colour example for the rule above: with RequiredLx 300, a level of 250 gets
                // index 1, 300 gets 3 and 400 gets 5. Traced paths with fewer than two vertices
                // are skipped.
                foreach (var path in Isolines.Trace(field, level).Where(p => p.Count >= 2))
                {
                    var pl = new Polyline();
                    for (int i = 0; i < path.Count; i++)
                    { var w = W(path[i].X, path[i].Y); pl.AddVertexAt(i, new Point2d(w.X, w.Y), 0, 0, 0); }
                    Out(pl, col);
                    // labels counts contour paths, and each path gets one label at its middle
                    // vertex; a 5-vertex path is labelled at index 2.
                    labels++;
                    var mid = path[path.Count / 2];
                    Out(new MText { Contents = level.ToString(StringTable.StringAt335()), TextHeight = 2.0 * g,
                        Location = W(mid.X, mid.Y), Attachment = AttachmentPoint.MiddleCenter }, col, true);
                }
            }
        // `full`: also label the grid point values, thinned so the labels do not overlap.
        if (full && result.Field is { } grid)
        {
            // Converts 6 paper mm to plan units (6·g·mpu) and divides by the smaller grid spacing
            // to give the label stride in cells. For example, 0.6 / 0.25 = 2.4 rounds up to 3. The
            // −1e-9 keeps an exact ratio such as 2.0000000001 at 2, and the stride is at least 1.
            int step = Math.Max(1, (int)Math.Ceiling(6 * g * mpu / Math.Min(grid.Sx, grid.Sy) - 1e-9));
            for (int ix = 0; ix < grid.Nx; ix += step)
                for (int iy = 0; iy < grid.Ny; iy += step)
                {
                    // NaN grid values get no label.
                    double v = grid.E[ix, iy]; if (double.IsNaN(v)) continue;
                    // Grid node position in the room frame, built from the origin plus the index
                    // times the spacing.
                    double gx = grid.X0 + ix * grid.Sx, gy = grid.Y0 + iy * grid.Sy;
                    // Position and AlignmentPoint are the same point because centred text is
                    // placed by AlignmentPoint. The text is rotated to the room frame angle.
                    Out(new DBText { TextString = v.ToString(StringTable.StringAt335()), Height = 1.5 * g, Position = W(gx, gy),
                        HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextVerticalMid,
                        AlignmentPoint = W(gx, gy), Rotation = ctx.Frame.Angle }, (short)8);
                }
        }
        // Marks the point with the lowest illuminance.
        if (result.Points.Count > 0)
        {
            // If several points share the lowest E, OrderBy keeps their original order, so the
            // first of them is marked.
            var worst = result.Points.OrderBy(p => p.E).First();
            Out(new Circle(W(worst.X, worst.Y), Vector3d.ZAxis, 0.8 * g), (short)1);
        }
        // Computed values go back into the design.
        design.EMinLx = Math.Round(result.EMin); design.EAvgLx = Math.Round(result.EAvg);
        design.Count = ctx.OnPlan.Count;
        design.MarginM = DesignSettings.Current.LightingWallMarginM;
        design.PowerDensityWm2 = Math.Round(design.Count * design.PowerW / ctx.Frame.AreaM2, 2);
        // Save the room lighting and redraw its label in the same transaction.
        var pl2 = (Polyline)tr.GetObject(household, OpenMode.ForWrite);
        RoomCommands.SaveRoomLighting(tr, pl2, ctx.Light);
        RoomCommands.DrawLightingLabel(tr, db, pl2, ctx.Light, design.Count, 0);
        tr.Commit();
        doc.Editor.WriteMessage(StringTable.StringAt339() + ctx.Title + StringTable.xZ() + labels + StringTable.xG()
            + result.EMin.ToString(StringTable.StringAt335()) + StringTable.xg() + result.EAvg.ToString(StringTable.StringAt335())
            + StringTable.xz() + design.RequiredLx.ToString(StringTable.StringAt335()) + StringTable.StringAt364());
        return true;
    }

    /// <summary>Removes this room's marks (same handle in the XData) from the calculation layer.</summary>
    private static void ClearLightMarks(Database db, string handle)
    {
        // Scans every model-space entity, but only entities on the calculation layer are read for
        // XData.
        using var tr = db.TransactionManager.StartTransaction();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || e.Layer != StringTable.xy()) continue;
            // The buffer is disposed after the check; a null buffer means the entity has no XData
            // for this application.
            using var rb = e.GetXDataForApplication(StringTable.Th());
            var vals = rb?.AsArray();
            // The final argument of GetObject forces the open even on a locked layer, so marks
            // there are erased too.
            if (vals is not null && vals.Length > 1 && vals[1].Value as string == handle)
                tr.GetObject(id, OpenMode.ForWrite, false, true).Erase();
        }
        tr.Commit();
    }

    /// <summary>
    /// Builds the rows, shows a message if there are none, and otherwise lets ReplaceGroupLayout
    /// draw the tables at the origin in place of any schedule group already placed.
    /// </summary>
    [CommandMethod("EL_LIGHT_TABLE")]
    public void Table()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        var rows = Build(doc.Database, out var switches, out var zone);
        if (rows.Count == 0)
        { Ask.Choice(StringTable.tA(), StringTable.YA(), new[] { StringTable.mN() }); return; }
        // A previously placed schedule is replaced.
        var inserted = BlockInserter.ReplaceGroupLayout(doc, BlockInserter.BuildKey(StringTable.Pv(), 0), StringTable.Ya(),
            () => Draw(doc, rows, switches, zone, Point3d.Origin), false, null, null, null, 0);
        // Reports the row count minus one and the total lamps across all switch groups, followed
        // by a note that depends on whether an existing layout was replaced.
        doc.Editor.WriteMessage(StringTable.YB() + (rows.Count - 1) + StringTable.Yb() + switches.Sum(s => s.Item2)
            + (inserted.Replaced ? StringTable.CachedString489() : StringTable.StringAt23()) + StringTable.CachedString380());
    }

    /// <summary>Redraws the lighting schedule if one is placed on the plan; null when there is none,
    /// otherwise a status text.</summary>
    internal static string RunLightingSchedule(Document doc)
    {
        // Does nothing unless a schedule group is already on the plan. When no rooms have lighting
        // data left, the group is erased and a status text is returned instead of redrawing.
        var db = doc.Database;
        string tag = BlockInserter.BuildKey(StringTable.Pv(), 0);
        if (!BlockInserter.GroupHasEntities(db, tag)) return null;
        using (LeaderLayout.BeginApplying())
        {
            var rows = Build(db, out var switches, out var zone);
            if (rows.Count == 0)
            {
                BlockInserter.EraseGroup(db, tag);
                return StringTable.YC();
            }
            BlockInserter.ReplaceGroupLayout(doc, tag, StringTable.Ya(),
                () => Draw(doc, rows, switches, zone, Point3d.Origin), false, null, null, null, 0);
            return StringTable.Yc();
        }
    }

    private static IReadOnlyList<LightingScheduleRow> Build(
        Database db, out List<(string, int)> switches, out string zone)
    {
        // The room summaries are keyed by handle strings; keys that are empty or not valid
        // hexadecimal are skipped. For example, "2A3" becomes 675.
        var film = LightControlCommands.BuildRoomSummaries(db);
        switches = ControlGroups.SwitchCounts(film.Values.SelectMany(d => d.SwitchStates));
        var names = new Dictionary<long, string>();
        foreach (var kv in film)
            if (kv.Key.Length > 0 && long.TryParse(kv.Key, NumberStyles.HexNumber, null, out var hid))
                names[hid] = ControlGroups.Summary(kv.Value.LuminaireGroups, kv.Value.SwitchStates,
                    StringTable.CachedString548(), kv.Value.BuiltIn, kv.Value.Separate);
        // Each room is kept only if it passes every check below: the DXF class, the room layer,
        // not being a floor-copy handle, a readable room and stored lighting.
        var recs = new List<(Room, RoomLighting)>();
        // A read-only open-close transaction is used, with a commit scope around it.
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var wardens = PanelRegistry.FloorCopyRoomHandles(tr, db);
            foreach (ObjectId id in ms)
            {
                if (id.ObjectClass.DxfName != StringTable.GetString1042()) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not Polyline pl || pl.Layer != StringTable.GetString898()) continue;
                if (wardens.Contains(pl.Handle.Value)) continue;
                if (RoomCommands.ReadRoom(pl, db) is not { } r) continue;
                if (RoomCommands.LoadRoomLighting(tr, pl) is not { } ser) continue;
                recs.Add((r, ser));
            }
            tr.Commit();
        }
        // The zone note is derived from the lighting records alone; Rows also uses the per-handle
        // control summaries.
        zone = LightingSchedule.ZoneNote(recs.Select(t => t.Item2));
        return LightingSchedule.Rows(recs, names);
    }

    private static void Draw(Document doc, IReadOnlyList<LightingScheduleRow> rows,
        IReadOnlyList<(string Name, int Lamps)> switches, string zone, Point3d origin)
    {
        var db = doc.Database;
        double k = DrawingScale.ModelUnitsPerPaperMm(db);
        // There are eleven column widths in paper mm, scaled by k. Their sum of 265 centres the
        // title at 132.5·k.
        double[] w = { 12, 45, 14, 18, 10, 60, 12, 14, 22, 14, 44 };
        string[] head = { StringTable.YD(), StringTable.Yd(), StringTable.YE(), StringTable.Ye(), StringTable.YF(), StringTable.GetString882(),
            StringTable.Yf(), StringTable.YG(), StringTable.Yg(), StringTable.YH(), StringTable.Yh() };
        using (var tr = db.TransactionManager.StartTransaction())
        {
            DrawingStandard.EnsureLayer(tr, db, StringTable.xy());
            var style = DrawingStandard.EnsureTextStyle(tr, db);
            var tstyle = DrawingStandard.EnsureTableStyle(tr, db, style);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var title = new MText { Contents = StringTable.tA()
                    + (DesignSettings.Current.LightingByAverage ? StringTable.YI() : StringTable.StringAt23())
                    + (zone.Length > 0 ? StringTable.Yi() + zone + StringTable.CachedString536() : StringTable.StringAt23()),
                TextHeight = 3.5 * k, TextStyleId = style,
                Location = new Point3d(origin.X + w.Sum() * k / 2, origin.Y + 5 * k, 0),
                Attachment = AttachmentPoint.BottomCenter };
            title.Layer = StringTable.xy();
            ms.AppendEntity(title); tr.AddNewlyCreatedDBObject(title, true);
            var t = new Table(); t.SetDatabaseDefaults(db); t.TableStyle = tstyle;
            // The extra row is the header.
            t.SetSize(rows.Count + 1, w.Length);
            // The table style merges the first row into a title; unmerge it so the header gets one cell per column.
            try { t.UnmergeCells(CellRange.Create(t, 0, 0, 0, w.Length - 1)); } catch { /* no-op */ }
            t.Position = origin;
            for (int cx = 0; cx < w.Length; cx++) t.Columns[cx].Width = w[cx] * k;
            t.Rows[0].Height = 15 * k;
            for (int r = 1; r <= rows.Count; r++) t.Rows[r].Height = 8 * k;
            for (int r = 0; r <= rows.Count; r++)
                for (int cx = 0; cx < w.Length; cx++)
                {
                    var cell = t.Cells[r, cx];
                    cell.TextHeight = 2.5 * k;
                    cell.TextStyleId = style;
                    // In data rows, columns 1, 5 and 10 are left-aligned and every other cell is
                    // centred.
                    cell.Alignment = r > 0 && cx is 1 or 5 or 10 ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
                }
            for (int cx = 0; cx < w.Length; cx++) t.Cells[0, cx].TextString = head[cx];
            for (int r = 0; r < rows.Count; r++)
            {
                var row = rows[r];
                // The values are in the same order as the head array, so the column count of w
                // must stay equal to both.
                string[] vals = { row.Number, row.Name, row.Area, row.Norm, row.Kz, row.Luminaire,
                    row.Count, row.PowerW, row.E, row.Density, row.Control };
                for (int cx = 0; cx < w.Length; cx++) t.Cells[r + 1, cx].TextString = vals[cx];
            }
            // The table block is recomputed only after the table is appended; the layer is set
            // afterwards.
            ms.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true); t.RecomputeTableBlock(true);
            t.Layer = StringTable.xy();  // after RecomputeTableBlock
            TableSheetLayout.WriteLayoutXData(tr, db, t, k, 0, 1, 0, null, StringTable.StringAt23());
            // Second table: switch groups with their lamp counts.
            if (switches.Count > 0)
            {
                // Places the second table below the first table's height of 15·k for the header
                // plus 8·k per row, with a 14·k gap. For example, 5 rows put it 69·k below the
                // origin.
                double topY = origin.Y - (15 + 8 * rows.Count) * k - 14 * k;
                double[] w2 = { 12, 95, 20 };
                var t2Title = new MText { Contents = StringTable.qi(),
                    TextHeight = 3.5 * k, TextStyleId = style,
                    Location = new Point3d(origin.X + w2.Sum() * k / 2, topY + 5 * k, 0),
                    Attachment = AttachmentPoint.BottomCenter };
                t2Title.Layer = StringTable.xy();
                ms.AppendEntity(t2Title); tr.AddNewlyCreatedDBObject(t2Title, true);
                var t2 = new Table(); t2.SetDatabaseDefaults(db); t2.TableStyle = tstyle;
                // The two extra rows are the header and the totals row.
                t2.SetSize(switches.Count + 2, w2.Length);
                try { t2.UnmergeCells(CellRange.Create(t2, 0, 0, 0, w2.Length - 1)); } catch { /* no-op */ }
                t2.Position = new Point3d(origin.X, topY, 0);
                for (int cx = 0; cx < w2.Length; cx++) t2.Columns[cx].Width = w2[cx] * k;
                for (int r = 0; r < switches.Count + 2; r++)
                {
                    t2.Rows[r].Height = 8 * k;
                    for (int cx = 0; cx < w2.Length; cx++)
                    { var cc = t2.Cells[r, cx]; cc.TextHeight = 2.5 * k; cc.TextStyleId = style;
                        cc.Alignment = r > 0 && cx == 1 ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter; }
                }
                string[] h2 = { StringTable.GetString801(), StringTable.YJ(), StringTable.Yj() };
                for (int cx = 0; cx < w2.Length; cx++) t2.Cells[0, cx].TextString = h2[cx];
                for (int r = 0; r < switches.Count; r++)
                { t2.Cells[r + 1, 0].TextString = (r + 1).ToString();
                    t2.Cells[r + 1, 1].TextString = StringTable.YK() + switches[r].Name;
                    t2.Cells[r + 1, 2].TextString = switches[r].Lamps.ToString(); }
                // The last row carries the lamp total; for example, groups of 4 and 6 lamps fill
                // rows 1 and 2, and row 3 shows 10.
                t2.Cells[switches.Count + 1, 1].TextString = StringTable.Yk();
                t2.Cells[switches.Count + 1, 2].TextString = switches.Sum(s => s.Lamps).ToString();
                ms.AppendEntity(t2); tr.AddNewlyCreatedDBObject(t2, true); t2.RecomputeTableBlock(true);
                t2.Layer = StringTable.xy();  // after RecomputeTableBlock
                TableSheetLayout.WriteLayoutXData(tr, db, t2, k, 0, 1, 1, null, StringTable.StringAt23());
            }
            tr.Commit();
        }
    }
}
