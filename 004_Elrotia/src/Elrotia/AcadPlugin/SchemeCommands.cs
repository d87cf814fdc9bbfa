/*
 * Draws one panel's single-line diagram into model space: the frame, the bus, the incoming device,
 * one breaker per group, the cables, branch trees, loads and a calculation table below. The
 * commands load the project, find the active panel and call `PlaceScheme`. `PlaceScheme` replaces
 * the layout stored under a key built from the panel id and runs `RenderFitted` as the drawing
 * callback. `Render` fills the instance fields (`_loads`, `_symbols`, `_textStyle`, `_rcdLink`,
 * `_schemeRight`) before any helper reads them, so those helpers are only valid during or after a
 * `Render` call. `EL_SHEET` can also place load and cable schedules to the right of the diagram.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadPropertyBridge;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Lighting;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.Domain.Sheets;
using Elrotia.WPF;
using Elrotia.WPF.ViewModels;
using Resources;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Elrotia.AcadPlugin
{
    using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;
    /// <summary>Однолинейная схема щита.</summary>
    public class SchemeCommands
    {
        /// <summary>
        /// Read on every `Render` to open the block library, so changing it affects only later
        /// renders.
        /// </summary>
        public static string LibraryPath = PathResolver.LibraryDwg;

        /// <summary>
        /// `BokRight` is the right edge of the fixed label frame on the left; the bus starts there
        /// and the table's first column has this width.
        /// </summary>
        private const double BokLeft = 0, BokRight = 6070, BokTop = 0, BokBottom = -21730;
        /// <summary>
        /// Y grows upward, so these drawing levels run from the bus down to the loads with ever
        /// more negative values.
        /// </summary>
        private const double BusY = -3727;    // сборные шины ВРУ
        private const double BreakerY = -3987;   // выключатели
        private const double CableY = -11027;  // кабели
        private const double LoadY = -14388;  // нагрузки

        /// <summary>
        /// Lower edge of the band between the cable level and the load level; both the frame
        /// dividers and the labels use it.
        /// </summary>
        private const double StarterBandY = -11980;
        private const double CableMarkaY = -9102.30825; // метка кабеля рядом с вертикалью отходящей группы
        private const double BranchMarkaY = -12832.5;   // метка ответвления к нагрузке

        /// <summary>
        /// Gap below the breaker where several tree roots split onto a horizontal line.
        /// </summary>
        private const double UgoGap = 400;
        private const double UgoBandH = 1000;
        /// <summary>
        /// Top of the calculation table and bottom of the frame; the table is placed at x = 0 on
        /// this level.
        /// </summary>
        private const double TableTopY = -15388;
        /// <summary>
        /// Distance from the bus down to the lower terminal of a single-height breaker block; a
        /// double block reaches `QfDoubleExtraY` further.
        /// </summary>
        private const double QfBottomOffsetY = 3450.6165;
        private const double QfDoubleExtraY = 1400;
        /// <summary>
        /// Load columns are `Pitch` apart, and `Col0Left` is `FirstColX` minus half a pitch, so
        /// each column axis sits in the middle of its slot. For example, column 2 is at 14820 and
        /// three columns end at 8570 + 3 * 2500 = 16070.
        /// </summary>
        private const double FirstColX = 9820;
        private const double Pitch = 2500;
        private const double Col0Left = 8570;
        private const double TextH = 250;

        private const string Layer = "EL_СХЕМА";

        /// <summary>
        /// Right edge of the last column slot from the latest `Render`; `Sheet` uses it to place
        /// the schedules.
        /// </summary>
        private double _schemeRight;
        /// <summary>
        /// Set only while `RenderFitted` redraws; it lowers the table rows from 550 to 500 units.
        /// </summary>
        private bool _compactRows;

        /// <summary>
        /// Static so that `SheetMode` can pass the simple/detailed choice into `Sheet`, which takes
        /// no arguments; it is non-null only while `SheetMode` runs.
        /// </summary>
        private static bool? _modeOverride;

        /// <summary>
        /// Horizontal distance from a group's breaker to the breaker of the previous group on the
        /// same RCD, filled in `Render` before any breaker is inserted.
        /// </summary>
        private readonly Dictionary<PanelGroup, double> _rcdLink = new();
        private ObjectId _textStyle = ObjectId.Null;

        /// <summary>
        /// Project-wide load calculation rebuilt on each `Render`; it is null for the demo panel,
        /// which turns off the mixed and by-node table branches.
        /// </summary>
        private HierarchicalLoads? _loads;

        /// <summary>
        /// Maps a receiver id to the block name, visibility state and scale used for its load
        /// symbol; receivers without an entry get the generic load block.
        /// </summary>
        private Dictionary<int, (string Name, string? State, double Scale)> _symbols = new();

        /// <summary>
        /// Inserts the breaker block at the bus-side level with attributes and a visibility state
        /// taken from the group. A group whose RCD link distance is positive also gets that
        /// distance in a dynamic property. The first group on each RCD has no link entry and keeps
        /// the block's default.
        /// </summary>
        private ObjectId InsertApparatus(Transaction tr, Database db, BlockTableRecord ms, PanelGroup g, double x)
        {
            var id = BlockLibrary.Insert(tr, db, ms, StringTable.GetString859(), new Point3d(x, BreakerY, 0), 1, 0, SchemeMapping.ApparatusAttributes(g), TextH, 0.85);
            SetLayer(tr, id, StringTable.LookupString1359());
            BlockLibrary.SetVisibility(tr, id, SchemeMapping.ApparatusState(g));
            if (_rcdLink.TryGetValue(g, out var link) && link > 0)
                BlockLibrary.SetDynamicProp(tr, id, StringTable.GetString3792(), link);
            return id;
        }

        /// <summary>
        /// Single block: -3727 - 3450.6165 = -7177.6165; a double block ends at -8577.6165.
        /// </summary>
        private static double ApparatusBottomY(PanelGroup g) => BusY - QfBottomOffsetY - (SchemeMapping.ApparatusIsDouble(g) ? QfDoubleExtraY : 0);

        /// <summary>
        /// Wider double blocks push the group's cable label further left of the vertical wire.
        /// </summary>
        private static double CableMarkOffset(PanelGroup g) => SchemeMapping.ApparatusIsDouble(g) ? 700 : 350;

        /// <summary>
        /// A single block uses the fixed label level. For a double block the label goes midway
        /// between the block bottom and the cable level: (-8577.6165 - 11027) / 2 = -9802.30825.
        /// </summary>
        private static double TrunkMarkY(PanelGroup g) => !SchemeMapping.ApparatusIsDouble(g) ? CableMarkaY : (ApparatusBottomY(g) + CableY) / 2;

        private static double ColumnX(int column) => FirstColX + column * Pitch;

        private static string ColumnLetters(int index)
        {
            string s = "";
            for (int i = index + 1; i > 0; i = (i - 1) / 26)
                s = (char)('A' + (i - 1) % 26) + s;
            return s;
        }

        /// <summary>EL_SCHEMEDEMO — схема демонстрационного щита.</summary>
        [CommandMethod("EL_SCHEMEDEMO")]
        public void SchemeDemo()
        {
            // The demo renders directly, with no project, no fitting and no layout replacement, so
            // each run adds another copy.
            var panel = CreateSample();
            var doc = App.DocumentManager.MdiActiveDocument;
            Render(doc, panel);
            doc.Editor.WriteMessage($"{StringTable.GetString3793()}{panel.Name}{StringTable.GetString792()}{panel.Groups.Count}{StringTable.CachedString380()}");
        }

        /// <summary>EL_SCHEME — однолинейная схема выбранного в проекте щита.</summary>
        [CommandMethod("EL_SCHEME")]
        public void Scheme()
        {
            var doc = App.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            // A null path means no diagram could be exported, and the command ends without any
            // message of its own.
            var path = ProjectService.ExportDiagramToTemp(ed); if (path is null) return;
            var project = ProjectService.LoadProject(path);
            var panel = ProjectService.FindActivePanel(project);
            if (panel is null) { ed.WriteMessage(StringTable.GetString786()); return; }
            // Uses the project's stored detail mode; a null mode leaves the layout's current mode
            // to `ReplaceGroupLayout`.
            var replaced = PlaceScheme(doc, panel, project.SchemeDetailed, project, null);
            ed.WriteMessage($"{StringTable.GetString3794()}{panel.Name}{StringTable.GetString792()}{panel.Groups.Count}{(replaced.Replaced ? StringTable.CachedString489() : StringTable.StringAt23())}{StringTable.CachedString380()}");
        }

        /// <summary>
        /// The layout key and titles are built from the panel, so repeated runs for one panel
        /// replace the earlier drawing instead of adding a copy. The last argument equals the
        /// number of columns `Render` will create: every group counts at least one. For example,
        /// groups with 0, 2 and 5 receivers give 1 + 2 + 5 = 8.
        /// </summary>
        private BlockInserter.InsertionResult PlaceScheme(Document doc, Panel panel, bool detailed, Project? project, string? newMode)
        {
            return BlockInserter.ReplaceGroupLayout(doc,
                BlockInserter.BuildKey(StringTable.CachedString1607(), panel.Id),
                StringTable.GetString3795() + panel.Name,
                () => RenderFitted(doc, panel, detailed, project),
                false, null,
                StringTable.GetString3796() + panel.Name,
                newMode,
                panel.Groups.Sum(g => Math.Max(1, g.Receivers.Count)));
        }

        /// <summary>Рисует схему; если она не помещается в лист — стирает нарисованное и рисует заново компактными строками.</summary>
        private void RenderFitted(Document doc, Panel panel, bool detailed, Project? project)
        {
            // Handles are handed out in rising order, so every entity created by the following
            // `Render` has a handle at or above this seed.
            var db = doc.Database;
            long seed = db.Handseed.Value;
            _compactRows = false;
            Render(doc, panel, detailed, project);
            bool compact;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Collects exactly the entities drawn by this render, so pre-existing drawing
                // content does not affect the size check.
                var added = ms.Cast<ObjectId>().Where(id => id.Handle.Value >= seed && !id.IsErased).ToList();
                // The drawn width and height are divided by 100 and passed with 10 or 9, depending
                // on whether the panel has an external voltage drop. When no extents are returned,
                // the full-height result is kept.
                compact = BlockInserter.GetExtents(tr, added) is { } ext
                    && SchemeSheet.CompactRows((ext.MaxPoint.X - ext.MinPoint.X) / 100, (ext.MaxPoint.Y - ext.MinPoint.Y) / 100, panel.ExternalVoltageDrop != null ? 10 : 9);
                // The first drawing is erased in the same transaction, before the compact redraw,
                // so only one copy remains.
                if (compact)
                    foreach (var id in added) tr.GetObject(id, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
            if (!compact) return;
            _compactRows = true;
            // The `finally` resets compact mode even if the redraw throws, so the next render
            // starts at full row height again.
            try { Render(doc, panel, detailed, project); } finally { _compactRows = false; }
        }

        [CommandMethod("EL_SHEET_SIMPLE")]
        public void SheetSimple() => SheetMode(false);

        [CommandMethod("EL_SHEET_DETAIL")]
        public void SheetDetailed() => SheetMode(true);

        /// <summary>
        /// The override lives only for this one `Sheet` call; `finally` clears it so a later plain
        /// `EL_SHEET` uses the project setting again.
        /// </summary>
        private void SheetMode(bool detailed)
        {
            _modeOverride = detailed;
            // The palette is updated only in a full plugin session; under the core console host
            // the palette is not touched.
            if (!ElrotiaPlugin.CoreConsole) ReflectMode(detailed);
            try { Sheet(); } finally { _modeOverride = null; }
        }

        // WPF — только через плагинную сессию; консольный хост свойств не знает.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReflectMode(bool detailed)
        {
            // `NoInlining` keeps this body out of `SheetMode`, so the palette and view-model types
            // are resolved only when this method actually runs. The palette index is 1 for
            // detailed and 0 for simple.
            var vm = PaletteCommands.CurrentVm; if (vm is not null) vm.SchemeModeIndex = detailed ? 1 : 0;
        }

        /// <summary>EL_SHEET — лист: схема щита, таблица нагрузок, потребность в кабеле и кабельный журнал.</summary>
        [CommandMethod("EL_SHEET")]
        public void Sheet()
        {
            var doc = App.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var path = ProjectService.ExportDiagramToTemp(ed); if (path is null) return;
            var project = ProjectService.LoadProject(path);
            var panel = ProjectService.FindActivePanel(project);
            if (panel is null) { ed.WriteMessage(StringTable.GetString786()); return; }
            // The mode forced by `SheetMode` wins over the project's setting.
            bool detailed = _modeOverride ?? project.SchemeDetailed;
            string? loadsText;
            // The separate path runs only when no combined sheet exists yet for this panel and the
            // title mode chooser returns that particular mode. Then the scheme, load table and
            // both cable schedules are each placed through their own commands, and the method
            // returns early.
            if (!BlockInserter.GroupHasEntities(doc.Database, BlockInserter.BuildKey(StringTable.GetString2003(), panel.Id))
                && TableSheetLayout.ChooseTitleMode(doc.Database, panel.Name) == StringTable.CachedString406())
            {
                PlaceScheme(doc, panel, detailed, project, StringTable.CachedString406());
                loadsText = LoadTableCommands.HasLoadsForPanel(project, panel) ? LoadTableCommands.CreatePanelTable(doc, project, panel, StringTable.CachedString1582()) : StringTable.GetString3797();
                CableScheduleCommands.ApplyNeedSchedule(doc, panel, StringTable.CachedString1582());
                CableScheduleCommands.ApplyJournalSchedule(doc, panel, StringTable.CachedString1582());
                ed.WriteMessage($"{StringTable.GetString3798()}{panel.Name}{StringTable.GetString792()}{panel.Groups.Count}{StringTable.GetString3799()}{loadsText}{StringTable.CachedString380()}");
                return;
            }
            // The cable need is computed before drawing, so its row count is available for the
            // closing message.
            var need = CableScheduleCommands.NeedOf(panel);
            // Default only; `RenderSheet` overwrites it through its `out` argument when
            // `ReplaceGroupLayout` runs the callback. The message is therefore written after the
            // replacement.
            loadsText = StringTable.StringAt23();
            var info = BlockInserter.ReplaceGroupLayout(doc, BlockInserter.BuildKey(StringTable.GetString2003(), panel.Id),
                StringTable.GetString3800() + panel.Name + StringTable.GetString3801(), RenderSheet, false, null, null, null, 0);
            ed.WriteMessage($"{StringTable.GetString3798()}{panel.Name}{StringTable.GetString792()}{panel.Groups.Count}{StringTable.GetString3802()}{loadsText}{StringTable.StringAt216()}{StringTable.GetString3803()}{need.Rows.Count}{(info.Replaced ? StringTable.CachedString489() : StringTable.StringAt23())}{StringTable.CachedString380()}");

            // Draws the scheme at full height without the fit check. The load table, cable need
            // and journal follow from left to right on the bus level.
            void RenderSheet()
            {
                Render(doc, panel, detailed, project);
                // Starts 5000 units to the right of the last column slot set by `Render`.
                double x = _schemeRight + 5000;
                double width = LoadTableCommands.RenderPanelLoads(doc, project, panel, new Point3d(x, BusY, 0), out loadsText);
                // A zero width means no load table was drawn, and its 3000-unit gap is skipped
                // too.
                if (width > 0) x += width + 3000;
                x += CableScheduleCommands.RenderNeed(doc, need, new Point3d(x, BusY, 0)) + 3000;
                CableScheduleCommands.RenderJournal(doc, panel, new Point3d(x, BusY, 0));
            }
        }

        /// <summary>
        /// True only when project loads exist, the group is not a mixed calculation and its node
        /// method is by nodes. The demo panel therefore never uses this branch.
        /// </summary>
        private bool NodeMethod(PanelGroup g) => _loads != null && _loads.Mixed(g) == null && _loads.NodeMethod(g) == CalculationMethod.ByNodes;

        private void Render(Document doc, Panel panel, bool detailed = false, Project? project = null)
        {
            var db = doc.Database;
            // Rebuilt for every render, so the table always reflects the project passed in, or
            // nothing for the demo.
            _loads = project is not null ? new HierarchicalLoads(project.Panels, project.Receivers, project.CalculationMethod) : null;
            new BlockLibrary(LibraryPath).EnsureImported(db, SchemeMapping.SchemeBlocks);
            // Columns follow group numbers, so the table and the diagram share the same
            // left-to-right order.
            var groups = panel.Groups.OrderBy(g => g.GroupNumber).ToList();
            // Symbols must be resolved before the transaction below; `ResolveSymbols` may open its
            // own transaction to read the plan.
            _symbols = ResolveSymbols(db, groups);
            var cols = new List<GroupReceiverPair>();
            var spans = new List<(PanelGroup Group, int First, int Last)>();
            // Each receiver gets one column, and a group without receivers still gets one. For
            // example, groups with 2, 0 and 3 receivers give spans (0,1), (2,2) and (3,5) over 6
            // columns.
            foreach (var g in groups)
            {
                int c0 = cols.Count;
                if (g.Receivers.Count == 0) cols.Add(new GroupReceiverPair(g, null));
                else foreach (var ep in g.Receivers) cols.Add(new GroupReceiverPair(g, ep));
                spans.Add((g, c0, cols.Count - 1));
            }
            // At least one slot is kept, so an empty panel still gets a bus one pitch long.
            int n = Math.Max(cols.Count, 1);
            double schemeRight = Col0Left + n * Pitch;
            this._schemeRight = schemeRight;

            using var tr = db.TransactionManager.StartTransaction();
            // The layer, text style and text cleanup are set up before anything is drawn, because
            // every entity is put on this layer and texts use the style id.
            DrawingStandard.EnsureLayer(tr, db, StringTable.LookupString1359());
            _textStyle = DrawingStandard.EnsureStyles(tr, db, true);
            DrawingStandard.UnifyTexts(tr, db, false, false);
            EnsureViews(tr, db);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            Border(tr, ms);

            // Each bus attribute is filled with its own tag string as the value.
            var busAttributes = new Dictionary<string, string>
            {
                [StringTable.GetString3804()] = StringTable.GetString3804(),
                [StringTable.CachedString737()] = StringTable.CachedString737(),
                [StringTable.GetString3805()] = StringTable.GetString3805()
            };
            // The bus starts at the frame's right edge and is stretched to the last slot. For 6
            // columns its length is 8570 + 15000 - 6070 = 17500.
            var bus = BlockLibrary.Insert(tr, db, ms, StringTable.LookupString1286(), new Point3d(BokRight, BusY, 0), 1, 0, busAttributes, 0, 0);
            SetLayer(tr, bus, StringTable.LookupString1359());
            BlockLibrary.SetVisibility(tr, bus, StringTable.GetString3806());
            BlockLibrary.SetDynamicProp(tr, bus, StringTable.GetString3807(), schemeRight - BokRight);
            var incoming = BlockLibrary.Insert(tr, db, ms, StringTable.LookupString1287(), new Point3d(Col0Left, BusY, 0), 1, 0, SchemeMapping.IncomingAttributes(panel, project), TextH, 0.85);
            SetLayer(tr, incoming, StringTable.LookupString1359());
            BlockLibrary.SetVisibility(tr, incoming, SchemeMapping.IncomingState(panel));

            // Расстояние до предыдущей группы того же УЗО — длина перемычки у выключателя.
            _rcdLink.Clear();
            var rcdX = new Dictionary<int, double>();
            foreach (var (g, first, last) in spans)
            {
                // Only groups on an RCD with a non-default role take part. The link is measured
                // between the centres of their column spans; for example, spans (0,1) and (4,4)
                // give 19820 - 11070 = 8750.
                if (g.RcdId is int rcd && SchemeMapping.Role(g) != default)
                {
                    double x = (ColumnX(first) + ColumnX(last)) / 2;
                    if (rcdX.TryGetValue(rcd, out var previous)) _rcdLink[g] = x - previous;
                    rcdX[rcd] = x;
                }
            }

            var issues = new List<string>();
            // In detailed mode a non-luminaire group with a route tree is drawn as a tree. If the
            // tree is missing or `DrawGroupTree` refuses it, the group falls back to the plain
            // drawing and its number is reported.
            foreach (var (g, first, last) in spans)
            {
                bool luminaires = AllLuminaires(g);
                if (detailed && !luminaires && g.RouteTree is { Count: > 0 } && g.Receivers.Count > 0 && DrawGroupTree(tr, db, ms, g, first, last))
                    continue;
                if (detailed && !luminaires && g.Receivers.Count > 0)
                    issues.Add($"{StringTable.CachedString1618()}{g.GroupNumber}");
                DrawGroup(tr, db, ms, g, first, last);
            }
            if (issues.Count > 0)
                doc.Editor.WriteMessage(StringTable.GetString3808() + string.Join(StringTable.StringAt216(), issues) + StringTable.GetString3809());

            // With no groups there are no columns and no table; otherwise there is always at least
            // one column.
            if (cols.Count > 0) RenderTable(tr, db, ms, cols, panel);

            tr.Commit();
        }

        /// <summary>
        /// Draws the fixed left frame that labels the bus, breaker, cable and load bands, out to
        /// `BokRight` and down to `TableTopY`. Its captions are multiline texts, and the vertical
        /// ones are turned a quarter turn.
        /// </summary>
        private void Border(Transaction tr, BlockTableRecord ms)
        {
            L(0, 0, BokRight, 0);
            L(0, 0, 0, TableTopY);
            L(BokRight, 0, BokRight, TableTopY);
            L(0, TableTopY, BokRight, TableTopY);
            foreach (double y in new[] { -980, -4990, -7240, -10450, StarterBandY, LoadY })
                L(0, y, BokRight, y);
            L(1040, -2900, BokRight, -2900);
            L(1040, -980, 1040, -7240);
            L(2527.371, -7240, 2527.371, -10450);
            L(1167.371, -10450, 1167.371, StarterBandY);
            L(2400, StarterBandY, 2400, LoadY);

            T(StringTable.GetString3810(), 3035, -490, BokRight, false, AttachmentPoint.MiddleCenter);
            T(StringTable.GetString3811(), 520, -4990, 4010, true, AttachmentPoint.MiddleLeft, 0.8);
            T(StringTable.GetString3812(), 1040, -1940, 5030, false);
            T(StringTable.GetString3813(), 1040, -3945, 5030, false);
            T(StringTable.GetString3814(), 520, -7240, 2250, true, AttachmentPoint.MiddleLeft, 0.8);
            T(StringTable.GetString3815(), 1040, -6115, 5030, false);
            T(StringTable.GetString3816(), 1263.685, -10450, 3210, true);
            T(StringTable.GetString3817(), 4298.685, -10450, 3210, true);
            T(StringTable.GetString3818(), 583.685, StarterBandY, 1530, true);
            T(StringTable.GetString3819(), 1167.371, -11215, 4902.629, false);
            T(StringTable.GetString3816(), 1221.564, LoadY, 2408, true);
            T(StringTable.GetString3817(), 4235, LoadY, 2408, true, AttachmentPoint.MiddleLeft, 0.8);
            T(StringTable.GetString3820(), 3035, -14888, BokRight, false, AttachmentPoint.MiddleCenter);

            // Every frame line goes on the scheme layer, which must already exist because
            // `SetLayer` assigns it by name.
            void L(double x1, double y1, double x2, double y2)
            {
                var line = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0));
                ms.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
                SetLayer(tr, line.ObjectId, StringTable.LookupString1359());
            }

            // Text in the frame has a fixed width for wrapping and an optional line spacing below
            // 1 for the vertical captions.
            void T(string s, double x, double y, double width, bool vertical, AttachmentPoint a = AttachmentPoint.MiddleLeft, double spacing = 1)
            {
                var t = new MText
                {
                    Location = new Point3d(x, y, 0), Contents = s, TextHeight = TextH, Width = width, Attachment = a,
                    Rotation = vertical ? Math.PI / 2 : 0, LineSpacingFactor = spacing
                };
                if (!_textStyle.IsNull) t.TextStyleId = _textStyle;
                ms.AppendEntity(t);
                tr.AddNewlyCreatedDBObject(t, true);
                SetLayer(tr, t.ObjectId, StringTable.LookupString1359());
            }
        }

        /// <summary>Блоки УГО нагрузок: светильники — по блокам, расставленным на плане, остальные — из библиотеки.</summary>
        private static Dictionary<int, (string Name, string? State, double Scale)> ResolveSymbols(Database db, IEnumerable<PanelGroup> groups)
        {
            var result = new Dictionary<int, (string Name, string? State, double Scale)>();
            Dictionary<int, (string Name, string State)>? planBlocks = null;
            foreach (var ep in groups.SelectMany(g => g.Receivers))
            {
                var symbol = PlanLinker.SymbolFor(ep);
                if (symbol == PlanSymbol.Luminaire)
                {
                    // The plan is read at most once, and only if at least one luminaire exists.
                    planBlocks ??= ReadPlanBlocks(db);
                    if (planBlocks.TryGetValue(ep.Id, out var placed))
                    {
                        var name = ResolveBlockName(db, placed.Name);
                        if (name != null)
                            result[ep.Id] = name.StartsWith(StringTable.LookupString1341(), StringComparison.Ordinal)
                                ? (name, placed.State, 1.0)
                                : (name, null, 100.0);
                    }
                }
                else if (BlockGeometry.SymbolBlock(symbol, ep) is { } block && BlockGeometry.EnsureSymbols(db))
                {
                    result[ep.Id] = (block.Item1, block.Item2, 1.0);
                }
            }
            return result;
        }

        private static Dictionary<int, (string Name, string State)> ReadPlanBlocks(Database db)
        {
            var result = new Dictionary<int, (string Name, string State)>();
            // An open/close transaction lets this read run separately from the caller's
            // transaction.
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            foreach (var mark in PlanReader.Read(db).Eps)
            {
                // The first plan mark for a receiver wins. Marks whose handle no longer resolves
                // to a live object are skipped.
                if (result.ContainsKey(mark.ReceiverId) || !db.TryGetObjectId(new Handle(mark.Handle), out var id) || id.IsErased) continue;
                // Only block references are recorded, with their block name and current visibility
                // state.
                if (tr.GetObject(id, OpenMode.ForRead) is BlockReference br)
                    result[mark.ReceiverId] = (BlockGeometry.BlockName(tr, br), BlockGeometry.VisibilityState(br));
            }
            tr.Commit();
            return result;
        }

        private static string? ResolveBlockName(Database db, string name)
        {
            // Names with the first prefix, or without the second, are returned unchanged.
            // Otherwise the rest after the second prefix is a key for a generated symbol block,
            // and an unknown key returns null so no symbol is set.
            if (name.StartsWith(StringTable.CachedString1565(), StringComparison.Ordinal) || !name.StartsWith(StringTable.CachedString1566(), StringComparison.Ordinal))
                return name;
            var geometry = LuminaireSymbol.UgoFromKey(name.Substring(StringTable.CachedString1566().Length));
            return geometry != null ? DrawingScale.EnsureUgoBlock(db, geometry, false) : null;
        }

        /// <summary>
        /// Inserts the load symbol for one column, puts its top pin on the column axis and its
        /// lowest point on a fixed level. It draws a joining wire when the pin ends up below the
        /// load level.
        /// </summary>
        private void InsertLoad(Transaction tr, Database db, BlockTableRecord ms, ElectricalReceiver? ep, double x)
        {
            var at = new Point3d(x, LoadY, 0);
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            ObjectId id;
            string? state;
            bool flip = false;
            // A mapped symbol is used only if its block definition actually exists in this
            // drawing; otherwise the generic block with a fixed state is used.
            if (ep != null && _symbols.TryGetValue(ep.Id, out var symbol) && bt.Has(symbol.Name))
            {
                id = BlockLibrary.Insert(tr, db, ms, symbol.Name, at, symbol.Scale, 0, null, 0, 0);
                state = symbol.State;
                // Switch symbols are turned 180 degrees about the insertion point.
                flip = PlanLinker.SymbolFor(ep) == PlanSymbol.Switch;
            }
            else
            {
                id = BlockLibrary.Insert(tr, db, ms, StringTable.LookupString1290(), at, 1, 0, null, 0, 0);
                state = StringTable.StringAt2746();
            }
            SetLayer(tr, id, StringTable.LookupString1359());
            if (state != null) BlockLibrary.SetVisibility(tr, id, state);
            var br = (BlockReference)tr.GetObject(id, OpenMode.ForWrite);
            if (flip) br.TransformBy(Matrix3d.Rotation(Math.PI, Vector3d.ZAxis, at));

            // Верхняя точка подключения — на ось столбца.
            Point3d? pin = BlockGeometry.ConnectionPoints(br, 0)
                .OrderByDescending(p => p.Y).ThenBy(p => Math.Abs(p.X - x))
                .Cast<Point3d?>().FirstOrDefault();
            if (pin is { } top) br.TransformBy(Matrix3d.Displacement(new Vector3d(x - top.X, 0, 0)));

            // Without extents the block keeps its insertion level and no joining wire is drawn.
            if (BlockGeometry.Extents(br) is not { } ext) return;
            // Moves the block so its lowest point lies on -14988, 600 units below the load level.
            // For example, a bottom at -15200 gives dy = 212.
            double dy = -14988 - ext.MinPoint.Y;
            br.TransformBy(Matrix3d.Displacement(new Vector3d(0, dy, 0)));
            double topY = (pin is { } p0 ? p0.Y : ext.MaxPoint.Y) + dy;
            // The column wire already ends at `LoadY` (-14388), so a stub is added only when the
            // moved pin lies more than a unit lower.
            if (topY < -14389) Wire(tr, ms, at, new Point3d(x, topY, 0));
        }

        /// <summary>
        /// An empty group is never treated as all luminaires.
        /// </summary>
        private static bool AllLuminaires(PanelGroup g) =>
            g.Receivers.Count > 0 && g.Receivers.All(ep => PlanLinker.SymbolFor(ep) == PlanSymbol.Luminaire);

        /// <summary>
        /// Plain drawing of a group: breaker over the centre of its span, a vertical cable to a
        /// node at the cable level, and a horizontal line across the span. Each column then gets a
        /// wire, a load and branch labels.
        /// </summary>
        private void DrawGroup(Transaction tr, Database db, BlockTableRecord ms, PanelGroup g, int first, int last)
        {
            double x = (ColumnX(first) + ColumnX(last)) / 2;
            InsertApparatus(tr, db, ms, g, x);
            Wire(tr, ms, new Point3d(x, ApparatusBottomY(g), 0), new Point3d(x, CableY, 0));
            var node = BlockLibrary.Insert(tr, db, ms, StringTable.LookupString1288(), new Point3d(x, CableY, 0), 1, 0, null, 0, 0);
            SetLayer(tr, node, StringTable.LookupString1359());
            BlockLibrary.SetVisibility(tr, node, StringTable.StringAt2750());

            string mark = CableMark(g);
            // The split gives the trunk length and per-receiver branch lengths; the trunk label
            // appears only for a positive length.
            var split = GroupLineCalculator.SchemeSplit(g);
            string? trunk = split.Trunk is > 0
                ? StringTable.GetString3824() + SchemeMapping.Num(split.Trunk.Value, 1) + StringTable.GetString1845()
                : null;
            bool luminaires = AllLuminaires(g);

            PutText(tr, ms, $"{g.GroupNumber}{StringTable.CachedString537()}{mark}", x - CableMarkOffset(g), CableMarkaY, 0, Math.PI / 2);
            if (trunk != null) PutText(tr, ms, trunk, x + 280, TrunkMarkY(g), 0, Math.PI / 2);

            // A horizontal cable line is drawn only when the group spans more than one column.
            if (last > first) Wire(tr, ms, new Point3d(ColumnX(first), CableY, 0), new Point3d(ColumnX(last), CableY, 0));
            for (int c = first; c <= last; c++)
            {
                double cx = ColumnX(c);
                Wire(tr, ms, new Point3d(cx, CableY, 0), new Point3d(cx, LoadY, 0));
                int i = c - first;
                InsertLoad(tr, db, ms, i < g.Receivers.Count ? g.Receivers[i] : null, cx);
                PutText(tr, ms, mark, cx - 350, BranchMarkaY, 0, Math.PI / 2);
                // An empty group's placeholder column gets a wire, the generic load and the cable
                // mark, but no length or quantity.
                if (i >= g.Receivers.Count) continue;

                var ep = g.Receivers[i];
                // Receivers missing from the split get no length label; only luminaire groups
                // still show their quantity, which is at least 1.
                if (!split.Branches.TryGetValue(ep.Id, out var branch))
                {
                    if (luminaires)
                        PutText(tr, ms, $"{Math.Max(1, ep.Quantity)}{StringTable.LookupString1464()}", cx + 280, BranchMarkaY, 0, Math.PI / 2);
                }
                else
                {
                    // A branch present with a null length shows a placeholder text instead of a
                    // number.
                    string length = branch is { } len
                        ? StringTable.GetString3824() + SchemeMapping.Num(len, 1) + StringTable.GetString1845()
                        : StringTable.GetString3825();
                    // The combined length-and-quantity label for luminaires is longer, so it sits
                    // further right (488 instead of 280).
                    if (luminaires)
                        PutText(tr, ms, $"{length}{StringTable.CachedString548()}{Math.Max(1, ep.Quantity)}{StringTable.LookupString1464()}", cx + 488, BranchMarkaY, 0, Math.PI / 2);
                    else
                        PutText(tr, ms, length, cx + 280, BranchMarkaY, 0, Math.PI / 2);
                }
            }
        }

        private static string CableMark(PanelGroup g)
        {
            // Three or more breaker poles choose the multi-core string; fewer choose the other.
            string cores = g.BreakerPoles >= 3 ? StringTable.GetString3822() : StringTable.GetString3821();
            // Sections below 1 mm² use a different number format than larger ones; a missing
            // section shows a placeholder.
            string section = g.CableSectionMm2 is { } mm2
                ? mm2.ToString(mm2 < 1 ? StringTable.CachedString505() : StringTable.CachedString507(), CultureInfo.GetCultureInfo(StringTable.StringAt333()))
                : StringTable.GetString769();
            // A single cable gives type, cores and section; parallel cables add the count in front
            // and a closing string.
            if (g.CableParallel <= 1) return g.CableType + StringTable.StringAt46() + cores + section;
            return $"{g.CableParallel}{StringTable.GetString3823()}{g.CableType}{StringTable.StringAt46()}{cores}{section}{StringTable.StringAt364()}";
        }

        private static string LengthText(double meters) =>
            meters.ToString(StringTable.CachedString507(), CultureInfo.GetCultureInfo(StringTable.StringAt333())) + StringTable.GetString1845();

        /// <summary>Дерево трассы группы: узлы развилок по уровням между выключателем и нагрузками.
        /// false — дерево не построено (нет корней или слишком глубоко), группа рисуется обычным способом.</summary>
        private bool DrawGroupTree(Transaction tr, Database db, BlockTableRecord ms, PanelGroup g, int first, int last)
        {
            var tree = g.RouteTree!;
            var byId = tree.ToDictionary(s => s.Id);
            // Segments with a receiver id are drops to a load. All others are cable lines that
            // form the tree, and only lines are indexed as parents or children.
            var lines = tree.Where(s => !s.ReceiverId.HasValue).ToList();
            var kids = lines.Where(s => s.ParentId.HasValue).GroupBy(s => s.ParentId!.Value).ToDictionary(k => k.Key, k => k.ToList());
            var roots = lines.Where(s => !s.ParentId.HasValue).ToList();
            if (roots.Count == 0) return false;

            var colOf = new Dictionary<int, int>();
            // Receiver id to absolute table column, in the group's receiver order.
            for (int i = 0; i < g.Receivers.Count; i++) colOf[g.Receivers[i].Id] = first + i;

            // Нагрузка крепится к ближайшему общему предку всех своих отпаек.
            var attachOf = new Dictionary<int, int?>();
            var dropLen = new Dictionary<int, (double Length, int Count)>();
            foreach (var drops in tree.Where(s => s.ReceiverId is int).GroupBy(s => s.ReceiverId!.Value))
            {
                // Each drop's ancestor path runs from its parent up to the root. Intersecting all
                // paths and keeping the first id gives the nearest common ancestor; for example,
                // [7,3,1] and [5,3,1] give 3. When there is no common id the value is null.
                var paths = drops.Select(s => AncestorIds(s.ParentId)).ToList();
                attachOf[drops.Key] = paths.Count != 0
                    ? paths.Skip(1).Aggregate(paths[0], (a, b) => a.Where(b.Contains).ToList()).Cast<int?>().FirstOrDefault()
                    : null;
                // Several drops to one load are summarised by the longest length and the count.
                dropLen[drops.Key] = (drops.Max(s => s.LengthM), drops.Count());
            }

            var colsUnder = new Dictionary<int, List<int>>();
            var depth = new Dictionary<int, int>();
            foreach (var root in roots) AssignDepth(root, 1);
            int maxDepth = depth.Values.Max();
            // Depth is counted from 1 at the roots; more than 6 levels would not fit between the
            // cable level and the loads.
            if (maxDepth > 6) return false;

            double x = (ColumnX(first) + ColumnX(last)) / 2;
            InsertApparatus(tr, db, ms, g, x);
            double top = ApparatusBottomY(g);
            string mark = CableMark(g);
            // With several roots, a short stub goes down from the breaker to this level and a
            // horizontal line spans the roots' centres.
            double splitY = top - UgoGap;
            if (roots.Count > 1)
            {
                Wire(tr, ms, new Point3d(x, top, 0), new Point3d(x, splitY, 0));
                Wire(tr, ms, new Point3d(roots.Min(s => ColumnCenterX(s)), splitY, 0), new Point3d(roots.Max(s => ColumnCenterX(s)), splitY, 0));
            }

            bool firstRoot = true;
            foreach (var root in roots)
            {
                double rx = roots.Count > 1 ? ColumnCenterX(root) : x;
                double ry = roots.Count > 1 ? splitY : top;
                double ty = DepthY(1);
                // A single root that is not under the breaker is reached by a dog-leg that turns
                // halfway between the breaker bottom and level 1.
                if (roots.Count == 1 && Math.Abs(ColumnCenterX(root) - x) > 1)
                {
                    double mid = (top + ty) / 2;
                    double cx = ColumnCenterX(root);
                    Wire(tr, ms, new Point3d(x, top, 0), new Point3d(x, mid, 0));
                    Wire(tr, ms, new Point3d(x, mid, 0), new Point3d(cx, mid, 0));
                    Wire(tr, ms, new Point3d(cx, mid, 0), new Point3d(cx, ty, 0));
                }
                else
                {
                    Wire(tr, ms, new Point3d(rx, ry, 0), new Point3d(rx, ty, 0));
                }
                double markY = (ry + ty) / 2;
                // Only the first root carries the group's cable mark; every root carries its own
                // length label.
                if (firstRoot)
                    PutText(tr, ms, $"{g.GroupNumber}{StringTable.CachedString537()}{mark}", x - CableMarkOffset(g), markY, 0, Math.PI / 2);
                PutText(tr, ms, LengthText(root.LengthM), rx + 280, markY, 0, Math.PI / 2);
                firstRoot = false;
                DrawSegmentTree(root);
            }

            // Receivers with no drop at all hang straight from level 1 with a placeholder label
            // instead of a length.
            foreach (var ep in g.Receivers.Where(e => !attachOf.ContainsKey(e.Id)))
            {
                double cx = ColumnX(colOf[ep.Id]);
                Wire(tr, ms, new Point3d(cx, DepthY(1), 0), new Point3d(cx, LoadY, 0));
                PutText(tr, ms, StringTable.GetString3826(), cx + 280, (DepthY(1) + LoadY) / 2, 0, Math.PI / 2);
            }
            // Loads are inserted after all wires, with a null receiver for any column beyond the
            // receiver list.
            for (int c = first; c <= last; c++)
                InsertLoad(tr, db, ms, c - first < g.Receivers.Count ? g.Receivers[c - first] : null, ColumnX(c));
            return true;

            // Walks parent links upward from the given id and stops at null or at an id that is
            // not in this tree.
            List<int> AncestorIds(int? id)
            {
                var path = new List<int>();
                while (id is int current && byId.ContainsKey(current))
                {
                    path.Add(current);
                    id = byId[current].ParentId;
                }
                return path;
            }

            // Columns of loads attached to this segment plus those of all its descendants, cached
            // per segment id because centres are asked for repeatedly.
            List<int> CollectColumns(LineSegment s)
            {
                if (colsUnder.TryGetValue(s.Id, out var cached)) return cached;
                var columns = attachOf.Where(a => a.Value == s.Id && colOf.ContainsKey(a.Key)).Select(a => colOf[a.Key]).ToList();
                if (kids.TryGetValue(s.Id, out var children))
                    foreach (var child in children) columns.AddRange(CollectColumns(child));
                return colsUnder[s.Id] = columns;
            }

            void AssignDepth(LineSegment s, int level)
            {
                depth[s.Id] = level;
                if (kids.TryGetValue(s.Id, out var children))
                    foreach (var child in children) AssignDepth(child, level + 1);
            }

            // Level 1 sits at the cable level and the deepest level 1837 units lower. With
            // maxDepth = 3 the levels are -11027, -11945.5 and -12864; with one level every
            // segment is at the cable level.
            double DepthY(int level) => maxDepth != 1 ? CableY - (level - 1) * 1837.0 / (maxDepth - 1) : CableY;

            double ColumnCenterX(LineSegment s)
            {
                var columns = CollectColumns(s);
                // A segment with no loads below it falls back to the group's first column.
                return columns.Count != 0 ? (ColumnX(columns.Min()) + ColumnX(columns.Max())) / 2 : ColumnX(first);
            }

            List<(int Receiver, int Column)> AttachmentPairs(LineSegment s) =>
                attachOf.Where(a => a.Value == s.Id && colOf.ContainsKey(a.Key)).Select(a => (a.Key, colOf[a.Key])).ToList();

            (LineSegment End, double Length) SkipSingleChain(LineSegment s)
            {
                double length = s.LengthM;
                while (s.Node == null && AttachmentPairs(s).Count == 0 && kids.TryGetValue(s.Id, out var next) && next.Count == 1)
                {
                    s = next[0];
                    length += s.LengthM;
                }
                return (s, length);
            }

            // Draws one branching point and recurses into each child after collapsing plain
            // chains, so every segment is drawn once from its parent's level.
            void DrawSegmentTree(LineSegment s)
            {
                double sx = ColumnCenterX(s);
                double sy = DepthY(depth[s.Id]);
                if (s.Node is { } nodeName)
                {
                    var nodeId = BlockLibrary.Insert(tr, db, ms, StringTable.LookupString1288(), new Point3d(sx, sy, 0), 1, 0, null, 0, 0);
                    SetLayer(tr, nodeId, StringTable.LookupString1359());
                    BlockLibrary.SetVisibility(tr, nodeId, StringTable.StringAt2750());
                    PutText(tr, ms, nodeName, sx + 700, sy + TextH, 0, 0);
                }
                var children = kids.TryGetValue(s.Id, out var list) ? list : new List<LineSegment>();
                var attached = AttachmentPairs(s);
                // The horizontal line at this level covers the child centres, the attached load
                // columns and the segment's own centre; it is skipped when the spread is under one
                // unit.
                var xs = children.Select(c => ColumnCenterX(c)).Concat(attached.Select(a => ColumnX(a.Column))).Append(sx).ToList();
                if (xs.Max() - xs.Min() > 1)
                    Wire(tr, ms, new Point3d(xs.Min(), sy, 0), new Point3d(xs.Max(), sy, 0));

                foreach (var child in children)
                {
                    var (end, length) = SkipSingleChain(child);
                    var drops = end.Node == null && !kids.ContainsKey(end.Id) ? AttachmentPairs(end) : null;
                    // A chain ending in a leaf line with exactly one load fed by exactly one drop
                    // becomes a single wire down to the load, labelled with the chain plus drop
                    // length. Its end is not recursed, so that load is not drawn twice.
                    if (drops != null && drops.Count == 1 && dropLen[drops[0].Receiver].Count == 1)
                    {
                        double dx = ColumnX(drops[0].Column);
                        Wire(tr, ms, new Point3d(dx, sy, 0), new Point3d(dx, LoadY, 0));
                        PutText(tr, ms, LengthText(length + dropLen[drops[0].Receiver].Length), dx + 280, (sy + LoadY) / 2, 0, Math.PI / 2);
                    }
                    else
                    {
                        double ex = ColumnCenterX(end);
                        double ey = DepthY(depth[end.Id]);
                        Wire(tr, ms, new Point3d(ex, sy, 0), new Point3d(ex, ey, 0));
                        // Intermediate lengths are labelled left of the wire, while load drops are
                        // labelled on the right.
                        PutText(tr, ms, LengthText(length), ex - 280, (sy + ey) / 2, 0, Math.PI / 2);
                        DrawSegmentTree(end);
                    }
                }

                foreach (var (receiver, column) in attached)
                {
                    double dx = ColumnX(column);
                    Wire(tr, ms, new Point3d(dx, sy, 0), new Point3d(dx, LoadY, 0));
                    var (dropLength, count) = dropLen[receiver];
                    // A load fed by several drops shows the count and the longest drop length.
                    string text = count <= 1 ? LengthText(dropLength) : $"{count}{StringTable.Text4899()}{LengthText(dropLength)}";
                    PutText(tr, ms, text, dx + 280, (sy + LoadY) / 2, 0, Math.PI / 2);
                }
            }
        }

        /// <summary>
        /// Uses the installed power from the load calculation when it is positive; otherwise, or
        /// when the calculation is missing or failed, it uses the group's calculated power.
        /// </summary>
        private double GroupDemandKw(PanelGroup g)
        {
            var load = GroupLoad(g);
            return load is null || !(load.InstalledKw > 0) ? g.CalculatedPowerKw : load.InstalledKw;
        }

        /// <summary>
        /// A calculated factor in (0, 1] is taken first. Otherwise the group's stored factor is
        /// used if strictly between 0 and 1, and 0.85 in all other cases, including a stored value
        /// of exactly 1.
        /// </summary>
        private double GroupPowerFactor(PanelGroup g)
        {
            var load = GroupLoad(g);
            if (load != null && load.InstalledKw > 0 && load.PowerFactor > 0 && load.PowerFactor <= 1) return load.PowerFactor;
            return g.CalculatedPowerFactor > 0 && g.CalculatedPowerFactor < 1 ? g.CalculatedPowerFactor : 0.85;
        }

        private GroupLoadResult? GroupLoad(PanelGroup g)
        {
            // A failing calculation is logged and treated like a missing one, so the table still
            // renders from stored values.
            try
            {
                return _loads?.Group(g);
            }
            catch (System.Exception ex)
            {
                Dbg.Error(StringTable.GetString3827(), ex);
                return null;
            }
        }

        /// <summary>Таблица под схемой: по столбцу на нагрузку, строки расчёта объединены по группе.</summary>
        private void RenderTable(Transaction tr, Database db, BlockTableRecord ms, List<GroupReceiverPair> cols, Panel panel)
        {
            int n = cols.Count;
            int columns = 2 + n;
            var external = panel.ExternalVoltageDrop;
            int nodeGroups = panel.Groups.Count(NodeMethod);
            // The method caption depends on whether none, all or only some groups are calculated
            // by nodes.
            string methodRow = nodeGroups == 0 ? StringTable.StringAt2589()
                : nodeGroups == panel.Groups.Count ? StringTable.GetString3829() : StringTable.GetString3828();
            var names = new List<string>
            {
                StringTable.GetString3830(), StringTable.GetString3831(), methodRow, StringTable.GetString804(),
                StringTable.StringAt2591(), StringTable.GetString805(), StringTable.GetString3832(), StringTable.GetString3833()
            };
            if (external != null)
                names.Add(external.Mode == ExternalDrop.PerThree ? StringTable.GetString3835() : StringTable.GetString3834());
            names.Add(StringTable.GetString3836());
            names.Add(StringTable.GetString3837());
            string[] rowNames = names.ToArray();
            // The optional external voltage-drop row sits at index 8, right after the voltage-drop
            // row, which pushes the length and name rows down by one.
            int externalRow = external != null ? 8 : -1;
            int lengthRow = rowNames.Length - 2;
            int nameRow = rowNames.Length - 1;
            double row = 100.0 * (_compactRows ? 5.0 : 5.5);
            double[] heights = rowNames.Select((_, i) => i == nameRow ? 1200 : row).ToArray();
            int rowCount = rowNames.Length;

            var table = new Table();
            table.SetDatabaseDefaults(db);
            table.TableStyle = db.Tablestyle;
            table.SetSize(rowCount, columns);
            table.Position = new Point3d(0, TableTopY, 0);
            // The title row is unmerged so that every header cell is written separately; a style
            // without a merged title throws, and that is ignored.
            try { table.UnmergeCells(CellRange.Create(table, 0, 0, 0, columns - 1)); } catch { }
            for (int r = 0; r < rowCount; r++) table.Rows[r].Style = StringTable.GetString3838();

            table.Columns[0].Width = BokRight;
            table.Columns[1].Width = Pitch;
            for (int i = 0; i < n; i++) table.Columns[2 + i].Width = Pitch;
            for (int r = 0; r < rowCount; r++) table.Rows[r].Height = heights[r];

            for (int r = 0; r < rowCount; r++) for (int c = 0; c < columns; c++)
            {
                var cell = table.Cells[r, c];
                cell.TextHeight = TextH;
                cell.Alignment = CellAlignment.MiddleCenter;
                if (!_textStyle.IsNull) cell.TextStyleId = _textStyle;
            }

            for (int r = 0; r < rowCount; r++) table.Cells[r, 0].TextString = rowNames[r];
            for (int i = 0; i < n; i++)
            {
                int c = 2 + i;
                var ep = cols[i].Receiver;
                // Position falls back to the group number and power to the group demand for a
                // group's placeholder column.
                table.Cells[0, c].TextString = ep?.Position ?? cols[i].Group3.GroupNumber.ToString();
                table.Cells[1, c].TextString = SchemeMapping.Num(ep?.TotalPowerKw ?? GroupDemandKw(cols[i].Group3), 2);
                table.Cells[nameRow, c].TextString = ep?.Name ?? Node(cols[i].Group3);
            }

            int col = 0;
            while (col < n)
            {
                var group = cols[col].Group3;
                int colA = col;
                while (col < n && ReferenceEquals(cols[col].Group3, group)) col++;
                int colB = col - 1;
                int ca = 2 + colA, cb = 2 + colB;
                // Table column letters for formulas; for example, table column 2 is 'C'.
                string cA = ColumnLetters(ca), cB = ColumnLetters(cb);

                double sumP = 0, sumPcos = 0;
                // Power factor is weighted by power across the span. For example, 0.6 kW at 0.8
                // and 0.3 kW at 0.8 give 0.8; with no power it defaults to 0.85.
                for (int k = colA; k <= colB; k++)
                {
                    var ep = cols[k].Receiver;
                    double p = ep?.TotalPowerKw ?? GroupDemandKw(group);
                    double cos = ep?.PowerFactor ?? GroupPowerFactor(group);
                    sumP += p;
                    sumPcos += p * cos;
                }
                double cosPhi = sumP > 0 ? sumPcos / sumP : 0.85;
                // The demand coefficient is the group's calculated power over the summed power,
                // for example 0.72 / 0.9 = 0.8, and 0.8 when either is missing.
                double kc = group.CalculatedPowerKw > 0 && sumP > 0 ? group.CalculatedPowerKw / sumP : 0.8;
                // Three or more poles, or three phases, select the line voltage with its prefix;
                // otherwise the phase voltage is used in the current formula.
                int poles = group.BreakerPoles >= 3 || group.PhaseCount == 3 ? 3 : 1;
                string un = poles < 3
                    ? Mains.PhaseV().ToString(StringTable.StringAt335())
                    : StringTable.GetString3839() + Mains.LineV().ToString(StringTable.StringAt335());

                for (int r = 2; r <= lengthRow; r++)
                {
                    // Single-column groups need no merge; merge failures are ignored so the values
                    // are still written to the first cell.
                    if (cb <= ca) continue;
                    try { table.MergeCells(CellRange.Create(table, r, ca, r, cb)); } catch { }
                }

                var nodeReceivers = NodeMethod(group) ? _loads!.NodeReceivers(group) : null;
                var mixed = _loads?.Mixed(group);
                // Mixed calculations show their own coincidence, power factor, power and current.
                // Node groups use the totals of the node form. All others get the demand
                // coefficient, the weighted factor and live formulas over the span's power cells.
                if (mixed != null)
                {
                    table.Cells[2, ca].TextString = mixed.Coincidence is { } ks
                        ? StringTable.GetString3841() + SchemeMapping.Num(ks, 2)
                        : StringTable.GetString3840();
                    table.Cells[3, ca].TextString = SchemeMapping.Num(mixed.Total.PowerFactor, 2);
                    table.Cells[4, ca].TextString = SchemeMapping.Num(mixed.Total.CalculatedKw, 2);
                    table.Cells[5, ca].TextString = SchemeMapping.Num(mixed.Total.CurrentA, 1);
                }
                else if (nodeReceivers is { Count: > 0 })
                {
                    var total = RtmFormBuilder.Build(StringTable.StringAt23(), nodeReceivers, false, poles >= 3 || _loads!.IsThreePhase(group), _loads!.PhaseOf).Total;
                    table.Cells[2, ca].TextString = SchemeMapping.Num(total.GroupKi, 2) + StringTable.GetString1969() + SchemeMapping.Num(total.Kr, 2);
                    // Power factor is active over apparent power from the node totals, falling
                    // back to the weighted factor when apparent power is zero.
                    table.Cells[3, ca].TextString = SchemeMapping.Num(total.Sp > 0 ? total.Pp / total.Sp : cosPhi, 2);
                    table.Cells[4, ca].TextString = SchemeMapping.Num(total.Pp, 2);
                    table.Cells[5, ca].TextString = SchemeMapping.Num(total.Ip, 1);
                }
                else
                {
                    table.Cells[2, ca].TextString = SchemeMapping.Num(kc, 2);
                    table.Cells[3, ca].TextString = SchemeMapping.Num(cosPhi, 2);
                    DrawingStandard.SetFormula(table.Cells[4, ca],
                        $"{StringTable.GetString3842()}{cA}{StringTable.GetString3843()}{cB}{StringTable.GetString3844()}{cA}{StringTable.GetString3845()}");
                    DrawingStandard.SetFormula(table.Cells[5, ca],
                        $"{StringTable.GetString860()}{cA}{StringTable.GetString3846()}{un}{StringTable.GetString1034()}{cA}{StringTable.GetString3847()}");
                }

                table.Cells[6, ca].TextString = BreakerSelector.PeakCurrentA(group) is { } peak ? SchemeMapping.Num(peak, 1) : StringTable.GetString799();
                // The line calculator's drop is preferred over the stored one, and the upstream
                // drop of the panel is added. The external row adds the external total on top of
                // that sum.
                double? dU = GroupLineCalculator.VoltageDropPercent(group) ?? group.VoltageDropPercent;
                double? totalDu = dU is { } v ? v + panel.UpstreamVoltageDropPercent : null;
                table.Cells[7, ca].TextString = totalDu is { } du ? SchemeMapping.Num(du, 2) : StringTable.GetString799();
                if (externalRow > 0)
                    table.Cells[externalRow, ca].TextString = totalDu is { } dx ? SchemeMapping.Num(dx + external!.Total, 2) : StringTable.GetString799();
                // The total cable length is multiplied by the parallel count, for example 20 m
                // with 2 cables gives 40 m; a zero result shows a placeholder.
                double totalL = GroupLineCalculator.CableLengthTotal(group).GetValueOrDefault() * Math.Max(1, group.CableParallel);
                table.Cells[lengthRow, ca].TextString = totalL > 0 ? SchemeMapping.Num(totalL, 1) : StringTable.GetString799();
            }

            ms.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);
            // Recomputed after the table is added to the database, so the merged cells and
            // formulas are laid out before the layer is set.
            table.RecomputeTableBlock(true);
            SetLayer(tr, table.ObjectId, StringTable.LookupString1359());
        }

        /// <summary>
        /// Centre-attached text; a width is set only when positive, so by default the text does not
        /// wrap.
        /// </summary>
        private void PutText(Transaction tr, BlockTableRecord ms, string s, double x, double y, double width = 0, double rotation = 0)
        {
            var t = new MText
            {
                Location = new Point3d(x, y, 0), Contents = s, TextHeight = TextH, Rotation = rotation,
                Attachment = AttachmentPoint.MiddleCenter
            };
            if (width > 0) t.Width = width;
            if (!_textStyle.IsNull) t.TextStyleId = _textStyle;
            ms.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
            SetLayer(tr, t.ObjectId, StringTable.LookupString1359());
        }

        private void Wire(Transaction tr, BlockTableRecord ms, Point3d from, Point3d to)
        {
            // Every wire is a 0.40 mm line on the scheme layer.
            var line = new Line(from, to) { LineWeight = LineWeight.LineWeight040 };
            ms.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            SetLayer(tr, line.ObjectId, StringTable.LookupString1359());
        }

        /// <summary>
        /// Goes through every block record in the drawing, model space included, and replaces one
        /// fixed substring in all multiline texts. Objects that fail to open or change are skipped
        /// one by one.
        /// </summary>
        private static void EnsureViews(Transaction tr, Database db)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in bt)
            {
                var br = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                foreach (ObjectId oid in br)
                {
                    try
                    {
                        if (tr.GetObject(oid, OpenMode.ForRead) is not MText t) continue;
                        if (!t.Contents.Contains(StringTable.GetString3848(), StringComparison.Ordinal)) continue;
                        // Upgraded to write only when the text actually contains the substring.
                        t.UpgradeOpen();
                        t.Contents = t.Contents.Replace(StringTable.GetString3848(), StringTable.GetString3849());
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Opens the entity for write inside the caller's transaction; the layer is assigned by
        /// name, so it must already exist.
        /// </summary>
        private static void SetLayer(Transaction tr, ObjectId id, string layer)
        {
            var ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
            ent.Layer = layer;
        }

        /// <summary>Подпись группы: имя единственной нагрузки, первой нагрузки с числом остальных или описание группы.</summary>
        private static string Node(PanelGroup g)
        {
            // An empty group shows its description, or a placeholder when that is null; several
            // receivers show the first name with the count of the others.
            if (g.Receivers.Count == 0) return g.Description ?? StringTable.GetString799();
            return g.Receivers.Count == 1 ? g.Receivers[0].Name
                : $"{g.Receivers[0].Name}{StringTable.GetString3850()}{g.Receivers.Count - 1}";
        }

        /// <summary>Демонстрационный щит: одно- и трёхфазные группы, две группы на общих УЗО.</summary>
        private static Panel CreateSample()
        {
            var p = new Panel { Id = 1, Name = StringTable.GetString3851(), Phases = PanelPhases.Mixed, IncomingBreakerCurrentA = 40, IncomingBreakerPoles = 3, CalculatedCurrentA = 6.7 };
            int epId = 1;

            var g1 = AddGroup(p, 1, PhaseLeg.L1, 1, BreakerType.AtomatRcd, 16, 2.5, 18);
            AddReceiver(g1, StringTable.GetString3852(), 0.6, 1, 0.8, StringTable.GetString3853(), ref epId);
            AddReceiver(g1, StringTable.GetString3854(), 0.3, 1, 0.8, StringTable.GetString3855(), ref epId);
            AddReceiver(AddGroup(p, 2, PhaseLeg.L2, 1, BreakerType.AtomatRcd, 16, 2.5, 12), StringTable.GetString3852(), 0.6, 1, 0.8, StringTable.GetString3856(), ref epId);

            var g3 = AddGroup(p, 3, PhaseLeg.Three, 3, BreakerType.Atomat, 16, 2.5, 25);
            AddReceiver(g3, StringTable.GetString3857(), 1.2, 3, 0.85, StringTable.GetString3858(), ref epId);
            AddReceiver(g3, StringTable.GetString3859(), 1.1, 3, 0.8, StringTable.GetString3860(), ref epId);
            AddReceiver(g3, StringTable.GetString3861(), 1.5, 3, 0.75, StringTable.GetString3862(), ref epId);
            AddReceiver(g3, StringTable.GetString3863(), 1.5, 3, 0.8, StringTable.GetString3864(), ref epId);
            AddReceiver(g3, StringTable.GetString3865(), 0.75, 3, 0.8, StringTable.GetString3866(), ref epId);
            AddReceiver(AddGroup(p, 4, PhaseLeg.L3, 1, BreakerType.Differentiated, 16, 2.5, 14), StringTable.GetString3867(), 0.6, 1, 0.9, StringTable.GetString3868(), ref epId);

            AddReceiver(AddGroup(p, 5, PhaseLeg.Three, 3, BreakerType.AtomatRcd, 25, 4, 20), StringTable.GetString3869(), 5, 3, 0.9, StringTable.GetString3870(), ref epId);
            AddReceiver(AddGroup(p, 6, PhaseLeg.Three, 3, BreakerType.Differentiated, 25, 4, 22), StringTable.GetString3869(), 5, 3, 0.9, StringTable.GetString3871(), ref epId);

            var rcd1 = CommonRcd.Create(p);
            var g7 = AddGroup(p, 7, PhaseLeg.L1, 1, BreakerType.Atomat, 16, 2.5, 15);
            AddReceiver(g7, StringTable.GetString3872(), 1.2, 1, 0.9, StringTable.GetString3873(), ref epId);
            var g8 = AddGroup(p, 8, PhaseLeg.L2, 1, BreakerType.Atomat, 16, 2.5, 17);
            AddReceiver(g8, StringTable.GetString3874(), 1.2, 1, 0.9, StringTable.GetString3875(), ref epId);
            AddReceiver(g8, StringTable.GetString3876(), 0.8, 1, 0.9, StringTable.GetString3877(), ref epId);
            var g9 = AddGroup(p, 9, PhaseLeg.Three, 3, BreakerType.Atomat, 16, 2.5, 21);
            AddReceiver(g9, StringTable.GetString3869(), 4, 3, 0.9, StringTable.GetString3878(), ref epId);

            // Groups are created first and then assigned to the shared RCD; `Render` later
            // measures their breaker links in group-number order.
            foreach (var g in new[] { g7, g8, g9 }) CommonRcd.Assign(g, rcd1);
            var rcd2 = CommonRcd.Create(p);
            var g10 = AddGroup(p, 10, PhaseLeg.L3, 1, BreakerType.Atomat, 10, 1.5, 12);
            AddReceiver(g10, StringTable.GetString3879(), 0.6, 1, 0.9, StringTable.GetString3880(), ref epId);
            var g11 = AddGroup(p, 11, PhaseLeg.L3, 1, BreakerType.Atomat, 16, 2.5, 19);
            AddReceiver(g11, StringTable.GetString3881(), 1.0, 1, 0.9, StringTable.GetString3882(), ref epId);
            foreach (var g in new[] { g10, g11 }) CommonRcd.Assign(g, rcd2);
            return p;
        }

        private static PanelGroup AddGroup(Panel p, int idx, PhaseLeg leg, int poles, BreakerType type,
            int breakerA, double cableMm2, double lengthM)
        {
            // Group ids are 100 plus the number, and the calculated current is 70% of the breaker
            // rating, for example 16 A gives 11.2 A.
            var g = new PanelGroup
            {
                Id = 100 + idx, GroupNumber = idx, Panel = p, PanelId = p.Id,
                Phase = leg, BreakerPoles = poles, BreakerType = type,
                BreakerCurrentA = breakerA, CalculatedCurrentA = breakerA * 0.7,
                CableType = StringTable.GetString2171(), CableSectionMm2 = cableMm2, CableLengthM = lengthM
            };
            p.Groups.Add(g);
            return g;
        }

        private static void AddReceiver(PanelGroup g, string name, double powerKw, int phases, double pf, string position, ref int epId)
            => g.Receivers.Add(new ElectricalReceiver { Id = epId++, Name = name, PowerKw = powerKw, PhaseCount = phases, PowerFactor = pf, Position = position });

        /// <summary>
        /// One table and diagram column; `Receiver` is null for the single column of a group
        /// without receivers.
        /// </summary>
        private sealed record GroupReceiverPair(PanelGroup Group3, ElectricalReceiver? Receiver);
    }
}
