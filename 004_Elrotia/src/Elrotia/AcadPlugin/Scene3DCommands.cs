/*
 * Shows the active drawing as a 3D scene in a browser and applies edits from that page back to the
 * drawing. BuildScene and BuildSceneModel collect rooms, route curves, receiver and panel symbols,
 * floors and trays; Show serializes the result into _json and serves it through a single
 * LocalWebServer. Api runs when the page sends a request: it checks the key, queues symbol moves
 * in Moves and elevation edits in WireMoves, and sends a command string through Command. Apply
 * later drains both queues on the AutoCAD thread, edits the drawing, and calls Bake, which
 * rebuilds _json and bumps _version so the polling page reloads. Show must run first, because it
 * sets _dbPtr, captures _ui and creates the server; in core-console runs, input comes from
 * environment variables and results go to the command line and to files.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Elrotia.WPF;
using Elrotia.WPF.Services;
using Elrotia.WPF.Views;
using AcadPropertyBridge;
using App.Transactions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Plan;
using Elrotia.Domain.Scene3D;
using Elrotia.Domain.Trays;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using StringTable = global::Resources.StringTable;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Трёхмерный обзор чертежа в браузере: сцена из документа и правки из браузера обратно в документ.
/// </summary>
public class Scene3DCommands
{
    private const string Title = "3D";
    /// <summary>
    /// Scene JSON returned by the text route; Show and Bake replace it, and the server reads it
    /// again on each request.
    /// </summary>
    static string _json = StringTable.aKx();
    /// <summary>
    /// Random key created once per process from a Guid. Show appends it to the page URL, and Api
    /// rejects every call except the poll when the key is missing or different.
    /// </summary>
    static readonly string Key = Guid.NewGuid().ToString(StringTable.CachedString737());
    /// <summary>
    /// Created on the first successful Show and then reused, so later Show calls only update _json
    /// and _version.
    /// </summary>
    static LocalWebServer? _server;
    /// <summary>
    /// Unmanaged pointer of the database that Show last ran on. Alive compares against it, and zero
    /// means no document is shown.
    /// </summary>
    static IntPtr _dbPtr = IntPtr.Zero;
    /// <summary>
    /// Set by each poll request; Show uses it to decide whether a browser tab is still open.
    /// </summary>
    static DateTime _lastPoll = DateTime.MinValue;
    /// <summary>
    /// Incremented by every Show and every Bake and returned by the poll, so the page can tell that
    /// a newer scene exists.
    /// </summary>
    static int _version;

    /// <summary>перемещения из браузера (handle, dx, dy в м) — применяются командой EL_3D_APPLY</summary>
    static readonly ConcurrentQueue<MoveRequest> Moves = new();
    /// <summary>
    /// Elevation edits for trays and route curves. Api fills it from the server's thread, or Apply
    /// fills it from an environment variable, and Apply drains it.
    /// </summary>
    static readonly ConcurrentQueue<WireMoveRequest> WireMoves = new();
    /// <summary>
    /// Dispatcher of the thread that ran Show. It stays null until then, and Api and Command then
    /// skip their BeginInvoke calls.
    /// </summary>
    static Dispatcher? _ui;

    /// <summary>вывести главное окно на передний план</summary>
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>документ закрывали — указатель на него мёртв, сцены больше нет</summary>
    internal static void ReleaseDatabase(Database db)
    {
        // Any exception from reading the pointer is swallowed, so releasing a database never
        // throws from here.
        try
        {
            // Only the shown database clears the pointer; closing some other document leaves the
            // scene alive.
            if (_dbPtr != IntPtr.Zero && db.UnmanagedObject == _dbPtr)
                _dbPtr = IntPtr.Zero;
        }
        catch { }
    }

    /// <summary>
    /// True only for the database Show captured, so edits that arrive after a document switch or
    /// close are ignored. Any exception while reading the pointer counts as not alive.
    /// </summary>
    private static bool Alive(Database? db)
    {
        try
        {
            return db != null && _dbPtr != IntPtr.Zero && db.UnmanagedObject == _dbPtr;
        }
        catch
        {
            return false;
        }
    }

    [CommandMethod("EL_3D", CommandFlags.Modal)]
    public void Show()
    {
        UnitAgreement.CheckActiveDocument();
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        var editor = doc.Editor;
        var _core = ElrotiaPlugin.CoreConsole;
        // The pointer is recorded before the scene is built, so it stays set even when BuildScene
        // fails below.
        _dbPtr = db.UnmanagedObject;

        // Palette resources are needed only for the dialogs; the core console prints to the
        // command line instead.
        if (!_core)
            PaletteCommands.InitializeResources();

        Scene scene;
        // A build failure is logged and reported, and the command ends without touching _json,
        // _version or the server.
        try { scene = BuildScene(doc); }
        catch (System.Exception ex)
        {
            Dbg.Error(StringTable.aJt(), ex);
            if (_core)
                editor.WriteMessage(StringTable.aJU() + ex.Message + StringTable.StringAt56());
            else
                Ask.Choice(StringTable.afj(), StringTable.aJu() + ex.Message, new[] { StringTable.mN() });
            return;
        }

        var json = SceneBuilder.ToJson(scene);
        var inv = CultureInfo.GetCultureInfo(StringTable.StringAt333());
        // The summary counts items of one kind separately from all the others; for example, 10
        // items with 3 of that kind print as 3 and 7.
        var kindItems = scene.Items.Count(i => i.Kind == StringTable.GetString877());
        // The summary lists rooms, floors, both item counts, non-drop wires, drop wires and the
        // total wire length. The length is formatted with the culture looked up above.
        var summary = $"{StringTable.aJV()}{scene.Rooms.Count}{StringTable.aJv()}{scene.Floors.Count}{StringTable.oi()}{kindItems}{StringTable.aJW()}{scene.Items.Count - kindItems}{StringTable.StringAt216()}" +
                      $"{StringTable.aJw()}{scene.Wires.Count(w => !w.Drop)}{StringTable.aJX()}{scene.Wires.Count(w => w.Drop)}{StringTable.aJx()}" +
                      $"{scene.WireLengthM.ToString(StringTable.GetString800(), inv)}{StringTable.rm()}";

        // Headless run: no server or browser, only the optional file, the summary and the Outcome
        // report.
        if (_core)
        {
            // безэкранный прогон: сцену пишем в папку из переменной окружения
            var dir = Environment.GetEnvironmentVariable(StringTable.aJY());
            // When the variable is unset or empty, no file is written.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(Path.Combine(dir, StringTable.aJy()), json, new UTF8Encoding(false));
            }
            editor.WriteMessage($"{StringTable.aJZ()}{summary}{StringTable.aJz()}{json.Length}{StringTable.ajA()}");
            Outcome(doc);
            return;
        }

        // A scene with neither rooms nor items is not served; wires and trays alone do not count.
        if (scene.Rooms.Count == 0 && scene.Items.Count == 0)
        {
            Ask.Choice(StringTable.afj(), StringTable.aja(), new[] { StringTable.mN() });
            return;
        }

        // Null means the page folder was not found next to the assembly or in its parent folder.
        var site = Site();
        if (site == null)
        {
            Ask.Choice(StringTable.afj(), StringTable.ajB(), new[] { StringTable.mN() });
            return;
        }

        try
        {
            // The JSON and version are updated before the server exists, so the first request and
            // any already-open tab both see the new scene.
            _json = json;
            _version++;

            // This must happen before any page request reaches Api or Command, because both
            // marshal work through _ui.
            CaptureUi();

            // сервер и его страницы — один раз
            if (_server == null)
            {
                var server = new LocalWebServer();
                // The three page files are mapped from the site folder. The text route uses a
                // delegate, so it always returns the current _json without being mapped again.
                server.MapFile(StringTable.ajb(), StringTable.ajC(), Path.Combine(site, StringTable.ajc()));
                server.MapFile(StringTable.ajD(), StringTable.ajd(), Path.Combine(site, StringTable.ajE()));
                server.MapFile(StringTable.aje(), StringTable.ajd(), Path.Combine(site, StringTable.ajF()));
                server.MapText(StringTable.ajf(), StringTable.ajG(), () => _json);
                // Every other request path is handled by Api, which runs off the AutoCAD thread.
                server.Api = Api;
                _server = server;
            }

            // не открываем вторую вкладку, если первая ещё жива (опросила за последние 6 с)
            bool alreadyOpen = (DateTime.UtcNow - _lastPoll).TotalSeconds < 6;
            // If the last poll came 4 s ago, no tab is opened; after 7 s the default browser is
            // started with the server URL and the key.
            if (!alreadyOpen)
                Process.Start(new ProcessStartInfo(_server.Url + StringTable.ajg() + Key) { UseShellExecute = true });
            editor.WriteMessage($"{StringTable.ajH()}{summary}{StringTable.CachedString537()}{(alreadyOpen ? StringTable.ajI() : StringTable.ajh())}{StringTable.GetString902()}{_server.Url}{StringTable.StringAt56()}");
            // Items are shown, but a separate notice is printed when the scene has no rooms.
            if (scene.Rooms.Count == 0)
                editor.WriteMessage(StringTable.aji());
        }
        catch (System.Exception ex)
        {
            Dbg.Error(StringTable.ajJ(), ex);
            Ask.Choice(StringTable.afj(), StringTable.ajj() + ex.Message, new[] { StringTable.mN() });
        }
    }

    /// <summary>поток AutoCAD'а для правок из браузера (отдельно: WPF-тип грузится только в AutoCAD)</summary>
    static void CaptureUi() => _ui = Dispatcher.CurrentDispatcher;

    /// <summary>Собрать сцену из AutoCAD-документа.</summary>
    static Scene BuildScene(Document doc)
    {
        var db = doc.Database;

        // Empty inputs are used when neither a snapshot nor a view model is available; the scene
        // then still gets geometry from the drawing.
        IReadOnlyList<ElectricalReceiver> receivers = Array.Empty<ElectricalReceiver>();
        IReadOnlyList<Panel> panels = Array.Empty<Panel>();
        // Fallback route settings, replaced whenever a snapshot or view model supplies its own.
        var routes = new RouteSettings(2, 1.5, 0.5, 3, 1.5, 0, 0.2, 0.4, 0.6, 0.15, 0.3, 0.3, 1, 1.5, 2, 10, true);
        // A null file name falls back to a table string, and an empty result gives the default
        // project name.
        var fileName = Path.GetFileNameWithoutExtension(db.Filename ?? StringTable.StringAt23());
        var projectName = !string.IsNullOrEmpty(fileName) ? fileName : StringTable.StringAt304();

        // In the core console, plan data is captured only when the environment variable is
        // non-blank; otherwise receivers and panels stay empty.
        if (ElrotiaPlugin.CoreConsole)
        {
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(StringTable.oR())))
            {
                var snapshot = PlanSnapshot.Capture(doc.Editor);
                if (snapshot != null) { receivers = snapshot.Receivers; panels = snapshot.Panels; routes = snapshot.Routes; }
            }
        }
        else
        {
            // With the UI, the view model bound to this database supplies receivers, panels and
            // route settings, and a non-blank project name replaces the file name.
            var vm = PlanSnapshot.ActiveVmFor(db);
            if (vm != null)
            {
                receivers = vm.Receivers.Select(r => r.Model).ToList();
                panels    = vm.Panels.Select(p => p.Model).ToList();
                routes    = vm.RouteSettings;
                if (!string.IsNullOrWhiteSpace(vm.ProjectName))
                    projectName = vm.ProjectName;
            }
        }

        return BuildSceneModel(db, receivers, panels, routes, projectName);
    }

    /// <summary>
    /// Отчёт в командную строку без окон: расчёт групп и трассы с их точками.
    /// </summary>
    static void Outcome(Document doc)
    {
        // Every failure is printed instead of thrown, so Show and Apply continue after the report.
        try
        {
            var inv = CultureInfo.InvariantCulture;
            var db = doc.Database;
            // Group routes per panel are reported only when the same variable used by BuildScene
            // is set and a snapshot can be captured.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(StringTable.oR())))
            {
                var snapshot = PlanSnapshot.Capture(doc.Editor);
                // One line per (panel, group) pair gives maximum length, plan length, total cable,
                // connected count, the on-plan flag and the formula.
                if (snapshot != null)
                    foreach (var panel in snapshot.Panels)
                        foreach (var (group, route) in PlanRouteBuilder.BuildPanelRoutes(db, panel, snapshot.Routes, snapshot.Receivers, (PanelTree?)null))
                            doc.Editor.WriteMessage(
                                $"{StringTable.ajK()}{panel.Name}{StringTable.GetString1027()}{group.GroupNumber}" +
                                $"{StringTable.ajk()}{route.LmaxM.ToString(StringTable.ajL(), inv)}" +
                                $"{StringTable.ajl()}{route.PlanLengthM.ToString(StringTable.ajL(), inv)}" +
                                $"{StringTable.ajM()}{route.TotalCableM.ToString(StringTable.ajL(), inv)}" +
                                $"{StringTable.ajm()}{route.ConnectedCount}" +
                                $"{StringTable.Lx()}{route.OnPlan}" +
                                $"{StringTable.GetString850()}{route.Formula}");
            }

            // A read-only pass over model space; the commit scope and Commit close the open-close
            // transaction.
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            using var scope = TransactionScopes.CreateCommitScope(tr);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                // Only curves that carry box ids, that is route curves, are listed.
                if (tr.GetObject(id, OpenMode.ForRead) is not Curve c || !RouteCommands.ReadBoxIds(c).Any()) continue;
                // Elevation comes from the curve's double XData, with a placeholder string when it
                // has none.
                var elev = CadEntityHelpers.ReadDoubleXData(c)?.ToString(StringTable.CachedString505(), inv) ?? StringTable.CachedString515();
                // Each line gives the handle, the point count, the elevation and the point list as
                // x and y pairs.
                doc.Editor.WriteMessage($"{StringTable.ajN()}{c.Handle}{StringTable.ajn()}{PlanRouteBuilder.EnumerateCurvePoints(c).Count()}{StringTable.ajO()}{elev}{StringTable.GetString850()}" +
                    string.Join(StringTable.StringAt46(), PlanRouteBuilder.EnumerateCurvePoints(c).Select(p => p.X.ToString(StringTable.StringAt335(), inv) + StringTable.CachedString502() + p.Y.ToString(StringTable.StringAt335(), inv))));
            }
            tr.Commit();
            doc.Editor.WriteMessage(StringTable.StringAt56());
        }
        catch (System.Exception e)
        {
            doc.Editor.WriteMessage(StringTable.ajo() + e.Message + StringTable.StringAt56());
        }
    }

    /// <summary>Пересобрать сцену из документа для следующего запроса страницы.</summary>
    static void Bake(Document doc)
    {
        // If rebuilding fails, the previous _json stays in place.
        try { _json = SceneBuilder.ToJson(BuildScene(doc)); }
        catch (System.Exception ex) { Dbg.Error(StringTable.ajP(), ex); }
        // The version rises even after a failed rebuild, so the page requests again and receives
        // the previous JSON.
        _version++;
    }

    /// <summary>
    /// Правки высоты из браузера: у лотка — новая отметка, если она не упирается в другой лоток;
    /// у трассы — высота целиком или только выбранного участка.
    /// </summary>
    static int ApplyWireMoves(Database db, List<WireMoveRequest> wires, ref int blocked)
    {
        // Returns how many objects were written. Edits refused because of locked layers add to
        // blocked, which Apply shares with its symbol count.
        if (wires.Count == 0) return 0;

        // k converts drawing units to the page's plan metres; for example, if k is 0.001, a point
        // at 5000 becomes 5.0.
        var k = PlanRouteBuilder.GetDrawingUnitScale(db);
        var floors = FloorStore.LoadFloors(db);
        // With linked floor copies present, route points are folded by the same offset that
        // BuildSceneModel used, so they match the page's coordinates.
        bool linked = floors.Any(f => f.IsCopy);
        int n = 0;
        // One transaction covers all edits and is committed at the end. An exception escapes
        // without commit, and Apply catches it.
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var move in wires)
        {
            // Unknown handles, erased objects and non-curves are skipped without being counted.
            if (!db.TryGetObjectId(new Handle(move.Handle), out var id) || id.IsErased ||
                tr.GetObject(id, OpenMode.ForRead) is not Curve curve) continue;

            var tray = TrayData.ReadTrayData(curve);
            if (tray != null)
            {
                // A null elevation or a change below 5 mm is ignored; for a tray at 2.40, a
                // request of 2.403 is skipped and 2.41 proceeds.
                if (move.Elev is not { } elev || Math.Abs(elev - tray.ElevationM) < 0.005)
                    continue;

                // Edits on locked layers are counted as blocked instead of being applied.
                if (((LayerTableRecord)tr.GetObject(curve.LayerId, OpenMode.ForRead)).IsLocked)
                {
                    blocked++;
                    continue;
                }

                var size = tray.Size;
                // The collision check runs only when the tray has a size.
                if (size != null)
                {
                    // Every other tray line is compared against this tray's points at the
                    // requested level, rounded to 0.01.
                    var others = TrayData.LoadTrayLines(db, null).Where(t => t.Handle != curve.Handle.Value).ToList();
                    var pts = PlanRouteBuilder.EnumerateCurvePoints(curve)
                        .Select(pt => new P2(pt.X * k, pt.Y * k)).ToList();
                    // Only the first blocking tray is reported; the edit is then dropped without
                    // being counted.
                    var blocking = TrayStacks.Blocking(others, pts, size, Math.Round(elev, 2)).FirstOrDefault();
                    if (blocking != null)
                    {
                        var active = Application.DocumentManager.MdiActiveDocument;
                        // Without an active document there is nowhere to print the conflict, so
                        // the move is dropped silently.
                        if (active == null) continue;
                        active.Editor.WriteMessage($"{StringTable.ajp()}{TrayLine.LevelText(Math.Round(elev, 2))}{StringTable.ajQ()}{blocking.Size.Mark}{StringTable.Sk()}{TrayLine.LevelText(blocking.ElevationM)}{StringTable.ajq()}");
                        continue;
                    }
                }

                curve.UpgradeOpen();
                // A clone carries the new rounded elevation into WriteTrayData, and the tray
                // object that was read stays untouched.
                var placement = tray.Clone();
                placement.ElevationM = Math.Round(elev, 2);
                TrayData.WriteTrayData(tr, db, curve, placement);
                n++;
            }
            else if (RouteCommands.ReadBoxIds(curve).Any() && !CadEntityHelpers.HasXData(curve))
            {
                if (((LayerTableRecord)tr.GetObject(curve.LayerId, OpenMode.ForRead)).IsLocked)
                {
                    blocked++;
                    continue;
                }

                Curve? target = curve;
                // For a single-segment edit, the segment whose ends match the request is located
                // and passed to TrimPolyline.
                if (!move.All)
                {
                    var pts = PlanRouteBuilder.EnumerateCurvePoints(curve).ToList();
                    // With fewer than two points there is no segment to match.
                    if (pts.Count < 2) continue;

                    double rx = 0, ry = 0;
                    // The fold offset of the first point applies to all points, as in
                    // BuildSceneModel.
                    if (linked)
                        (rx, ry, _) = FloorLinks.Fold(floors, pts[0].X, pts[0].Y);
                    var plan = pts.Select(pt => new P2((pt.X + rx) * k, (pt.Y + ry) * k)).ToList();

                    // участок, концы которого совпадают с присланными (в любом порядке)
                    int segment = -1;
                    // Stops at the first match within 0.03; with plan[s]=(1.00,2.00),
                    // plan[s+1]=(4.00,2.00), Start=(4.01,2.00) and End=(1.02,2.00), the backward
                    // test matches.
                    for (int s = 0; s + 1 < plan.Count && segment < 0; s++)
                    {
                        bool forward = plan[s].DistanceTo(move.Start) <= 0.03 && plan[s + 1].DistanceTo(move.End) <= 0.03;
                        bool backward = plan[s].DistanceTo(move.End) <= 0.03 && plan[s + 1].DistanceTo(move.Start) <= 0.03;
                        if (forward || backward)
                            segment = s;
                    }
                    if (segment < 0) continue;

                    // TrimPolyline returns the curve that receives the elevation, and a null
                    // result is skipped below.
                    target = CadEntityHelpers.TrimPolyline(tr, db, curve, segment);
                }

                if (target == null) continue;

                var current = CadEntityHelpers.ReadDoubleXData(target);
                // A null elevation clears the value. Otherwise the value is rounded, so with a
                // current 3.00 a request of 2.996 becomes 3.00 and nothing is written.
                double? wanted = move.Elev is { } e ? Math.Round(e, 2) : null;
                if (current != wanted)
                {
                    // The target is upgraded only when it is not already open for write.
                    if (!target.IsWriteEnabled)
                        target.UpgradeOpen();
                    CadEntityHelpers.WriteDoubleXData(tr, db, target, wanted);
                    n++;
                }
            }
        }
        tr.Commit();
        return n;
    }

    /// <summary>
    /// Применить правки из браузера (очереди Moves и WireMoves): сдвинуть символы, записать высоты
    /// и перепроложить трассы.
    /// </summary>
    [CommandMethod("EL_3D_APPLY", CommandFlags.NoHistory)]
    public void Apply()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        var _core = ElrotiaPlugin.CoreConsole;

        // безэкранный прогон: правки приходят переменными окружения, а не из браузера
        if (_core)
        {
            var one = Environment.GetEnvironmentVariable(StringTable.ajR());
            if (!string.IsNullOrEmpty(one))
            {
                // An empty fourth field, or no fourth field, leaves Inst null, so only the
                // position changes.
                var f = one.Split(';');
                var item = BuildScene(doc).Items.FirstOrDefault(i => i.Kind == f[0]);
                if (item != null)
                    Moves.Enqueue(new MoveRequest
                    {
                        Handle = item.Handle,
                        Dx = double.Parse(f[1], CultureInfo.InvariantCulture),
                        Dy = double.Parse(f[2], CultureInfo.InvariantCulture),
                        Inst = f.Length > 3 && f[3].Length > 0 ? double.Parse(f[3], CultureInfo.InvariantCulture) : null
                    });
            }
        }
        if (_core)
        {
            // Headless input has the form "seg;elev;mode": seg selects a segment of the first
            // editable non-drop wire, whose tray flag matches the mode string.
            var wv = Environment.GetEnvironmentVariable(StringTable.ajr());
            if (!string.IsNullOrEmpty(wv))
            {
                var p = wv.Split(';');
                var scene = BuildScene(doc);
                bool wantTray = p.Length > 2 && p[2] == StringTable.qN();
                var wire = scene.Wires.FirstOrDefault(w => !w.Drop && w.Edit && (w.Tray != null) == wantTray);
                // Wire points are a flat array of triples, so segment seg runs from index seg*3 to
                // seg*3+3. The check seg*3+5 < Length requires both end triples; for seg 1, the
                // array needs at least 9 values.
                int seg = int.Parse(p[0], CultureInfo.InvariantCulture);
                if (wire != null && seg * 3 + 5 < wire.Points.Length)
                {
                    // Scene points are stored relative to the scene origin, which is added back to
                    // give plan coordinates in the form Api receives from the page.
                    WireMoves.Enqueue(new WireMoveRequest
                    {
                        Handle = wire.Handle,
                        All = p.Length > 2 && (p[2] == StringTable.aBW() || p[2] == StringTable.qN()),
                        Start = new P2(wire.Points[seg * 3] + scene.OriginX, wire.Points[seg * 3 + 1] + scene.OriginY),
                        End = new P2(wire.Points[seg * 3 + 3] + scene.OriginX, wire.Points[seg * 3 + 4] + scene.OriginY),
                        Elev = p.Length > 1 && p[1].Length > 0 ? double.Parse(p[1], CultureInfo.InvariantCulture) : null
                    });
                }
            }
        }

        // Both queues are drained into local lists, and requests queued after this point wait for
        // the next Apply.
        var moves = new List<MoveRequest>();
        while (Moves.TryDequeue(out var mv)) moves.Add(mv);
        var wires = new List<WireMoveRequest>();
        while (WireMoves.TryDequeue(out var wm)) wires.Add(wm);
        // With nothing queued, the command returns without a Bake.
        if (moves.Count == 0 && wires.Count == 0) return;

        // If this is not the shown document, the drained edits are dropped after a message.
        if (!Alive(db)) { doc.Editor.WriteMessage(StringTable.ajS()); return; }

        // Metre offsets become drawing units through k; for example, with k 0.001, Dx 0.5 moves
        // the block by 500 units.
        var k = PlanRouteBuilder.GetDrawingUnitScale(db);
        var pairs = new List<KeyValuePair<ObjectId, Point3d>>();
        var touched = new List<ObjectId>();
        int done = 0, blocked = 0;
        try
        {
            // All symbol moves share one transaction, which commits before labels and routes are
            // synced.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var m in moves)
                {
                    if (!db.TryGetObjectId(new Handle(m.Handle), out var id) || id.IsErased) continue;
                    // Only block references that SymbolHeight recognizes as symbols are moved.
                    if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br || !SymbolHeight.IsSymbol(br))
                        continue;

                    if (((LayerTableRecord)tr.GetObject(br.LayerId, OpenMode.ForRead)).IsLocked) { blocked++; continue; }
                    br.UpgradeOpen();
                    // Offsets whose absolute values sum to 1e-4 or less count as a height-only
                    // edit, so no position pair is recorded.
                    if (Math.Abs(m.Dx) + Math.Abs(m.Dy) > 1e-4)
                    {
                        // The old position is saved, because label sync and rerouting below need
                        // both the old and the new place.
                        pairs.Add(new(id, br.Position));
                        br.Position = new Point3d(br.Position.X + m.Dx / k, br.Position.Y + m.Dy / k, br.Position.Z);
                    }
                    if (m.Inst is { } inst)
                    {
                        // The height is stored rounded to 0.01, and the id is kept for the height
                        // refresh.
                        SymbolHeight.StoreHeight(tr, db, br, Math.Round(inst, 2));
                        touched.Add(id);
                    }
                    // Every symbol that gets this far counts as done, including height-only edits.
                    done++;
                }
                tr.Commit();
            }

            // Labels are moved only after the commit, using the saved old positions.
            int shifted = pairs.Count > 0 ? LeaderLabelSync.MoveLabelsWithSymbols(doc, pairs) : 0;

            string? rerouted = null;
            if (pairs.Count > 0)
                try
                {
                    // A rerouting failure is logged and does not stop the height refresh or the
                    // wire edits.
                    rerouted = GroupAutoRouteCommands.RerouteMovedSymbols(doc, pairs, new HashSet<ObjectId>());
                }
                catch (System.Exception e)
                {
                    Dbg.Error(StringTable.ajs(), e);
                }

            // The prefix differs between headless and UI runs; the reroute text is printed only
            // when rerouting returned some.
            if (rerouted != null)
                doc.Editor.WriteMessage($"{StringTable.StringAt56()}{(_core ? StringTable.ain() : StringTable.afj())}{StringTable.GetString902()}{rerouted}{StringTable.StringAt56()}");
            // Stored heights refresh the panel registry and the plan labels, each in its own try
            // so one failure does not skip the other.
            if (touched.Count > 0)
            {
                try { PanelRegistry.RefreshSymbolHeights(db, touched); } catch (System.Exception e) { Dbg.Error(StringTable.ajT(), e); }
                try
                {
                    var vm = PaletteCommands.CurrentVm;
                    if (vm != null && vm.HasActiveProject)
                        LeaderLayout.ApplyPlanRelabel(doc, vm.Receivers.Select(r => r.Model).ToList());
                }
                catch (System.Exception e) { Dbg.Error(StringTable.ajt(), e); }
            }

            // Wire edits run in their own transaction after the symbol commit and add their
            // locked-layer refusals to the same blocked count.
            int wired = ApplyWireMoves(db, wires, ref blocked);
            // Tray labels are rebuilt whenever any tray or route write happened.
            if (wired > 0)
                try { TrayData.RebuildTrayLabels(db); } catch (System.Exception e) { Dbg.Error(StringTable.ajU(), e); }
            // Any change marks the labels dirty and refreshes the routes.
            if (done + wired > 0)
            {
                LeaderLabelSync.MarkDirty(db);
                try { PlanInsertCommands.RefreshRoutes(doc); }
                catch (System.Exception e) { Dbg.Error(StringTable.aju(), e); }
            }

            var ed = doc.Editor;
            // For example, done=2, shifted=1, wired=0 and blocked=1 print the moved count with the
            // shifted-label count, no wire part, and the blocked part. The moved part is omitted
            // only when no symbol was done but wires changed.
            var movedText = done <= 0 && wired != 0
                ? StringTable.StringAt23()
                : $"{StringTable.ajV()}{done}" + (shifted <= 0 ? StringTable.StringAt23() : $"{StringTable.ajv()}{shifted}");
            // A separator comes before the wire count only when a moved part was printed before
            // it.
            var wiredText = wired <= 0
                ? StringTable.StringAt23()
                : (done > 0 ? StringTable.CachedString518() : StringTable.StringAt23()) + $"{StringTable.ajW()}{wired}";
            var blockedText = blocked <= 0
                ? StringTable.StringAt23()
                : $"{StringTable.ajw()}{blocked}{StringTable.ajX()}";
            ed.WriteMessage(StringTable.ajH() + movedText + wiredText + blockedText + StringTable.CachedString380());
            // Headless runs echo each wire request and the resulting count, then print the Outcome
            // report.
            if (_core && wires.Count > 0)
            {
                ed.WriteMessage(StringTable.ajx() +
                    string.Join(StringTable.CachedString518(), wires.Select(w =>
                        $"{w.Handle.ToString(StringTable.CachedString523())}{StringTable.aVa()}{w.Elev?.ToString(CultureInfo.InvariantCulture) ?? StringTable.aKJ()}{StringTable.aVB()}{w.All}")) +
                    $"{StringTable.ajY()}{wired}{StringTable.StringAt56()}");
                Outcome(doc);
            }
        }
        catch (System.Exception e)
        {
            // Any failure in the block is logged and printed, and Bake still runs after it.
            Dbg.Error(StringTable.ajy(), e);
            doc.Editor.WriteMessage(StringTable.ajZ() + e.Message + StringTable.StringAt56());
        }

        // Runs even after a failure, so the page sees a new version and reloads.
        Bake(doc);
        // Headless runs write the rebuilt JSON under a second file name and echo each move
        // request.
        if (_core)
        {
            var dir = Environment.GetEnvironmentVariable(StringTable.aJY());
            if (!string.IsNullOrEmpty(dir)) File.WriteAllText(Path.Combine(dir, StringTable.ajz()), _json, new UTF8Encoding(false));
            doc.Editor.WriteMessage(StringTable.aKA() + string.Join(StringTable.CachedString518(), moves.Select(m =>
                $"{m.Handle.ToString(StringTable.CachedString523())}{StringTable.aVb()}{m.Dx.ToString(CultureInfo.InvariantCulture)}{StringTable.aVC()}{m.Dy.ToString(CultureInfo.InvariantCulture)}{StringTable.arj()}{m.Inst?.ToString(CultureInfo.InvariantCulture) ?? StringTable.StringAt156()}")) + StringTable.StringAt56());
        }
    }

    [CommandMethod("EL_3D_REFRESH", CommandFlags.NoHistory)]
    public void RefreshCmd()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        // Only the shown document is rebuilt; otherwise the command does nothing.
        if (Alive(doc.Database)) Bake(doc);
    }

    /// <summary>Папка со страницей рядом с плагином или в родительской папке.</summary>
    static string? Site()
    {
        // The search looks in the assembly's folder, then in its parent (null for a root folder),
        // for a subfolder containing the page file, and returns that subfolder.
        string dir = Path.GetDirectoryName(typeof(Scene3DCommands).Assembly.Location) ?? StringTable.StringAt196();
        foreach (var d in new[] { dir, Directory.GetParent(dir)?.FullName })
            if (d != null && File.Exists(Path.Combine(d, StringTable.aKa(), StringTable.ajF())))
                return Path.Combine(d, StringTable.aKa());
        return null;
    }

    /// <summary>Запросы страницы к локальному серверу; всё, кроме опроса, — только с верным ключом.</summary>
    static string? Api(string cmd, IReadOnlyDictionary<string, string> query)
    {
        // Returns NaN for a missing value, a value that does not parse, and NaN or infinity, so
        // each check below handles a single case; "abc" gives NaN.
        double Num(string key) => query.TryGetValue(key, out var v) && double.TryParse(v,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            && !double.IsNaN(d) && !double.IsInfinity(d) ? d : double.NaN;

        // The poll needs no key. It records the time for Show and returns the current version.
        if (cmd == StringTable.aKB())
        {
            _lastPoll = DateTime.UtcNow;
            return StringTable.aKb() + _version.ToString(CultureInfo.InvariantCulture) + StringTable.CachedString536();
        }

        // A missing or wrong key gets a fixed reply, so no edit or command is queued.
        if (!query.TryGetValue(StringTable.GetString811(), out var clientKey) || clientKey != Key)
            return StringTable.aKC();

        // This request only sends a command string to AutoCAD and returns at once.
        if (cmd == StringTable.aKc())
        {
            Command(StringTable.aKD());
            return StringTable.aKd();
        }

        // Only three commands continue; any other one returns null.
        if (cmd != StringTable.aKE() && cmd != StringTable.aKe() && cmd != StringTable.aKF())
            return null;

        // handle — шестнадцатеричный
        if (!query.TryGetValue(StringTable.aKf(), out var h) ||
            !long.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var handle))
            return StringTable.aKG();

        // Wire edit: all four coordinates must be finite with absolute values up to 1e7, and the
        // elevation must be between 0 and 20 unless the clear flag is present. Elevation 25 is
        // rejected without the flag; with the flag, Elev becomes null.
        if (cmd == StringTable.aKF())
        {
            var x1 = Num(StringTable.aKg());
            var y1 = Num(StringTable.aKH());
            var x2 = Num(StringTable.aKh());
            var y2 = Num(StringTable.aKI());
            var elev = Num(StringTable.aKi());
            var clear = query.ContainsKey(StringTable.aKJ());
            var all = query.ContainsKey(StringTable.aBW());
            if (new[] { x1, y1, x2, y2 }.Any(v => double.IsNaN(v) || Math.Abs(v) > 1e7) ||
                (!clear && (double.IsNaN(elev) || elev < 0 || elev > 20)))
                return StringTable.aKG();

            // The queued request is applied by Apply on the AutoCAD thread after the command
            // string below runs.
            WireMoves.Enqueue(new WireMoveRequest
            {
                Handle = handle,
                Start = new P2(x1, y1), End = new P2(x2, y2),
                Elev = clear ? null : elev, All = all
            });
            Command(StringTable.aKj());
            return StringTable.aKd();
        }

        if (cmd == StringTable.aKe())
        {
            // Symbol move: offsets in plan metres and an optional installation height.
            double dx = Num(StringTable.aKK());
            double dy = Num(StringTable.aKk());
            double inst = Num(StringTable.aKL());
            if (double.IsNaN(dx)) dx = 0;    // «только высоту» — смещения нет
            if (double.IsNaN(dy)) dy = 0;
            // Offsets beyond ±200 or a height outside 0 to 20 are rejected; for example, dx=250
            // fails.
            if (Math.Abs(dx) > 200 || Math.Abs(dy) > 200 || (!double.IsNaN(inst) && (inst < 0 || inst > 20)))
                return StringTable.aKG();

            // An absent height becomes null, so Apply leaves the stored height unchanged.
            Moves.Enqueue(new MoveRequest { Handle = handle, Dx = dx, Dy = dy, Inst = double.IsNaN(inst) ? null : inst });
            Command(StringTable.aKj());
            return StringTable.aKd();
        }

        // обращение к документу — только с потока AutoCAD'а
        _ui?.BeginInvoke(new Action(() =>
        {
            try
            {
                var active = Application.DocumentManager.MdiActiveDocument;
                // Nothing happens when no document is active or the active one is not the shown
                // document.
                if (active == null || !Alive(active.Database)) return;
                // The callback runs outside any command, so the document is locked for the
                // selection and zoom.
                using (active.LockDocument())
                {
                    DrawingScale.SelectAndZoom(active.Editor, active.Database, new long[] { handle });
                }
                // Failure to raise the main window is ignored.
                try { SetForegroundWindow(Application.MainWindow.Handle); } catch { }
            }
            catch (System.Exception e)
            {
                Dbg.Error(StringTable.aVc(), e);
            }
        }));
        return StringTable.aKd();
    }

    /// <summary>Отправить команду в AutoCAD с его потока.</summary>
    private static void Command(string command)
    {
        // The command is posted to the captured dispatcher and runs after this returns; when _ui
        // is null, nothing is sent.
        _ui?.BeginInvoke(new Action(() =>
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // Commands go only to the shown document; otherwise the event is logged and
                // dropped.
                if (doc == null || !Alive(doc.Database))
                {
                    Dbg.Log(StringTable.aVD());
                    return;
                }
                // The string is queued on the document's command line with activation, without
                // ending other documents' commands, and without echo.
                doc.SendStringToExecute(command, true, false, false);
            }
            catch (System.Exception e)
            {
                Dbg.Error(StringTable.aVd(), e);
            }
        }));
    }

    /// <summary>Сцена из документа: помещения, трассы, приёмники, щиты, этажи и лотки.</summary>
    internal static Scene BuildSceneModel(Database db, IReadOnlyList<ElectricalReceiver> receivers,
        IReadOnlyList<Panel> panels, RouteSettings routes, string projectName)
    {
        // Plan coordinates are drawing units multiplied by k, in metres.
        var k = PlanRouteBuilder.GetDrawingUnitScale(db);
        var inv = CultureInfo.GetCultureInfo(StringTable.StringAt333());

        var floors = FloorStore.LoadFloors(db);
        bool linkedFloors = floors.Any(f => f.IsCopy);
        // Duplicate receiver, panel or group ids keep the first entry. The group lookup spans all
        // panels, so a route shows group numbers from any panel.
        var byId = receivers.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        var panelsById = panels.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First());
        var groupNumber = panels.SelectMany(x => x.Groups).GroupBy(x => x.Id)
            .ToDictionary(g => g.Key, g => g.First().GroupNumber);

        // ToPlan only scales. Fold returns the floor offset and linked flag for a point when
        // linked floor copies exist, and (0, 0, false) otherwise.
        P2 ToPlan(double x, double y) => new P2(x * k, y * k);
        (double, double, bool) Fold(Point3d pt) => linkedFloors ? FloorLinks.Fold(floors, pt.X, pt.Y) : (0d, 0d, false);

        var rooms = new List<SceneRoomIn>();
        var rawRoutes = new List<SceneRouteIn>();
        var rawItems = new List<(SceneItemIn Item, int Receiver, int Panel, bool Linked)>();
        var rawPanels = new Dictionary<int, (SceneItemIn Item, bool Linked)>();
        var extras = new List<SceneItemIn>();

        // A read-only pass over model space, closed through the commit scope.
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        using (TransactionScopes.CreateCommitScope(tr))
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                var ent = tr.GetObject(id, OpenMode.ForRead);

                // Rooms are polylines on one layer that read as rooms without a master handle;
                // their vertices are scaled but not folded.
                if (ent is Polyline poly && poly.Layer == StringTable.GetString898() && RoomCommands.ReadRoom(poly, db) is { MasterHandle: null } room)
                {
                    var contourPts = new List<P2>();
                    for (int i = 0; i < poly.NumberOfVertices; i++)
                    {
                        var v = poly.GetPoint2dAt(i);
                        contourPts.Add(ToPlan(v.X, v.Y));
                    }
                    rooms.Add(new SceneRoomIn(room.Handle, room.Number, room.Name, contourPts, room.HeightM));
                    continue;
                }

                // Route curves carry box ids. Curves with fewer than two points are skipped, and
                // the first point's fold offset moves the whole curve.
                if (ent is Curve curve && RouteCommands.ReadBoxIds(curve).ToList() is { Count: > 0 } groups)
                {
                    var pts = PlanRouteBuilder.EnumerateCurvePoints(curve).ToList();
                    if (pts.Count < 2) continue;
                    var (rx, ry, _) = Fold(pts[0]);
                    // спуском считается отрезок или открытая полилиния без своей высоты
                    bool drop = !CadEntityHelpers.HasXData(curve) &&
                                (curve is Autodesk.AutoCAD.DatabaseServices.Line || curve is Polyline { Closed: false });
                    // Group ids become group numbers, and unknown ids and repeats are dropped; ids
                    // [a, b, a], where only a maps to 1, give [1].
                    rawRoutes.Add(new SceneRouteIn(curve.Handle.Value,
                        pts.Select(pt => ToPlan(pt.X + rx, pt.Y + ry)).ToList(),
                        groups.Where(groupNumber.ContainsKey).Select(g => groupNumber[g]).Distinct().ToList(),
                        CadEntityHelpers.ReadDoubleXData(curve),
                        drop));
                    continue;
                }

                if (ent is BlockReference br)
                {
                    // The linked flag marks a symbol that is a folded copy; the dedup steps below
                    // use it.
                    var (rx, ry, linked) = Fold(br.Position);
                    double x = br.Position.X + rx, y = br.Position.Y + ry;
                    var p = ToPlan(x, y);
                    // A stored symbol height wins; otherwise the height comes from the route
                    // settings of the floor at (x, y).
                    var height = SymbolHeight.Read(br);
                    var floorRoutes = Floor.RoutesAt(floors, routes, x, y);

                    // Receiver symbols carry a (receiver, panel) pair. An unknown receiver is
                    // shown as a socket with a placeholder name and caption.
                    if (PlanReader.ReadPairXData(br) is { } pair)
                    {
                        var (receiverId, panelId) = pair;
                        byId.TryGetValue(receiverId, out var rec);
                        var symbol = rec == null ? PlanSymbol.Socket : PlanLinker.SymbolFor(rec);
                        // Only these five symbols get their own kind; every other symbol is shown
                        // as a socket.
                        var sceneKind = symbol switch
                        {
                            PlanSymbol.Switchboard => SceneKind.Switch,
                            PlanSymbol.JunctionBox => SceneKind.Box,
                            PlanSymbol.Lamp => SceneKind.Lamp,
                            PlanSymbol.StreetLamp => SceneKind.StreetLamp,
                            PlanSymbol.Cabinet => SceneKind.Panel,
                            _ => SceneKind.Socket,
                        };
                        var group = rec?.PanelGroup;
                        // The caption holds name, power, phases and the group with its panel, or a
                        // no-group text.
                        var caption = rec != null
                            ? rec.Name + StringTable.StringAt56() + rec.PowerKw.ToString(StringTable.CachedString509(), inv) + StringTable.rF() + rec.PhaseCount + StringTable.aKl() +
                              (group != null
                                  ? StringTable.StringAt56() + (group.Panel?.Name ?? StringTable.aKM()) + StringTable.aKm() + group.GroupNumber
                                  : StringTable.aKN())
                            : StringTable.aKn();
                        rawItems.Add((new SceneItemIn(br.Handle.Value, sceneKind, rec?.Name ?? StringTable.aDH(), p, br.Rotation,
                            height ?? floorRoutes.InstallHeightM(symbol),
                            group?.GroupNumber, caption, group?.Panel?.Name), receiverId, panelId, linked));
                        continue;
                    }

                    // Panel symbols carry an int key, and one entry is kept per key; a panel's own
                    // symbol overwrites a linked copy, but a linked copy never replaces an
                    // existing entry.
                    if (PlanReader.ReadIntXData(br) is { } panelKey)
                    {
                        panelsById.TryGetValue(panelKey, out var panel);
                        var caption = panel != null
                            ? StringTable.aKO() + panel.Groups.Count +
                              (panel.CalculatedPowerKw > 0
                                  ? StringTable.aKo() + panel.CalculatedPowerKw.ToString(StringTable.CachedString505(), inv) + StringTable.aKP()
                                  : StringTable.StringAt23())
                            : StringTable.aKp();
                        if (!linked || !rawPanels.ContainsKey(panelKey))
                            rawPanels[panelKey] = (new SceneItemIn(br.Handle.Value, SceneKind.Panel, panel?.Name ?? StringTable.Rf(), p, br.Rotation,
                                height ?? floorRoutes.PanelHeightM, null, caption, null), linked);
                        continue;
                    }

                    // Leader labels default to height 0, with a caption that marks the missing
                    // height. Sensors default to 0.9.
                    if (LeaderLayout.HasXDataMarker(br))
                        extras.Add(new SceneItemIn(br.Handle.Value, SceneKind.Label, StringTable.aKQ(), p, br.Rotation,
                            height.GetValueOrDefault(), null, height.HasValue ? StringTable.StringAt23() : StringTable.aKq(), null));
                    else if (LightControlCommands.HasRouteXData(br))
                        extras.Add(new SceneItemIn(br.Handle.Value, SceneKind.Sensor, StringTable.wp(), p, br.Rotation,
                            height ?? 0.9, null, StringTable.StringAt23(), null));
                }
            }
            tr.Commit();
        }

        // Entries are grouped per (receiver, panel). When a group has both its own symbol and a
        // linked copy, the copies are dropped; a group of only copies is kept whole.
        var items = rawItems
            .GroupBy(e => (e.Receiver, e.Panel))
            .SelectMany(g =>
            {
                // есть и свой символ, и связанная копия — остаётся свой
                bool both = g.Any(e => e.Linked) && g.Any(e => !e.Linked);
                return g.Where(e => !both || !e.Linked);
            })
            .Select(e => e.Item)
            .Concat(rawPanels.Values.Select(p => p.Item))
            .Concat(extras)
            .ToList();

        // Only real floors, not copies, are sent, sorted by level with their bounds scaled to
        // metres.
        var sceneFloors = floors
            .Where(f => !f.IsCopy)
            .OrderBy(f => f.LevelM)
            .Select(f => new SceneFloorIn(f.Name, f.LevelM, f.CeilingHeightM, f.MinX * k, f.MinY * k, f.MaxX * k, f.MaxY * k))
            .ToList();

        // Trays are built separately and may come back empty after an error.
        return SceneBuilder.Build(projectName, sceneFloors, rooms, items, rawRoutes, new SceneOptions(routes.FloorHeightM, 0.15, 0.4, 0.35),
            Trays(db, receivers, panels, routes));
    }

    /// <summary>
    /// Лотки с их заполнением: размер, длина, кабели по полосам и спуски.
    /// </summary>
    private static List<SceneTrayIn> Trays(Database db, IReadOnlyList<ElectricalReceiver> receivers,
        IReadOnlyList<Panel> panels, RouteSettings routes)
    {
        // An exception is logged and the trays collected so far are returned, so the scene still
        // builds.
        var result = new List<SceneTrayIn>();
        try
        {
            var inv = CultureInfo.GetCultureInfo(StringTable.StringAt333());
            // The load report gives each tray's cables, its worst section and its mass.
            var report = TrayPlanner.BuildTrayReport(db, panels, receivers, routes, null);
            foreach (var load in report.Loads)
            {
                var tray = load.Tray;
                var worst = load.Worst;
                // The note gives the size code, the length, and either a no-cables text or the
                // maximum cable count with fill against its limit, problems when not OK, and mass
                // per metre.
                var note = StringTable.aKR() + tray.Size.Code + StringTable.aKr() + tray.LengthM.ToString(StringTable.GetString800(), inv) + StringTable.VH() +
                    (worst == null ? StringTable.aKV()
                        : StringTable.aKS() + load.MaxCables + StringTable.aKs() + worst.Fill.FillPercent.ToString(StringTable.GetString800(), inv) +
                          StringTable.aKT() + worst.Fill.LimitPercent.ToString(StringTable.CachedString507(), inv) + StringTable.Rs() +
                          (load.Ok ? StringTable.StringAt23() : StringTable.aKt() + string.Join(StringTable.CachedString518(), worst.Fill.Problems)) +
                          StringTable.aKU() + load.MaxMassKgPerM.ToString(StringTable.GetString794(), inv) + StringTable.aKu());
                // Each cable gets its lane offset and the span along the tray that it occupies.
                var lanes = TrayLoads.Lanes(tray, report.Cables)
                    .Select(x => new SceneTrayCable(x.Cable.GroupNumber, x.OffsetM, x.FromM, x.ToM))
                    .ToList();
                // Width and height go from millimetres to metres, so 300 becomes 0.3; drops are
                // passed as position and length pairs.
                result.Add(new SceneTrayIn(tray.Handle, tray.Points, tray.ElevationM, tray.Size.WidthMm / 1000.0, tray.Size.HeightMm / 1000.0, tray.Cover,
                    StringTable.aKv() + tray.Size.Mark + (tray.Size.Perforated ? StringTable.aKW() : StringTable.StringAt23()) + (tray.Cover ? StringTable.aKw() : StringTable.StringAt23()), note, lanes)
                    { Drops = tray.Drops.Select(d => (d.At, d.ToM)).ToList() });
            }
        }
        catch (System.Exception e)
        {
            Dbg.Error(StringTable.aKX(), e);
        }
        return result;
    }

    /// <summary>
    /// Symbol move: Handle is the numeric entity handle, Dx and Dy are plan metres, and a null Inst
    /// leaves the height unchanged.
    /// </summary>
    private sealed class MoveRequest
    {
        public long Handle;
        public double Dx;
        public double Dy;
        public double? Inst;
    }

    /// <summary>
    /// Elevation edit: Start and End are the segment ends in plan metres, a null Elev clears a
    /// route's elevation (trays ignore null), and All applies the edit to the whole curve.
    /// </summary>
    private sealed class WireMoveRequest
    {
        public long Handle;
        public P2 Start;
        public P2 End;
        public double? Elev;
        public bool All;
    }
}
