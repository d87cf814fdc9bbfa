/*
 * Registers the AutoCAD commands and one LISP function for sheet albums: frames, stamps, sheet
 * numbering, the sheet list, PDF export and general data. Each command first checks
 * ElrotiaPlugin.CoreConsole. In the interactive editor it queues an EL:openTab LISP call through
 * OpenPanelTab, and OpenTab then switches the palette and queues the matching command. In the
 * console it does the work at once through SheetDrawing, SheetList, SheetPdf, SheetFrameBlock and
 * GeneralData. Console runs cannot prompt, so they read the project path, PDF target, frame
 * placement and sample mode from environment variables.
 */
namespace Elrotia.AcadPlugin;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadPropertyBridge;
using Obvovio.Acad.Sheets;
using Obvovio.Core.Sheets;
using Elrotia.Domain.Models;
using Elrotia.Domain.Sheets;
using Elrotia.WPF.ViewModels;

/// <summary>
/// Команды листов: штамп, рамка, нумерация и оглавление
/// — поверх ядра <see cref="Obvovio.Core.Sheets"/> и хоста <see cref="Obvovio.Acad.Sheets"/>.
/// </summary>
public class SheetCommands
{
    /// <summary>
    /// Falls back to TechIndicators.Sample() when ELROTIA_SHEET_PROJECT is unset, empty or names a
    /// missing file; the path is used as given, without trimming.
    /// </summary>
    internal static Project LoadActiveProject()
    {
        string path = Environment.GetEnvironmentVariable("ELROTIA_SHEET_PROJECT");

        return !string.IsNullOrEmpty(path) && File.Exists(path)
            ? ProjectService.LoadProject(path)
            : TechIndicators.Sample();
    }

    private static void OpenPanelTab(string tab)
    {
        PaletteCommands.InitializeResources();

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // The call is queued, not run inline, so the LISP function executes after the current
        // command ends. The tab text is pasted between quotes as is; the callers in this class
        // pass only fixed literals. With no active document nothing is sent.
        document?.SendStringToExecute("(EL:openTab \"" + tab + "\")\n", true, false, true);
    }
    /// <summary>
    /// <c>(EL:openTab "tab")</c>, посылаемый UI-ветками команд листов: открывает в палитре страницу
    /// «Документы» и запускает зарегистрированную <see cref="Obvovio.Acad.SheetCommands.Start"/> команду,
    /// которая делает работу вкладки ("sheets" — листы и штампы, "sheet" — рамка, EL_* — общие данные,
    /// примечания, ТЭП, примечания листа). В консоли палитры нет — ничего не делает.
    /// </summary>
    [LispFunction("EL:openTab")]
    public ResultBuffer OpenTab(ResultBuffer args)
    {
        // Takes the first string among the LISP arguments and skips non-string values; no
        // arguments at all gives "", which falls to the null branch below.
        string tab = args?.AsArray().Select(value => value.Value as string).FirstOrDefault(value => value != null) ?? "";
        string command = tab switch
        {
            "sheets" => Resources.StringTable.StringAt316(),
            "sheet" => Resources.StringTable.StringAt314(),
            "EL_GENERAL_DATA" => Resources.StringTable.StringAt320(),
            "EL_NOTES" => Resources.StringTable.StringAt321(),
            "EL_TEP" => Resources.StringTable.StringAt322(),
            "EL_SHEET_NOTES" => Resources.StringTable.StringAt323(),
            _ => null,
        };
        // Returns nil to LISP in the console or for an unknown tab, leaving the palette untouched.
        if (ElrotiaPlugin.CoreConsole || command == null) return null;
        ObvovioPalette.ShowTab(ObvovioTab.Docs);
        // The trailing space acts as Enter, so the command name from the string table runs once
        // the palette page is shown.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
            .SendStringToExecute(command + " ", true, false, true);
        // 5005 is the LISP text type code, so the caller gets back the tab name as a string.
        return new ResultBuffer(new TypedValue(5005, tab));
    }

    /// <summary>
    /// Альбом: в консоли — состав, штампы и оглавление; иначе — вкладка панели.
    /// </summary>
    [CommandMethod("EL_SHEETS", CommandFlags.Modal)]
    public void Sheets()
    {
        Autodesk.AutoCAD.ApplicationServices.Document document =
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        if (ElrotiaPlugin.CoreConsole)
        {
            // Report both prints the album and writes stamps and the table of contents into the
            // drawing.
            Report(document);
        }
        else
        {
            OpenPanelTab("sheets");
        }
    }

    /// <summary>Ведомость листов с общими примечаниями; вне консоли — вкладка панели.</summary>
    [CommandMethod("EL_SHEET_LIST", CommandFlags.Modal)]
    public void List()
    {
        Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Database database = document.Database;

        if (!ElrotiaPlugin.CoreConsole)
        {
            // In the editor, reassembly is tried only when frames already exist, because &&
            // short-circuits. When it succeeds the palette is not opened; with no frames or a
            // false result the palette tab opens instead.
            if (SheetDrawing.Scan(database).Count > 0 &&
                GeneralData.Reassemble(document, "AUTO"))
            {
                document.Editor.WriteMessage(
                    "Альбома не было — собрал автоматически: левый край, ГРАФ1, ГОСТ, общие данные и примечания, сохранил как DXF.");

                return;
            }

            OpenPanelTab("sheets");

            return;
        }

        // From here on the code runs only in the console.
        if (SheetDrawing.Scan(database).Count == 0)
        {
            document.Editor.WriteMessage(
                "Рамки ГОСТ 21.110 не найдены (встроенный лист: форма 0, формат A3).");

            return;
        }

        // Read before Put, so the message can say whether the table was there before this run.
        bool existed = SheetList.Exists(database, null);

        // The notes are built as project facts → suggested general notes → resolved note
        // references, then placed with the table.
        SheetList.Result result = SheetList.Put(
            database,
            SheetHooks.ResolveNoteReferences(GeneralNotes.Suggest(GeneralNotes.Facts(LoadActiveProject()))));

        // A non-empty Why replaces the whole summary. Otherwise Fits picks between the "note fits
        // the column" and "needs its own sheet" wording.
        document.Editor.WriteMessage(result.Why.Length > 0
            ? "Нумерация не выполнена: " + result.Why + "\n"
            : "Листов " + result.Sheets + "; присоединил " + result.Attached
              + (existed ? " (таблица уже была)" : "")
              + " надписей" + " на листе " + result.SheetMm + " мм, таблица "
              + result.Columns + " столбцов."
              + (result.Fits
                  ? " Общее примечание заняло графу"
                  : " Общее примечание не влезло — заведите для него отдельный лист")
              + " — " + result.Notes + "\n");
    }

    /// <summary>
    /// Выгрузка альбома в PDF; путь берётся из среды.
    /// </summary>
    [CommandMethod("EL_SHEETS_PDF", CommandFlags.Modal)]
    public void Pdf()
    {
        Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        if (!ElrotiaPlugin.CoreConsole)
        {
            OpenPanelTab("sheets");

            return;
        }

        Editor editor = document.Editor;

        if (SheetDrawing.Scan(document.Database).Count == 0)
        {
            editor.WriteMessage("Альбома нет — в чертеже нет рамок ГОСТ.\n");

            return;
        }

        // An unset variable becomes "". A blank or whitespace-only path then makes the command
        // return without any message.
        string defaultPath = Environment.GetEnvironmentVariable("ELROTIA_SHEET_OUT")
            ?? "";

        if (defaultPath.Trim().Length == 0)
        {
            return;
        }

        SheetPdf.Result result = SheetPdf.Export(document, defaultPath, false);

        // The invariant culture and the "0.#" format print sizes with a dot and at most one
        // decimal, e.g. 297 → "297" and 420.5 → "420.5".
        CultureInfo inv = CultureInfo.InvariantCulture;

        // An error text replaces "записан", but the page count, the cropped count and the page
        // list below are still printed.
        editor.WriteMessage("PDF: "
            + (result.Error.Length > 0 ? result.Error : "записан")
            + "; листов в один файл: " + result.Pages.Count
            + "; пересняты крупнее (иначе фон был бы обрезан принтером): " + result.Cropped);

        foreach (SheetPdf.Page page in result.Pages)
        {
            editor.WriteMessage(
                "\n  " + page.Title + " — " + page.WidthMm.ToString("0.#", inv) + "×"
                + page.HeightMm.ToString("0.#", inv) + " мм → " + page.Media);
        }

        editor.WriteMessage("\n");
    }

    /// <summary>
    /// Рамка листа в пространстве модели по координатам из среды; при удаче — перенумерация.
    /// </summary>
    [CommandMethod("EL_SHEET_FRAME", CommandFlags.Modal)]
    public void Frame()
    {
        Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        if (!ElrotiaPlugin.CoreConsole)
        {
            OpenPanelTab("sheet");

            return;
        }

        Database database = document.Database;

        // Куда класть рамку — из среды, команда внутренняя:
        // ELROTIA_SHEET_AT = "x1;y1;x2;y2|имя-формата".
        string[] place = (Environment.GetEnvironmentVariable("ELROTIA_SHEET_AT")
            ?? "").Split('|');

        // Each part is parsed with the invariant culture, and unparsable parts become NaN. For
        // example, "0;0;420;297|A3" gives at = [0, 0, 420, 297] and format "A3". An empty variable
        // gives at = [NaN] and fails the check below.
        double[] at = place[0].Split(';').Select(v => double.TryParse(v, NumberStyles.Float | NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToArray();

        // Only the first four values are checked; any extra values are ignored.
        if (at.Length < 4 || at.Take(4).Any(double.IsNaN))
        {
            document.Editor.WriteMessage("Координаты рамки не заданы (ELROTIA_SHEET_AT = \"x1;y1;x2;y2|имя-формата\").\n");

            return;
        }

        // Ensure returns true when it had to build the block and false when the block was already
        // present.
        document.Editor.WriteMessage("Блок рамки: " + (SheetFrameBlock.Ensure(database) ? "собран.\n" : "на месте.\n"));

        // The two corners get Z = 0. With no "|" part the format defaults to "A3x3"; a trailing
        // "|" passes an empty name.
        PlaceResult frame = SheetFrameBlock.PlaceInModel(database, new Point3d(at[0], at[1], 0), new Point3d(at[2], at[3], 0),
            place.Length > 1 ? place[1] : "A3x3");

        if (frame.Ok)
        {
            // Renumbering runs only after a successful placement, and its returned list is
            // discarded here.
            Renumber(database);
        }

        document.Editor.WriteMessage("Рамка листа: " + frame.Report + "\n");
    }

    /// <summary>
    /// Перенумерация листов с данными штампа: при проверке вхолостую — образец,
    /// иначе — поля активного проекта, дополненные штампами чертежа.
    /// </summary>
    private static List<SheetEntry> Renumber(Database database)
    {
        // Stays null in the console unless sample mode is on, and also in the editor when there is
        // no active project; Renumber then receives null.
        StampData carried = null;

        // Sample mode applies only in the console and only when the variable is exactly "1".
        if (ElrotiaPlugin.CoreConsole &&
            Environment.GetEnvironmentVariable("ELROTIA_SHEET_SAMPLE") == "1")
        {
            // Проверка вхолостую: образец типового оформления.
            carried = new StampData
            {
                Object            = "ПС 35/10 и ВЛ 10 кВ, ул. Примерная, г. Энск",
                Code              = "1104-2/09-ВЛ-ПС/ОВ-ИИ",
                Stage             = "Р",
                Organization      = "ООО «Пример»",
                Date              = "03.2026",
                ChiefEngineer     = "(закрыто)",
                Designer          = "Иванов И.И.",
                Checker           = "",
                NormController    = "Петров П.П.",
                Approver          = "",
            };
        }
        else if (!ElrotiaPlugin.CoreConsole)
        {
            // Поля штампа проекта, дополненные тем, что уже есть в чертеже.
            MainViewModel vm = PaletteCommands.CurrentVm;

            // "== true" covers both a missing view model and a model without an active project.
            if (vm?.HasActiveProject == true)
            {
                // Prepare runs before Scan, the same order Report uses.
                SheetDrawing.Prepare(database);

                // Project stamp fields and the stamps already read from the drawing frames are
                // combined by Merge. Both out results are discarded.
                carried = StampFields.Merge(vm.StampFields(),
                    SheetStamps.Read(SheetDrawing.Scan(database)
                        .Select(found => found.Frame).ToList()),
                        out _, out _);
            }
        }

        return SheetDrawing.Renumber(database, carried);
    }

    /// <summary>Печать состава альбома, запись штампов и оглавления.</summary>
    private static void Report(Autodesk.AutoCAD.ApplicationServices.Document document)
    {
        Editor editor = document.Editor;

        Database database = document.Database;
        SheetDrawing.Prepare(database);

        var found = SheetDrawing.Scan(database);
        var frames = found.Select(found => found.Frame).ToList();
        // Order yields entries with Number, Frame and Title; the listing below prints them in this
        // order.
        var order = SheetStamps.Order(frames);
        StampData carried = SheetStamps.Read(frames);

        // The object count is the number of distinct stamp suffixes. The signature count counts
        // the non-empty of five roles, e.g. only Designer and NormController filled → 2.
        editor.WriteMessage(string.Format(
            "Состав альбома: {0} листов; разных объектов в штампах {1} (линии связки входят в альбом — "
            + "у них свой ТУ, и части штампа должны совпасть с самим ТУ).\n"
            + "Последняя заполненная строка чертежа:\n"
            + "  шифр «{2}», стадия «{3}», дата «{4}»\n"
            + "  объект подставлен: {5}, организация подставлена: {6}\n"
            + "  подписей заполнено: {7}",
            frames.Count,
            order.Select(entry => SheetStamps.Suffix(entry.Frame.Document)).Distinct().Count(),
            carried.Code, carried.Stage, carried.Date,
            carried.Object.Length > 0,
            carried.Organization.Length > 0,
            new[] { carried.ChiefEngineer, carried.Designer, carried.Checker,
                    carried.NormController, carried.Approver }.Count(name => name.Length > 0)));

        foreach (SheetEntry entry in order)
        {
            editor.WriteMessage(string.Format(
                "  {0} лист {1}: «{2}» {3}  {4}\n",
                SheetStamps.Suffix(entry.Frame.Document),
                entry.Number,
                entry.Frame.Get(SheetStamps.Labels.Code),
                entry.Frame.Format,
                entry.Title));
        }

        // Writes using the frames and order scanned before the write; the result is the number of
        // stamps written.
        int stamps = SheetDrawing.Write(database, found, order, carried);

        // Rescans after the write, so the table-of-contents count and the date come from what
        // actually ended up in the drawing.
        List<SheetFrame> confirmed = SheetDrawing.Scan(database).Select(found => found.Frame).ToList();

        editor.WriteMessage(string.Format(
            "Вписано: штампов у листов {0}. В оглавлении листов "
            + "{1}; дата в штампах {2}.\n",
            stamps,
            confirmed.Count,
            SheetStamps.Read(confirmed).Date));
    }

    /// <summary>
    /// В консоли собирает общие данные и примечания по проекту (<see cref="GeneralData.RunQuiet"/>);
    /// иначе открывает вкладку панели.
    /// </summary>
    [CommandMethod("EL_GENERAL_DATA", CommandFlags.Modal)]
    public void GeneralDataCmd()
    {
        // All four general-data commands go through RunSheetCommand. The command name doubles as
        // the tab key that OpenTab maps to a command.
        RunSheetCommand("EL_GENERAL_DATA");
    }

    /// <summary>То же, что <see cref="GeneralDataCmd"/>, для команды «Развернуть примечания».</summary>
    [CommandMethod("EL_NOTES", CommandFlags.Modal)]
    public void Notes()
    {
        RunSheetCommand("EL_NOTES");
    }

    /// <summary>То же, что <see cref="GeneralDataCmd"/>, для ТЭП.</summary>
    [CommandMethod("EL_TEP", CommandFlags.Modal)]
    public void Tep()
    {
        RunSheetCommand("EL_TEP");
    }

    /// <summary>То же, что <see cref="GeneralDataCmd"/>, для примечаний листа.</summary>
    [CommandMethod("EL_SHEET_NOTES", CommandFlags.Modal)]
    public void SheetNotesCmd()
    {
        RunSheetCommand("EL_SHEET_NOTES");
    }

    private static void RunSheetCommand(string command)
    {
        Document document =
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        if (!ElrotiaPlugin.CoreConsole)
        {
            // Only the editor uses the name. In the console all four commands run the same
            // RunQuiet call.
            OpenPanelTab(command);

            return;
        }

        try
        {
            (string general, string notes) result = GeneralData.RunQuiet(document, "AUTO");
            // Regenerates the view so the entities added by the assembly show up.
            document.Editor.Regen();

            document.Editor.WriteMessage(
                "Собрал по проекту: общих данных " + result.general.Replace('\n', ' ') +
                "; примечаний — " + result.notes + ".\n");
        }
        catch (System.Exception error)
        {
            // Any exception is caught, and only its message is printed; the command itself ends
            // normally.
            document.Editor.WriteMessage(
                "Не собрал — " + error.Message + "\n");
        }
    }
}
