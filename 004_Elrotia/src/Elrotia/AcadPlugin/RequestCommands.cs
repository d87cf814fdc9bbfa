/*
 * Runs one plugin command described by a JSON request file and reports the outcome to a reply file
 * next to it. EL_RUN reads the path, deserializes an AcadRequest, sets each Env entry as a process
 * environment variable, and dispatches Command to one of five command classes. Variables such as
 * ELROTIA_INPUT and EL_PLAN_PANEL, which ProjectService reads, can be passed this way. Afterwards
 * the previous values are restored, and "ok" or "ERR: " plus the message is written to the request
 * path with ".reply" appended.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Elrotia.AcadPlugin;

/// <summary>Запуск команды по файлу-запросу (.json): имя команды и переменные среды
/// на время её выполнения; результат записывается в файл .reply рядом с запросом.</summary>
public class RequestCommands
{
    public sealed class AcadRequest
    {
        public string Command { get; set; } = "";
        public Dictionary<string, string> Env { get; set; } = new();
    }

    [CommandMethod("EL_RUN")]
    public void Run()
    {
        var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        var res = ed.GetString(new PromptStringOptions("\nПуть к файлу команды (.json): ") { AllowSpaces = true });
        if (res.Status != PromptStatus.OK) return;
        // Surrounding whitespace and double quotes are removed, so a pasted quoted path works.
        var path = res.StringResult.Trim().Trim('"');
        var replyFile = "";
        AcadRequest? req = null;
        // Keys are compared ignoring case, so Env entries that differ only in case save the
        // pre-command value just once.
        var savedEnv = new Dictionary<string, string?>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            req = System.Text.Json.JsonSerializer.Deserialize<AcadRequest>(System.IO.File.ReadAllText(path))
                  ?? throw new System.InvalidOperationException("пустой запрос");

            // переменные среды — на время команды, затем восстанавливаем прежние значения
            foreach (var kv in req.Env)
            {
                // Only the first value seen is saved, so restoring brings back the value from
                // before the command; a null saved value means the variable was unset, and
                // restoring with null removes it again.
                if (!savedEnv.ContainsKey(kv.Key)) savedEnv[kv.Key] = System.Environment.GetEnvironmentVariable(kv.Key);
                System.Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            }
            switch (req.Command)
            {
                case "EL_SHEET": new SchemeCommands().Sheet(); break;
                case "EL_SCHEME": new SchemeCommands().Scheme(); break;
                case "EL_LOAD_TABLE": new LoadTableCommands().LoadTable(); break;
                case "EL_PLAN": new EpPlanCommands().Row(); break;
                case "EL_CABLE_TABLE": new CableCalcTableCommands().CableCalc(); break;
                // An unknown command name throws and ends up in the reply as an error.
                default: throw new System.InvalidOperationException("неизвестная команда: " + req.Command);
            }
            ed.Regen();
            replyFile = "ok";
        }
        catch (System.Exception ex)
        {
            // Any failure, including an unreadable file or invalid JSON, becomes "ERR: " plus the
            // exception message in the reply.
            replyFile = "ERR: " + ex.Message;
            ed.WriteMessage($"\nСхема Электрик: команда не выполнена — {ex.Message}\n");
        }
        finally
        {
            // When deserialization failed, no variables were changed, so there is nothing to
            // restore.
            if (req is not null)
            {
                foreach (var kv in savedEnv) System.Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            }
        }

        // файл-ответ (докладывает процессу-клиенту)
        try { System.IO.File.WriteAllText(path + ".reply", replyFile); }
        catch { /* клиент мог уже не ждать */ }
    }
}
