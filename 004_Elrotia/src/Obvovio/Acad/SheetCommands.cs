/*
 * Implements the sheet and title-block commands for AutoCAD: placing frames in model space or on a
 * layout, building a layout from a model region, refilling stamps, writing the sheet list,
 * exporting to PDF, replacing foreign frames, and panel buttons that delete a frame or step
 * through placed frames. Start registers every handler through Add, which wraps it in RunGuarded
 * so a failure is reported instead of escaping into AutoCAD. Commands that change sheets finish by
 * calling Sprawl, which refreshes a sheet list already in the drawing, and RunGuarded then
 * reassembles general data for a subset of command names. Point and entity prompts run inside
 * PaletteHiding, which hides a floating palette while the user picks and shows it again on
 * dispose. State shared between calls is the _nextFrame cursor and an AppDomain flag that blocks a
 * second registration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Internal;
using Resources;
using Exception = System.Exception;
using Obvovio.Acad.Drawing;
using Obvovio.Acad.Sheets;
using Obvovio.Core.Sheets;
using Obvovio.Ui;

namespace Obvovio.Acad;

/// <summary>
/// Команды подсистемы листов и штампов.
///
/// OBVOVIO_SHEET_FRAME   — поставить рамку листа в модели (по двум углам)
///                       или на текущем листе.
/// OBVOVIO_SHEET_LAYOUT  — создать лист из области модели: масштаб выбирается
///                       в окне, вьюпорт — в рамку.
/// OBVOVIO_SHEETS        — открыть (перезаполнить) штампы уже размещённых листов.
/// </summary>
public static class SheetCommands
{
    /// <summary>
    /// Command names exposed to other code; Start reads the names it registers from the string
    /// table, so changing one of these constants does not by itself change what is registered.
    /// </summary>
    public const string Frame = "OBVOVIO_SHEET_FRAME";
    public const string Layout = "OBVOVIO_SHEET_LAYOUT";
    public const string Sheets = "OBVOVIO_SHEETS";
    public const string List = "OBVOVIO_SHEET_LIST";
    public const string Pdf = "OBVOVIO_SHEETS_PDF";
    public const string Replace = "OBVOVIO_FRAME_REPLACE";

    /// <summary>Прежнее имя команды замены рамки.</summary>
    public const string Teach = Replace;

    const string Slot = "OBVOVIO.Sheets.Commands.v1";
    const string FrameTitle = "Рамка листа";
    const string LayoutTitle = "Лист из модели";
    const string SheetsTitle = "Листы и штампы";
    const string PdfTitle = "Листы в PDF";
    const string ReplaceTitle = "Заменить рамку";

    /// <summary>Один раз при запуске приложения: регистрирует все команды
    /// листов.</summary>
    public static void Start()
    {
        {
            // In a process whose name starts with the string-table prefix, Start returns at once
            // and no command is registered.
            if (Process.GetCurrentProcess().ProcessName.StartsWith(StringTable.StringAt27(), StringComparison.OrdinalIgnoreCase)) return;
        }

        // The lock makes the check and the set one step, so two concurrent callers cannot both
        // pass the check; the AppDomain data slot is a domain-wide flag, so any later Start in the
        // same domain returns without adding duplicate commands.
        lock (typeof(AppDomain))
        {
            if (AppDomain.CurrentDomain.GetData(StringTable.StringAt313()) != null) return;
            AppDomain.CurrentDomain.SetData(StringTable.StringAt313(), StringTable.StringAt6());
        }

        // Each handler goes through Add, so the GeneralData and SheetPanel entries get the same
        // error guard and style scope as the core commands.
        Add(StringTable.StringAt314(), PlaceFrame);
        Add(StringTable.StringAt315(), LayoutFromModel);
        Add(StringTable.StringAt316(), EditSheets);
        Add(StringTable.StringAt317(), WriteSheetList);
        Add(StringTable.StringAt318(), ExportPdf);
        Add(StringTable.StringAt319(), ReplaceFrame);
        ProjectCard.Start();
        Add(StringTable.StringAt320(), GeneralData.FrameOfNow);
        Add(StringTable.StringAt321(), GeneralData.RunNotesCommand);
        Add(StringTable.StringAt322(), GeneralData.RunTepCommand);
        Add(StringTable.StringAt323(), GeneralData.FrameOfBoth);
        Add(SheetPanel.Delete, DeleteSheet);
        Add(SheetPanel.ListFrames, NextFrame);
    }

    /// <summary>Кнопка панели «Стереть лист»: выбранная рамка со штампом стирается, листы перенумеровываются.</summary>
    static void DeleteSheet()
    {
        Document doc = Doc;
        Database db = doc.Database;
        // AllowNone lets the user press Enter; that gives a status other than OK and the command
        // ends without erasing.
        var opts = new PromptEntityOptions(StringTable.CachedString395()) { AllowNone = true };
        opts.AddAllowedClass(typeof(BlockReference), false);
        PromptEntityResult pick;
        using (PaletteHiding())
            pick = doc.Editor.GetEntity(opts);
        if (pick.Status != PromptStatus.OK)
            return;
        // Only a block reference that SheetDrawing.Scan recognizes as a frame may be erased; any
        // other block reference gets a notice instead.
        if (!SheetDrawing.Scan(db).Any(found => found.Id == pick.ObjectId))
        {
            Ask.Info(StringTable.StringAt345(), StringTable.StringAt346());
            return;
        }
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // The erase is committed in its own transaction before renumbering, so the Scan that
            // follows sees only the frames that remain.
            tr.GetObject(pick.ObjectId, OpenMode.ForWrite).Erase();
            tr.Commit();
        }
        SheetDrawing.Prepare(db);
        // Renumbering reads stamp data from the remaining frames, so the numbers close the gap
        // left by the erased sheet.
        SheetDrawing.Renumber(db, SheetStamps.Read(SheetDrawing.Scan(db).Select(found => found.Frame).ToList()));
        Sprawl(db);
        doc.Editor.Regen();
    }

    /// <summary>
    /// Cursor for NextFrame, shared by all documents and never reset; it grows by one per press and
    /// is reduced modulo the current frame count, so with 3 frames a value of 5 shows index 2 and
    /// becomes 6.
    /// </summary>
    static int _nextFrame;

    /// <summary>Кнопка панели «Размещённые рамки»: показывает следующую рамку пространства модели (по порядку листов).</summary>
    static void NextFrame()
    {
        Document doc = Doc;
        Database db = doc.Database;
        // Only frames in model space take part; layout frames are skipped.
        List<FoundFrame> found = SheetDrawing.Scan(db).Where(frame => frame.Frame.InModel).ToList();
        if (found.Count == 0)
        {
            Ask.Info(StringTable.StringAt345(), StringTable.StringAt346());
            return;
        }
        // Frames are visited in sheet order, not in scan order.
        List<SheetEntry> order = SheetStamps.Order(found.Select(frame => frame.Frame));
        SheetEntry entry = order[_nextFrame++ % order.Count];
        // The ordered entry is matched back to its scanned frame by handle to get the ObjectId,
        // and the box is measured in millimetres through the drawing's units-per-millimetre.
        FrameBox box = SheetDrawing.Box(db, found.First(frame => frame.Frame.Handle == entry.Frame.Handle).Id, SheetHost.GetUnitsPerMm(db));
        // All four corners are taken, so the min and max below cover the frame wherever At places
        // them.
        Point3d[] corners = [box.At(0, 0), box.At(box.WidthMm, 0), box.At(box.WidthMm, box.HeightMm), box.At(0, box.HeightMm)];
        using ViewTableRecord view = doc.Editor.GetCurrentView();
        // The view is centred on the corners' bounding box and made 5% larger each way; for
        // corners spanning X 0..420 and Y 0..297 the centre is (210, 148.5), the width 441 and the
        // height 311.85.
        view.CenterPoint = new Point2d((corners.Min(c => c.X) + corners.Max(c => c.X)) / 2, (corners.Min(c => c.Y) + corners.Max(c => c.Y)) / 2);
        view.Width = (corners.Max(c => c.X) - corners.Min(c => c.X)) * 1.05;
        view.Height = (corners.Max(c => c.Y) - corners.Min(c => c.Y)) * 1.05;
        doc.Editor.SetCurrentView(view);
        doc.Editor.WriteMessage(entry.Number + StringTable.StringAt216() + entry.Title + StringTable.StringAt56());
    }

    /// <summary>
    /// A failed registration is reported and does not stop the remaining names from being added;
    /// the lambda captures the name so RunGuarded can tell which command ran.
    /// </summary>
    static void Add(string name, Action action)
    {
        try
        {
            Autodesk.AutoCAD.Internal.Utils.AddCommand(StringTable.StringAt316(), name, name, CommandFlags.Modal,
                () => RunGuarded(name, action));
        }
        catch (Exception ex)
        {
            SheetHost.ReportError(StringTable.StringAt324() + name, ex);
        }
    }

    /// <summary>Выполняет команду в стиле чертежа; после команд, меняющих
    /// листы, пересобирает общие данные. Сбой сообщается, а не роняет AutoCAD.</summary>
    static void RunGuarded(string name, Action action)
    {
        try
        {
            // The style scope is disposed when the action returns, before general data is
            // reassembled; Doc?.Database passes null when no document is open.
            using (DrawingStyle.Scope(Doc?.Database))
                action();
            if (Doc != null)
            {
                // Only these five names trigger reassembly; the other registered handlers skip it.
                // A failure in reassembly is caught by the same handler as a failure in the
                // action.
                if (name == StringTable.StringAt314() || name == StringTable.StringAt315() || name == StringTable.StringAt316() ||
                    name == StringTable.StringAt317() || name == StringTable.StringAt319())
                    GeneralData.ReassembleAll(Doc);
            }
        }
        catch (Exception ex)
        {
            SheetHost.ReportError(StringTable.StringAt89() + name, ex);
            Ask.Info(StringTable.CachedString385(), StringTable.mm() + ex.Message);
        }
    }

    /// <summary>Прячет плавающую палитру на время выбора в чертеже;
    /// при освобождении результата палитра показывается снова.</summary>
    static IDisposable? PaletteHiding()
    {
        try
        {
            // The palette comes from an AppDomain data slot; only a visible, floating one is
            // hidden, while docked palettes stay on screen.
            if (AppDomain.CurrentDomain.GetData(StringTable.StringAt81()) is PaletteSet palette &&
                palette.Visible && palette.Dock == DockSides.None)
            {
                palette.Visible = false;
                return new PaletteRestorer(palette);
            }
        }
        catch
        {
        }
        // Null is returned when nothing was hidden; a using block on null does nothing, so callers
        // need no check.
        return null;
    }

    /// <summary>
    /// Read afresh on every access, so it follows whichever document is active at that moment.
    /// </summary>
    static Document Doc => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

    /// <summary>
    /// True when the system variable read here equals 1; any other value is treated as paper space.
    /// </summary>
    static bool InModel =>
        Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(StringTable.StringAt325()), CultureInfo.InvariantCulture) == 1;

    static void PlaceFrame()
    {
        Document doc = Doc;
        Database db = doc.Database;
        Editor ed = doc.Editor;
        // The frame block must exist or be created in the drawing before any placement; otherwise
        // the command stops with a notice.
        if (!SheetFrameBlock.Ensure(db))
        {
            Ask.Info(StringTable.StringAt326(), StringTable.StringAt327());
            return;
        }

        if (!InModel)
        {
            // On a layout the frame goes onto the current layout, with the layout name offered as
            // the default title; the validator returns error text for a blank title and null to
            // accept.
            string layout = LayoutManager.Current.CurrentLayout;
            string? title = Ask.Text(StringTable.StringAt326(),
                StringTable.StringAt328() + layout + StringTable.StringAt329(),
                layout, value => string.IsNullOrWhiteSpace(value) ? StringTable.aSC() : null, StringTable.StringAt330());
            if (title is null)
                return;
            PlaceResult onLayout = SheetLayouts.OnLayout(db, layout, title);
            Report(ed, onLayout);
            if (!onLayout.Ok)
                Ask.Info(StringTable.StringAt326(), onLayout.Report);
            return;
        }

        // In model space the command keeps placing frames until the user cancels a point, a corner
        // or the title prompt.
        while (true)
        {
            PromptPointResult p;
            PromptPointResult q;
            using (PaletteHiding())
            {
                PromptPointOptions popts = new PromptPointOptions(StringTable.StringAt331());
                popts.AllowNone = true;
                p = ed.GetPoint(popts);
                if (p.Status != PromptStatus.OK)
                    break;
                q = ed.GetCorner(StringTable.StringAt332(), p.Value);
                if (q.Status != PromptStatus.OK)
                    break;
            }

            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            // Picked points are in UCS and are turned into world coordinates before anything else
            // uses them.
            Point3d wa = p.Value.TransformBy(ucs);
            Point3d wb = q.Value.TransformBy(ucs);
            double view = ViewAngle(ed);
            // The points are turned into sheet axes by the view angle, so the fit is judged as the
            // frame will sit on screen; the world points wa and wb are still what PlaceInModel
            // receives.
            Point3d lp = SheetFrameBlock.ToSheetAxes(wa, view);
            Point3d lq = SheetFrameBlock.ToSheetAxes(wb, view);
            double mm = SheetHost.GetUnitsPerMm(db);
            SheetFit? fit = SheetFrameBlock.Fit(db, lp, lq, mm, out string why);
            // When no format fits, the reason is shown and the loop asks for new corners.
            if (fit is null)
                Ask.Info(StringTable.StringAt326(), why);
            else
            {
                CultureInfo culture = CultureInfo.GetCultureInfo(StringTable.StringAt333());
                // The hint shows the picked size in millimetres: with 2 units per millimetre and
                // sheet-axis X values 0 and 840, the width reads 420.
                string formatHint = StringTable.StringAt334() +
                                    (Math.Abs(lp.X - lq.X) / mm).ToString(StringTable.StringAt335(), culture) + StringTable.StringAt336() +
                                    (Math.Abs(lp.Y - lq.Y) / mm).ToString(StringTable.StringAt335(), culture) + StringTable.StringAt337() +
                                    fit.Format.Name + StringTable.StringAt338();
                string? title = Ask.Text(StringTable.StringAt326(), formatHint,
                    StringTable.StringAt23(), value => string.IsNullOrWhiteSpace(value) ? StringTable.aSC() : null, StringTable.StringAt330());
                if (title is null)
                    break;
                // A failed placement is reported by a notice and the loop goes on; Report writes
                // to the command line only on success.
                PlaceResult placed = SheetFrameBlock.PlaceInModel(db, wa, wb, title, view);
                Report(ed, placed);
                if (!placed.Ok)
                    Ask.Info(StringTable.StringAt326(), placed.Report);
            }
        }
    }

    /// <summary>Угол поворота текущего вида; 0, если вид не прочитан.</summary>
    static double ViewAngle(Editor ed)
    {
        try
        {
            // The view record is disposed right after its direction and twist are read.
            using (ViewTableRecord view = ed.GetCurrentView())
                return SheetFrameBlock.ViewAngle(view.ViewDirection, view.ViewTwist);
        }
        catch
        {
            // Any failure to read the view gives 0, so placement goes ahead without rotation.
            return 0d;
        }
    }

    static void Report(Editor ed, PlaceResult result)
    {
        // Failed results return at once; callers show their own notice for them.
        if (!result.Ok)
            return;
        Sprawl(Doc.Database);
        ed.WriteMessage(StringTable.StringAt339() + result.Report + StringTable.StringAt56());
    }

    /// <summary>Обновляет ведомость листов, если она уже есть в чертеже.</summary>
    static void Sprawl(Database db)
    {
        try
        {
            // The list is only refreshed when one already exists; this path never creates one.
            if (SheetList.Exists(db, null))
                SheetList.Put(db, SheetsArrangement(db));
        }
        catch (Exception ex)
        {
            // Errors are reported and swallowed, so a failed refresh does not fail the command
            // that made the change.
            SheetHost.ReportError(StringTable.StringAt340(), ex);
        }
    }

    /// <summary>Ссылочные документы для ведомости — из чертежа.</summary>
    static List<(string, string)> SheetsArrangement(Database db) =>
        [..SheetHost.GetReferences(db).Select(entry => (entry.Key, entry.Value))];

    static void LayoutFromModel()
    {
        Document doc = Doc;
        Database db = doc.Database;
        Editor ed = doc.Editor;
        // A layout can only be built from a region picked in model space.
        if (!InModel)
        {
            Ask.Info(StringTable.StringAt341(), StringTable.StringAt342());
            return;
        }
        if (!SheetFrameBlock.Ensure(db))
        {
            Ask.Info(StringTable.StringAt341(), StringTable.StringAt327());
            return;
        }

        PromptPointResult p;
        PromptPointResult q;
        using (PaletteHiding())
        {
            PromptPointOptions popts = new PromptPointOptions(StringTable.StringAt343());
            popts.AllowNone = true;
            p = ed.GetPoint(popts);
            if (p.Status != PromptStatus.OK)
                return;
            q = ed.GetCorner(StringTable.StringAt332(), p.Value);
            if (q.Status != PromptStatus.OK)
                return;
        }
        Matrix3d ucs = ed.CurrentUserCoordinateSystem;
        Point3d wa = p.Value.TransformBy(ucs);
        Point3d wb = q.Value.TransformBy(ucs);
        double view = ViewAngle(ed);
        Point3d lp = SheetFrameBlock.ToSheetAxes(wa, view);
        Point3d lq = SheetFrameBlock.ToSheetAxes(wb, view);
        // The window starts at the drawing's current scale denominator rounded to a whole number,
        // for example 99.6 becomes 100.
        int initScale = (int)Math.Round(SheetHost.Denominator(db, SheetHost.GetUnitsPerMm(db)));
        LayoutSheetWindow win = new LayoutSheetWindow(SheetLayouts.Scales, initScale,
            scale => SheetFrameBlock.Fit(db, lp, lq, SheetHost.UnitsFor(db, scale), out _) is { } f
                ? StringTable.CachedString503() + f.Format.Name
                : null,
            scale =>
            {
                // Gives the window the reason a scale does not fit, or the empty string when Fit
                // gives none.
                SheetFrameBlock.Fit(db, lp, lq, SheetHost.UnitsFor(db, scale), out string why);
                return why ?? StringTable.StringAt23();
            },
            StringTable.StringAt23());
        if (Ask.ShowModal(win) != true)
            return;
        // The layout is built from the world points at the scale chosen in the window, with the
        // same view angle used for the fit.
        PlaceResult made = SheetLayouts.FromModel(db, wa, wb, win.SheetTitle,
            SheetHost.UnitsFor(db, win.Scale), view);
        if (!made.Ok)
        {
            Ask.Info(StringTable.StringAt341(), made.Report);
            return;
        }

        Sprawl(db);
        ed.WriteMessage(StringTable.StringAt339() + made.Report + StringTable.StringAt56());
        try
        {
            // Switching to the new layout is the last step; if it fails the error is reported, but
            // the layout has already been made and the sheet list refreshed.
            LayoutManager.Current.CurrentLayout = made.Layout;
        }
        catch (Exception ex)
        {
            SheetHost.ReportError(StringTable.StringAt344(), ex);
        }
    }

    /// <summary>
    /// Открыть (перезаполнить) штампы всех найденных листов и записать
    /// общие поля в карточку проекта, если она есть.
    /// </summary>
    static void EditSheets()
    {
        Document doc = Doc;
        Database db = doc.Database;
        Editor ed = doc.Editor;
        // Old frames are converted first, so frames converted here are included in the Scan below.
        Heal(db, ed);
        SheetDrawing.Prepare(db);
        List<FoundFrame> all = SheetDrawing.Scan(db);
        if (all.Count == 0)
        {
            Ask.Info(StringTable.StringAt345(), StringTable.StringAt346());
            return;
        }
        List<SheetFrame> frames = all.Select(found => found.Frame).ToList();

        // Общие поля — значения найденных штампов, дополненные карточкой.
        (StampData defaults, string provenance) = Prefill(db, frames);

        // The project-card button is wired only when both an editor delegate and a card exist;
        // after the editor runs, Prefill is run again so the window gets freshly merged values.
        Func<(StampData, string)>? loadProject = null;
        var project = SheetHost.EditCardOf;
        if (project is not null && SheetHost.GetCard(db) is not null)
            loadProject = () =>
            {
                // Сбой редактора карточки не мешает окну листов.
                try { project(db); } catch (Exception ex) { SheetHost.ReportError(StringTable.aSc(), ex); }
                return Prefill(db, frames);
            };
        var win = new SheetsWindow(defaults, SheetStamps.Order(frames), provenance, loadProject);
        if (Ask.ShowModal(win) != true)
            return;
        // Write returns how many stamps it rewrote, which the closing message shows next to the
        // sheet count from the window.
        int rewritten = SheetDrawing.Write(db, all, win.Sheets, win.Data);
        bool card = SheetHost.GetCard(db) is not null;
        // The card is written only if the drawing already had one; no new card is created here.
        if (card)
            SheetHost.SetCard(db, StampFields.ToDict(win.Data));
        Sprawl(db);
        ed.Regen();
        Ask.Info(StringTable.StringAt345(),
            StringTable.StringAt347() + win.Sheets.Count + StringTable.StringAt348() + rewritten + StringTable.StringAt196() +
            (card ? StringTable.StringAt349() : StringTable.StringAt23()));
    }

    /// <summary>Перевод старых рамок чертежа в свои — с согласия пользователя.</summary>
    static void Heal(Database db, Editor ed)
    {
        // With no old frames the user is not asked anything.
        int innumerable = SheetFrameBlock.CountOld(db);
        if (innumerable == 0)
            return;
        if (!Obvovio.Ui.Ask.Confirm(StringTable.StringAt345(),
                StringTable.StringAt350() + innumerable + StringTable.StringAt351() +
                StringTable.StringAt352(),
                StringTable.StringAt353(), StringTable.StringAt354()))
            return;
        (int toFrame, int toGroup) = SheetFrameBlock.ConvertOld(db);
        ed.WriteMessage(StringTable.StringAt355() + toFrame +
                        (toGroup > 0 ? StringTable.StringAt356() + toGroup + StringTable.StringAt357() : StringTable.StringAt23()) +
                        StringTable.StringAt56());
        if (toGroup > 0)
            Ask.Info(StringTable.StringAt345(),
                StringTable.StringAt358() + toFrame + StringTable.StringAt359() + toGroup + StringTable.StringAt360());
    }

    /// <summary>
    /// Предзаполнение окна листов: значения штампов, объединённые с карточкой
    /// проекта, и пояснение, откуда взяты поля.
    /// </summary>
    static (StampData Defaults, string Provenance) Prefill(Database db, List<SheetFrame> frames)
    {
        // Stamp values from all frames are the base; the card, if present, is merged on top of
        // them.
        StampData defaults = SheetStamps.Read(frames);
        int inModel = frames.Count(frame => frame.InModel);
        string head = StringTable.StringAt361() + frames.Count;
        // The model and layout breakdown appears only when some frames are on layouts; with all
        // frames in model space, or none found, the tail is empty.
        string tail = inModel >= frames.Count
            ? StringTable.StringAt23()
            : StringTable.StringAt362() + inModel + StringTable.StringAt363() + (frames.Count - inModel) + StringTable.StringAt364();
        string provenance = head + tail + StringTable.StringAt196();
        Dictionary<string, string>? ledger = SheetHost.GetCard(db);
        if (ledger is null)
            return (defaults, provenance + StringTable.StringAt365());
        // kept and carried are lists of field names from the merge, listed in the provenance text
        // only when they are not empty.
        StampData data = StampFields.Merge(StampFields.FromDict(ledger), defaults, out List<string> kept, out List<string> carried);
        string keptPart = kept.Count > 0 ? StringTable.StringAt367() + String.Join(StringTable.StringAt216(), kept) : StringTable.StringAt23();
        string carriedPart = carried.Count > 0 ? StringTable.StringAt368() + String.Join(StringTable.StringAt216(), carried) + StringTable.StringAt369() : StringTable.StringAt23();
        return (data, provenance + StringTable.StringAt366() + keptPart + StringTable.StringAt196() + carriedPart);
    }

    /// <summary>
    /// Запись ведомости листов; при отказе пользователь получает причину.
    /// </summary>
    static void WriteSheetList()
    {
        Database db = Doc.Database;
        // Without frames there is nothing to list, so the user is told and nothing is written.
        if (SheetDrawing.Scan(db).Count == 0)
        {
            Obvovio.Ui.Ask.Info(StringTable.StringAt370(), StringTable.StringAt371());
            return;
        }
        var result = SheetList.Put(db, SheetsArrangement(db));
        // A non-empty Why means the list was refused; the reason is shown and no summary is
        // written.
        if (result.Why.Length > 0)
        {
            Obvovio.Ui.Ask.Info(StringTable.StringAt370(), StringTable.StringAt372() + result.Why + StringTable.StringAt196());
            return;
        }
        Editor ed = Doc.Editor;
        // Each extra part of the summary appears only when its count is non-zero, or above one for
        // columns.
        ed.WriteMessage(
            (StringTable.StringAt373() + result.Sheets) +
            (result.References + result.Attached > 0 ? StringTable.CachedString374() + result.References + StringTable.CachedString375() + result.Attached : StringTable.StringAt23()) +
            (result.Columns > 1 ? StringTable.CachedString376() + result.Columns + StringTable.CachedString377() : StringTable.StringAt23()) +
            (result.Notes > 0 ? StringTable.CachedString378() + result.Notes + StringTable.CachedString379() : StringTable.StringAt23()) +
            StringTable.CachedString380());
        // The list has already been written when Fits is false; the notice only tells the user.
        if (!result.Fits)
            Obvovio.Ui.Ask.Info(StringTable.StringAt370(), StringTable.CachedString381());
    }

    /// <summary>
    /// Экспорт листов в PDF. Если выбранный файл занят, пользователь может
    /// повторить попытку или отказаться.
    /// </summary>
    static void ExportPdf()
    {
        Document doc = Doc;
        Database db = doc.Database;
        if (SheetDrawing.Scan(db).Count == 0)
        {
            Ask.Info(StringTable.CachedString382(), StringTable.StringAt371());
            return;
        }
        // An unsaved drawing gives an empty path; its stem is then empty and the fallback file
        // name is used.
        string drawing = db.Filename ?? StringTable.StringAt23();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = StringTable.CachedString382(),
            Filter = StringTable.CachedString383(),
            AddExtension = true,
            DefaultExt = StringTable.CachedString384(),
            OverwritePrompt = true,
            FileName = (Path.GetFileNameWithoutExtension(drawing)) is { Length: > 0 } stem
                ? stem + StringTable.CachedString384()
                : StringTable.CachedString385() + StringTable.CachedString384()
        };
        try
        {
            // The dialog starts in the drawing's folder only if that folder exists; a path that
            // cannot be parsed leaves the default.
            string dir = Path.GetDirectoryName(drawing) ?? StringTable.StringAt23();
            if (dir.Length > 0 && Directory.Exists(dir))
                dialog.InitialDirectory = dir;
        }
        catch { /* недопустимый путь чертежа — без начальной папки */ }
        if (dialog.ShowDialog() != true)
            return;
        // Busy is checked again after each retry; choice 0 retries, and any other answer ends the
        // command without exporting.
        while (PdfCrop.Busy(dialog.FileName))
        {
            if (Ask.Choice(StringTable.CachedString382(),
                    StringTable.CachedString386() + dialog.FileName + StringTable.CachedString387(),
                    [StringTable.CachedString388(), StringTable.CachedString389()]) != 0)
                return;
        }
        SheetPdf.Result res = SheetPdf.Export(doc, dialog.FileName, true);
        // A non-empty Error means the export failed; the message is shown and the open offer is
        // skipped.
        if (res.Error.Length > 0)
        {
            Ask.Info(StringTable.CachedString382(), res.Error);
            return;
        }
        // Choosing 0 opens the file through the shell; a failure to open is ignored, since the PDF
        // is already written.
        if (Ask.Choice(StringTable.CachedString382(), StringTable.CachedString390() + res.Pages.Count + StringTable.CachedString391() + dialog.FileName,
                [StringTable.CachedString392(), StringTable.CachedString393()]) == 0)
        {
            try
            {
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }

    /// <summary>Имя листа, восстановленное из штампа; если его нет —
    /// догадка по атрибутам блока.</summary>
    static string TitleFromStamp(Database db, ObjectId id, List<KeyValuePair<string, string>> attrs)
    {
        string block = StringTable.StringAt23();
        // A failure to read the stamp is reported, and the title is then guessed from the block's
        // attributes, as it is when the stamp gives an empty title.
        try { block = SheetFrameBlock.TitleFromStamp(db, id); }
        catch (Exception ex) { SheetHost.ReportError(StringTable.CachedString394(), ex); }
        return block.Length > 0 ? block : SheetFrameBlock.GuessTitle(attrs);
    }

    static void ReplaceFrame()
    {
        Document doc = Doc;
        Database db = doc.Database;
        Editor ed = doc.Editor;
        // Picks that are not block references are rejected with the message below; Enter ends the
        // command.
        var opts = new PromptEntityOptions(StringTable.CachedString395()) { AllowNone = true };
        opts.SetRejectMessage(StringTable.CachedString396());
        opts.AddAllowedClass(typeof(BlockReference), false);
        // The loop lets the user replace several frames in one run; only a cancelled pick or title
        // prompt ends it.
        while (true)
        {
            PromptEntityResult pick;
            using (PaletteHiding())
                pick = ed.GetEntity(opts);
            if (pick.Status != PromptStatus.OK)
                return;
            // Блок выбора собирается ДО диалога: транзакция не должна
            // жить, пока окно открыто.
            string block;
            List<KeyValuePair<string, string>> attrs;
            // An open-close transaction is used only to read the block name and attribute values;
            // a null attribute text is stored as empty.
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var refer = (BlockReference)tr.GetObject(pick.ObjectId, OpenMode.ForRead);
                block = SheetDrawing.BlockName(tr, refer);
                attrs = [];
                foreach (ObjectId id in refer.AttributeCollection)
                    if (tr.GetObject(id, OpenMode.ForRead) is AttributeReference attr)
                        attrs.Add(new KeyValuePair<string, string>(attr.Tag, attr.TextString ?? StringTable.StringAt23()));
                tr.Commit();
            }

            // Frames that already use this program's block are refused, and the user may pick
            // again.
            if (SheetFrameBlock.IsOwn(block))
            {
                Ask.Info(StringTable.CachedString397(), StringTable.CachedString398());
                continue;
            }
            // The suggested name comes from the stamp, or a guess from the attributes read above.
            string title = TitleFromStamp(db, pick.ObjectId, attrs);
            string? name = Ask.Text(StringTable.CachedString397(),
                StringTable.CachedString399() + block +
                StringTable.CachedString400() + block + StringTable.CachedString401() +
                StringTable.CachedString402(),
                title, value => string.IsNullOrWhiteSpace(value) ? StringTable.aSC() : null, StringTable.CachedString403());
            if (name is null)
                return;
            // A failed replacement shows its report and returns to picking; a successful one
            // refreshes the sheet list and writes to the command line.
            PlaceResult done = SheetFrameBlock.Replace(db, pick.ObjectId, name);
            if (!done.Ok)
            {
                Ask.Info(StringTable.CachedString397(), done.Report);
                continue;
            }
            Sprawl(db);
            ed.WriteMessage(StringTable.StringAt339() + done.Report + StringTable.StringAt56());
        }
    }

    /// <summary>Показывает спрятанную палитру снова.</summary>
    sealed class PaletteRestorer : IDisposable
    {
        /// <summary>
        /// The palette hidden by PaletteHiding, the only one this restorer shows again.
        /// </summary>
        readonly PaletteSet _ps;

        public PaletteRestorer(PaletteSet palette)
        {
            _ps = palette;
        }

        /// <summary>
        /// Each call sets Visible back to true; exceptions are swallowed so disposing never throws
        /// out of a using block.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _ps.Visible = true;
            }
            catch
            {
            }
        }
    }
}
