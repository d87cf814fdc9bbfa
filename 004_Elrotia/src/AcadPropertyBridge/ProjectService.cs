/*
 * Loads a project file, recalculates it, and decides which project file and which panel the
 * drawing commands work with. LoadProject deserializes the file and passes the result to
 * CalculateProject, which prepares the calculation context, fills in missing receiver categories,
 * runs the panel calculation, reports each stage error to the log and the active editor, and then
 * applies voltage drop. ExportDiagramToTemp picks the project file by priority: the ELROTIA_INPUT
 * variable, then the palette's file, then JSON stored in the active drawing, copied to a temp
 * file. FindActivePanel chooses a panel by exact name, falling back to the first one.
 */
using Autodesk.AutoCAD.EditorInput;
using Elrotia.AcadPlugin;
using Elrotia.Data;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;
using Elrotia.Data.Serialization;
using Elrotia.WPF;
using System.Linq;

namespace AcadPropertyBridge;

/// <summary>Загрузка и пересчёт проекта, выбор файла проекта и панели плана.</summary>
internal static class ProjectService
{
    /// <summary>Загрузить проект из файла и пересчитать его.</summary>
    public static Project LoadProject(string path) => CalculateProject(ProjectSerializer.Load(path));

    /// <summary>Пересчёт проекта: категории приёмников, расчёт панелей и потери напряжения.</summary>
    public static Project CalculateProject(Project project)
    {
        // Reads CableMarkStore.Shared only so that it is accessed before the calculation runs; the
        // value itself is discarded.
        _ = CableMarkStore.Shared;
        CalcContext.Of(project).Apply();
        foreach (var receiver in project.Receivers)
        {
            // Only receivers with no category object and a positive CategoryId are resolved from
            // the catalog; an id of zero or less leaves the category null.
            if (receiver.Category is null && receiver.CategoryId > 0)
                receiver.Category = Catalogs.ById(receiver.CategoryId);
        }
        // Only the Calc part of the result is used here; the panels and receivers passed in are
        // the project's own lists.
        var calc = RtmProjectCalculator.Recalculate(project.Panels, project.Receivers, true, project.Supply,
            project.CalculationMethod).Calc;
        // A null Calc skips error reporting, but voltage drop is still applied and the project is
        // still returned.
        if (calc is not null)
        {
            foreach (var (stage, error) in calc.Errors)
                ReportCalcError(stage, error);
        }
        // Voltage drop runs after the panel calculation, and the method returns the same project
        // instance it was given, now updated.
        VoltageDropFromTp.Apply(project.Panels, project.Supply);
        return project;
    }

    private static void ReportCalcError(string stage, System.Exception ex)
    {
        // The error is logged before the document check, so it is recorded even when no drawing is
        // open.
        Dbg.Error("calc.error." + stage, ex);
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        doc.Editor.WriteMessage(
            $"\nСхема Электрик: ошибка расчёта «{stage}»: {ex.Message}. Журнал: {Dbg.ErrorLogPath}\n");
    }

    /// <summary>Панель плана: по имени из EL_PLAN_PANEL или палитры, иначе первая.</summary>
    public static Panel? FindActivePanel(Project p)
    {
        var hint = System.Environment.GetEnvironmentVariable("EL_PLAN_PANEL");
        // The environment variable wins over the palette's current panel name; an empty or
        // whitespace-only value counts as absent.
        if (string.IsNullOrWhiteSpace(hint)) hint = PaletteCommands.CurrentPanelName;
        // подсказка — только точное совпадение имени
        var byName = string.IsNullOrWhiteSpace(hint)
            ? null
            : p.Panels.FirstOrDefault(pn => pn.Name == hint!);
        // Null is returned only when the project has no panels; a hint that matches no name
        // silently falls back to the first panel.
        return byName ?? p.Panels.FirstOrDefault();
    }

    /// <returns>Путь к файлу проекта или null.</returns>
    public static string? ExportDiagramToTemp(Editor ed)
    {
        // ELROTIA_INPUT is used only when it names an existing file; otherwise the search moves on
        // without a message.
        var explicitPath = System.Environment.GetEnvironmentVariable("ELROTIA_INPUT");
        if (!string.IsNullOrWhiteSpace(explicitPath) && System.IO.File.Exists(explicitPath))
            return explicitPath;

        // файл проекта, выбранный в палитре
        var def = PaletteCommands.ExportProjectFile();
        if (def is not null) return def;

        // проект, сохранённый в чертеже, — во временный файл
        var dbNeeded = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
        if (dbNeeded is not null)
        {
            var json = ProjectStorage.LoadProjectJson(dbNeeded);
            if (json is not null)
            {
                var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Elrotia");
                System.IO.Directory.CreateDirectory(dir);
                // The timestamp has one-second resolution, so two exports within the same second
                // share a name and the later write overwrites the earlier file.
                var picked = System.IO.Path.Combine(dir, $"input_{System.DateTime.Now:yyyyMMdd_HHmmss}.json");
                // UTF8Encoding(false) writes the JSON without a byte-order mark.
                System.IO.File.WriteAllText(picked, json, new System.Text.UTF8Encoding(false));
                return picked;
            }
        }

        // Reached only when none of the three sources produced a file; callers treat the null
        // return as a signal to stop.
        ed.WriteMessage("\nСхема Электрик: файл расчёта INPUT.json не найден — сначала откройте Окно" +
                        " параметров и загрузите/выберите модель.");
        return null;
    }
}
