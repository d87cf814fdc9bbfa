/*
 * Gets a cable calculation table into a drawing by one of two routes. The table is first written
 * as JSON to a temp folder, and its path is passed in the ELROTIA_CABLECALC environment variable.
 * When the target drawing exists, LiveAcad is tried against the already open drawing. If that
 * fails, a script is written and run by accoreconsole, which loads the plugin, runs EL_CABLE_TABLE
 * and saves the result. Inside AutoCAD the host fills the three delegate properties instead, and
 * IsInProcess reports that.
 */
using System.Diagnostics;
using System.Text.Json;
using Elrotia.Domain.Calculators;

namespace Elrotia.WPF;

/// <summary>
/// Связь окон с AutoCAD. Внутри AutoCAD хост задаёт <see cref="InProcessCommand"/> и чтение/запись ТУ;
/// вне его таблица строится в уже открытом чертеже (<see cref="LiveAcad"/>) или через accoreconsole.
/// </summary>
public static class AcadIntegration
{
    /// <summary>
    /// Set by the host only when running inside AutoCAD; until then it stays null and IsInProcess
    /// is false.
    /// </summary>
    public static Action<string>? InProcessCommand { get; set; }
    public static Func<string?>? ReadTechConditions { get; set; }
    public static Action<string>? WriteTechConditions { get; set; }

    public static bool IsInProcess => InProcessCommand != null;
    /// <summary>Последняя таблица добавлена в открытый чертёж, а не в файл.</summary>
    public static bool LastRunLive { get; private set; }

    /// <summary>
    /// Empty when the assembly location has no directory, which makes Plugin a bare file name.
    /// </summary>
    private static string PluginDir => Path.GetDirectoryName(typeof(AcadIntegration).Assembly.Location) ?? "";
    private static string Plugin => Path.Combine(PluginDir, "Elrotia.dll");

    /// <summary>accoreconsole: из ELROTIA_ACCORECONSOLE или из установленного AutoCAD (самая новая версия).</summary>
    public static string? CoreConsole
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("ELROTIA_ACCORECONSOLE");
            if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk");
            if (!Directory.Exists(root)) return null;
            // Folders are sorted by name in descending order, and the first one holding
            // accoreconsole.exe wins, so a folder without the executable is skipped.
            return Directory.GetDirectories(root, "AutoCAD*").OrderByDescending(d => d)
                .Select(d => Path.Combine(d, "accoreconsole.exe")).FirstOrDefault(File.Exists);
        }
    }

    public static bool IsAvailable => CoreConsole != null && File.Exists(Plugin);

    public static string Diagnose() =>
        (CoreConsole is { } c ? "accoreconsole: " + c : "accoreconsole не найден (AutoCAD не установлен или задайте ELROTIA_ACCORECONSOLE)") + "\n" +
        (File.Exists(Plugin) ? "плагин: " + Plugin : "плагин не найден: " + Plugin);

    /// <summary>Таблица расчёта кабелей: в открытый чертёж <paramref name="target"/>, иначе в файл (target или новый чертёж).
    /// Возвращает путь чертежа.</summary>
    public static string GenerateCableCalcTable(CableCalcTable table, string? target)
    {
        // Reset first so a failed or file-based run never keeps the flag from an earlier live run.
        LastRunLive = false;
        var dir = Path.Combine(Path.GetTempPath(), "OBVOVIO");
        Directory.CreateDirectory(dir);
        var json = Path.Combine(dir, $"cablecalc_{DateTime.Now:yyyyMMdd_HHmmss_fff}.json");
        File.WriteAllText(json, JsonSerializer.Serialize(table));
        var env = new Dictionary<string, string> { ["ELROTIA_CABLECALC"] = json };
        if (target != null && File.Exists(target) && LiveAcad.TryRun(target, "EL_CABLE_TABLE", env, dir, Plugin, Plugin))
        {
            LastRunLive = true;
            return target;
        }
        // With no target the table goes to a new timestamped drawing in the temp folder; with a
        // target the result is saved to that path.
        var output = target ?? Path.Combine(dir, $"cablecalc_{DateTime.Now:yyyyMMdd_HHmmss}.dwg");
        var script = Path.ChangeExtension(json, ".scr");
        // The blank line accepts the default at the SAVEAS format prompt before the quoted path is
        // given.
        File.WriteAllLines(script, new[] { "NETLOAD \"" + Plugin + "\"", "EL_CABLE_TABLE", "_.SAVEAS", "", "\"" + output + "\"", "Y" });
        var psi = new ProcessStartInfo(CoreConsole ?? throw new InvalidOperationException(Diagnose()))
        { UseShellExecute = false, CreateNoWindow = true };
        if (target != null && File.Exists(target)) { psi.ArgumentList.Add("/i"); psi.ArgumentList.Add(target); }
        psi.ArgumentList.Add("/s"); psi.ArgumentList.Add(script);
        psi.Environment["ELROTIA_CABLECALC"] = json;
        using var p = Process.Start(psi)!;
        // Waits at most two minutes; on timeout the process is killed, failures to kill are
        // ignored, and a TimeoutException is thrown.
        if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } throw new TimeoutException("accoreconsole не завершился за 2 минуты"); }
        // A clean exit is not taken as success: the saved drawing must exist at the output path.
        if (!File.Exists(output)) throw new InvalidOperationException("accoreconsole не создал чертёж: " + output);
        return output;
    }

    public static void OpenInAcad(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
