using System.Diagnostics;

namespace Elrotia.Tests.Plugin;

/// <summary>
/// Runs plug-in commands the way the core console does: the host stand-in in a child process named
/// like the core console (tests/HostRunner), on a drawing and files the test makes, without
/// Initialize. What it printed and the drawing it saved come back.
/// </summary>
public sealed record PluginRun(string Output, string Saved, string Folder)
{
    public static PluginRun Run(IEnumerable<string> script, IDictionary<string, string>? env = null,
        string? drawing = null, params string[] startup)
    {
        var dir = Directory.CreateTempSubdirectory("elrotia-").FullName;
        var saved = Path.Combine(dir, "out.dwg");
        var scr = Path.Combine(dir, "run.scr");
        File.WriteAllLines(scr, script.Append("_.SAVEAS " + saved));
        var dwg = "-";
        if (drawing != null) File.WriteAllText(dwg = Path.Combine(dir, "in.dwg"), drawing);
        var bin = AppContext.BaseDirectory;
        var psi = new ProcessStartInfo(Path.Combine(bin, OperatingSystem.IsWindows() ? "accoreconsole-testrunner.exe" : "accoreconsole-testrunner"))
        { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
        foreach (var a in new[] { dwg, Path.Combine(bin, "Elrotia.dll"), scr }.Concat(startup)) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = dir;
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException(output.Result); }
        return new PluginRun(output.Result + error.Result, File.Exists(saved) ? File.ReadAllText(saved) : "", dir);
    }

    /// <summary>A project file for ELROTIA_INPUT and the like: the given project, else the two-panel one.</summary>
    public static string Project(Elrotia.Domain.Models.Project? project = null) =>
        Write("p.project.json", Elrotia.Data.Serialization.ProjectSerializer.SaveToString(project ?? Elrotia.Tests.Domain.DomainProject.TwoPanels()));

    /// <summary>A file of the test's own in the run's folder, e.g. a project for ELROTIA_INPUT.</summary>
    public static string Write(string name, string text)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("elrotia-in-").FullName, name);
        File.WriteAllText(path, text);
        return path;
    }
}
