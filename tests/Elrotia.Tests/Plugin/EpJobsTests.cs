using System.Text.RegularExpressions;
using Elrotia.Tests.Domain;

namespace Elrotia.Tests.Plugin;

/// <summary>Receivers and panels on the plan, labels, selection, properties (issue 10), behind the licence check.</summary>
public class EpJobsTests
{
    /// <summary>What a string-table accessor of the plug-in returns (texts, env names and XData apps are its tokens).</summary>
    private static string S(string accessor) => (string)typeof(Elrotia.AcadPlugin.ElrotiaPlugin).Assembly
        .GetType("Resources.StringTable")!.GetMethod(accessor)!.Invoke(null, null)!;

    /// <summary>TwoPanels with three lamps; the plan snapshot reads it from the variable the code names.</summary>
    private static PluginRun Plan(IEnumerable<string> script, string? drawing = null, Dictionary<string, string>? env = null)
    {
        var project = DomainProject.TwoPanels();
        project.Receivers.Single(r => r.Id == 3).Quantity = 3;
        env ??= new();
        env[S("oR")] = PluginRun.Project(project);
        return PluginRun.Run(script, env, drawing);
    }

    private static string[] Ents(string dwg, string type) =>
        dwg.Split('\n').Where(l => l.Split('\t') is [_, var t, "13", ..] && t == type).ToArray();

    [Fact]
    public void RowPlacesLinkedLabelledSymbolsThatShowAndCheckFind()
    {
        var run = Plan(["EL_EP_ROW", "EL_EP_ROW", "EL_EP_SHOW", "EL_EP_CHECK"]);
        var symbols = Ents(run.Saved, "BlockReference").Where(l => l.Contains("xdata=1001:s:" + S("nu") + "|")).ToArray();
        Assert.Equal(new[] { "1|1", "2|1", "3|1", "3|2", "3|3", "4|1" },
            symbols.Select(l => Regex.Match(l, @"1071:i:(\d+)\|1071:i:(\d+)")).Select(m => m.Groups[1] + "|" + m.Groups[2]));
        Assert.Equal(symbols.Select(l => l.Split('\t')[0]), Ents(run.Saved, "MLeader") // every symbol labelled
            .Select(l => Regex.Match(l, "xdata=1001:s:" + S("oz") + @"\|1005:s:(\w+)").Groups[1].Value).Distinct().Order());
        Assert.Contains(S("RowNothingToPlace"), run.Output);
        Assert.Contains(S("ShowCountPrefix") + "6", run.Output);
        Assert.Contains("Линий 6 из 6", run.Output.Split("Command: EL_EP_CHECK")[1]);
    }

    [Fact]
    public void RowAtStartsTheRowAtThePoint()
    {
        var run = Plan(["EL_EP_ROWAT", "5000,3000"]);
        Assert.Contains("Position=5000,3000,0", Ents(run.Saved, "BlockReference")[0]);
        Assert.Equal(6, Ents(run.Saved, "BlockReference").Length);
    }

    [Fact]
    public void LabelToggleSwitchesThePlanLayerAndSelectionFindsPositionAndGroup()
    {
        var placed = Plan(["EL_EP_ROW"]).Saved;
        var lamp = Ents(placed, "BlockReference").First(l => l.Contains("1071:i:3|")).Split('\t')[0];
        var run = Plan(["EL_LBL_TOGGLE", "EL_SEL_POS", lamp, "EL_SEL_GROUP"], placed);
        Assert.Matches("IsOff=1\t.*Name=" + S("PlanLayerName") + "$", run.Saved.Split('\n').Single(l => l.EndsWith("Name=" + S("PlanLayerName"))));
        var said = run.Output.Split("Command: EL_SEL_GROUP");
        Assert.Contains(S("Parentheses1") + "3", said[0]);
        Assert.Contains(S("Group") + "1" + S("Parentheses1") + "3", said[1]);
    }

    [Fact]
    public void PropertiesListSetWatchAndPokeThroughTheRegisteredProviders()
    {
        var room = Regex.Replace(PluginRun.Run([]).Saved, "(\n13\tBlockTableRecord\t.*ents=)", "$1A00,")
            + "A00\tPolyline\t13\tClosed=1\tLayer=0\tverts=0,0,0,0,0;4000,0,0,0,0;4000,3000,0,0,0;0,3000,0,0,0\txdata=1001:s:"
            + S("GetString1744") + "|1000:s:Kitchen|1000:s:n1\n";
        var kind = S("GetString1745");
        var run = PluginRun.Run(["EL_PROPS_DUMP", "EL_PROPS_SET", "EL_PROPS_WATCH", "EL_PROPS_POKE"], new Dictionary<string, string>
        {
            [S("GetString1542")] = PluginRun.Project(),
            [S("GetString1949")] = kind + "|" + S("GetString1895") + "|Hall",
            [S("GetString1963")] = kind + "|" + S("GetString1895"),
            [S("GetString1959")] = "group|Наименование|Резерв",
        }, room, "AcadPropertyBridge.PropertyCommands.RegisterPropertyHosts");
        Assert.Contains(kind + S("CachedString500") + "1" + S("GetString1941") + S("GetString1732"), run.Output);
        Assert.Contains(S("GetString1054") + "Hall", run.Output.Split("Command: EL_PROPS_WATCH")[1]); // tests begin behind the licence check
        Assert.Contains("|1000:s:Hall|", run.Saved);
        Assert.Contains(S("GetString1962") + "Наименование" + S("GetString1054") + "Резерв", run.Output);
    }
}
