using System.Diagnostics;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.Json;
using Elrotia.Tests.Domain;

namespace Elrotia.Tests.Plugin;

/// <summary>The plug-in's start, the project stored in the drawing, batch requests and the licence.</summary>
public class ProjectJobsTests
{
    private static readonly string Bin = AppContext.BaseDirectory;

    /// <summary>The plug-in in 004's own output folder, as the README's start loads it (same configuration as the tests).</summary>
    private static readonly string Plugin = Path.GetFullPath(Path.Combine(Bin, "../../../../../004_Elrotia/bin",
        new DirectoryInfo(Bin).Parent!.Name, new DirectoryInfo(Bin).Name, "Elrotia.dll"));


    /// <summary>The host exe itself, as a user starts it: NETLOAD (so Initialize and the licence check run), then the lines.</summary>
    private static string Started(IDictionary<string, string> env, params string[] lines)
    {
        var dir = Directory.CreateTempSubdirectory("elrotia-host-").FullName;
        var scr = Path.Combine(dir, "run.scr");
        File.WriteAllLines(scr, lines.Prepend("NETLOAD " + Plugin));
        var psi = new ProcessStartInfo(Path.Combine(Bin, OperatingSystem.IsWindows() ? "accoreconsole.exe" : "accoreconsole"), ["/s", scr])
        { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir, Environment = { ["HOME"] = dir } };
        foreach (var (k, v) in env) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEnd();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException(); }
        return output.Result + error;
    }

    [Fact]
    public void NetloadRegistersEveryCommandMethodAndPrintsTheLicenceState()
    {
        using var pe = new PEReader(File.OpenRead(Plugin));
        var md = pe.GetMetadataReader();
        int commands = md.CustomAttributes.Select(md.GetCustomAttribute).Count(a => a.Parent.Kind == HandleKind.MethodDefinition
            && a.Constructor.Kind == HandleKind.MemberReference && md.GetMemberReference((MemberReferenceHandle)a.Constructor).Parent is { Kind: HandleKind.TypeReference } t
            && md.GetString(md.GetTypeReference((TypeReferenceHandle)t).Name) == "CommandMethodAttribute");

        var request = PluginRun.Write("r.json", """{"Command":"EL_LOAD_TABLE","Env":{"EL_PLAN_PANEL":"ЩР1"}}""");
        var output = Started(new Dictionary<string, string> { ["CIRCUIT_PROJECT"] = PluginRun.Project() },
            "EL_PROJECT_EMBED", "EL_RUN", request, "0,0");

        Assert.True(commands > 100);
        Assert.Contains($"\n{commands} commands registered from Elrotia.dll.", output);
        Assert.Matches(@"\nElrotia [\d.]+: .+\nВвод лицензии — EL_LICENSE\.", output);
        Assert.DoesNotContain("Initialize of", output);
        Assert.Contains("EL_PROJECT_EMBED ✓", output);            // the embedded project read back through the palette's view model
        Assert.Equal("ok", File.ReadAllText(request + ".reply"));   // no package assembly missing beside the plug-in
        Assert.Contains("«ЩР1»", output);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LicenceCodeEndsRefusedAndFeedbackIsANopInTheConsole(bool server)
    {
        LicenseServerStandIn? stand = null;
        if (server) try { stand = LicenseServerStandIn.Start(8741); } catch (System.Net.HttpListenerException) { /* one already runs there */ }
        using var _ = stand;

        var output = Started(new Dictionary<string, string> { ["ELROTIA_LICENSE_CODE"] = "ABCD-EFGH-2345-6789" }, "EL_LICENSE", "EL_FEEDBACK");

        Assert.Matches(@"\nLicense Required=True, State=(?!Valid|NotRequired)\w+, Allowed=False, \S.*\.", output);
        Assert.DoesNotContain("; error", output);
    }

    [Fact]
    public void EmbeddedProjectOutlivesSaveAsAndFeedsCommandsWithoutElrotiaInput()
    {
        var embed = PluginRun.Run(["EL_PROJECT_EMBED"], new Dictionary<string, string> { ["CIRCUIT_PROJECT"] = PluginRun.Project() });
        Assert.Contains("EL_PROJECT_EMBED ✓", embed.Output);
        Assert.Contains("OBVOVIO_PROJECT", embed.Saved);

        var reopened = PluginRun.Run(["EL_PROJECT_INFO", "EL_CABLE_NEED", "0,0"], drawing: embed.Saved);

        Assert.Contains("EL_PROJECT_INFO ✓ โปรเจ็กต์ฝัง: Тест — แผง 2, จุดรับ 4, ขนาด", reopened.Output);
        var need = reopened.Output[reopened.Output.IndexOf("Command: EL_CABLE_NEED", StringComparison.Ordinal)..];
        Assert.DoesNotContain("INPUT.json", need);
        Assert.Contains("ЩР1", need);
    }

    [Fact]
    public void RunRequestSetsItsVariablesRunsItsTargetAndReplies()
    {
        var project = PluginRun.Project();
        var table = PluginRun.Write("t.json", """{"Title":"Кабели","Rows":[{"Line":"Гр.1","PowerKw":11,"Cos":0.85,"CurrentA":19.7,"Cable":"ВВГнг 5x4"}]}""");
        var snapshot = (string)typeof(Elrotia.AcadPlugin.ElrotiaPlugin).Assembly.GetType("Resources.StringTable")!.GetMethod("oR")!.Invoke(null, null)!;
        string Request(string command, string key, string value) =>
            PluginRun.Write(command + ".json", JsonSerializer.Serialize(new { Command = command, Env = new Dictionary<string, string> { [key] = value } }));
        string[] requests = [Request("EL_CABLE_TABLE", "ELROTIA_CABLECALC", table), Request("EL_PLAN", snapshot, project),
                             Request("EL_LOAD_TABLE", "ELROTIA_INPUT", project), Request("EL_NONE", "X", "1")];

        var run = PluginRun.Run(requests.SelectMany(r => new[] { "EL_RUN", r, "0,0" }));
        var replies = requests.Select(r => File.ReadAllText(r + ".reply")).ToArray();

        Assert.Equal(["ok", "ok"], replies[..2]);
        Assert.Contains("Таблица «Кабели»: строк 1.", run.Output);
        Assert.Contains("ВВГнг 5x4", run.Saved);
        Assert.All(["Двигатель", "Нагреватель", "Светильники", "Насос"], r => Assert.Contains("|1000:s:" + r, run.Saved)); // the plan's symbols
        Assert.DoesNotContain("неизвестная", replies[2]);
        Assert.Equal("ERR: неизвестная команда: EL_NONE", replies[3]);

        // A variable the host already had is given back after the request, not deleted.
        var again = PluginRun.Run(["EL_RUN", requests[0], "0,0", "EL_CABLECALC", "0,0"], new Dictionary<string, string> { ["ELROTIA_CABLECALC"] = table });
        Assert.DoesNotContain("нет файла таблицы", again.Output);
    }
}
