using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Elrotia.Domain.Models;
using Elrotia.Tests.Domain;

namespace Elrotia.Tests.Plugin;

/// <summary>Receivers and panels on the plan, labels, selection, properties, behind the licence check.</summary>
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

    /// <summary>The floors of a drawing as FloorStore keeps them: JSON in an Xrecord of the named object dictionary.</summary>
    private static List<Floor> Floors(string path, List<Floor>? write = null)
    {
        using var db = new Database(write != null, true);
        if (write == null) db.ReadDwgFile(path, FileShare.Read, true, null);
        using var tr = db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        if (write == null) return JsonSerializer.Deserialize<List<Floor>>((string)((Xrecord)tr.GetObject(nod.GetAt("OBVOVIO_FLOORS"), OpenMode.ForRead)).Data.AsArray()[0].Value)!;
        var x = new Xrecord { Data = new ResultBuffer(new TypedValue(1, JsonSerializer.Serialize(write))) };
        nod.SetAt("OBVOVIO_FLOORS", x); tr.AddNewlyCreatedDBObject(x, true); tr.Commit();
        db.SaveAs(path, DwgVersion.Current);
        return write;
    }

    [Fact]
    public void FloorEditTakesTheScriptsAnswersForTheFloorAtThePointOrForgetsIt()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("elrotia-floors-").FullName, "floors.dwg");
        Floors(path, [new() { Id = 1, Name = "1 этаж", MaxX = 10000, MaxY = 10000 },
            new() { Id = 2, Name = "Копия", MasterId = 1, MinX = 20000, MaxX = 30000, MaxY = 10000 },
            new() { Id = 3, Name = "Кровля", MinX = 40000, MaxX = 50000, MaxY = 10000 }]);
        var run = PluginRun.Run(["EL_FLOOR_EDIT", "5000,5000", "", "2 этаж", "+3.300", "3,2",
            "EL_FLOOR_EDIT", "25000,5000", "Нет", "", "Да", "EL_FLOOR_EDIT", "45000,5000", "Да",
            "EL_FLOOR_EDIT", "70000,0", "EL_FLOOR_EDIT", "5000,5000", "", "", "", "0,5", "EL_FLOOR_EDIT", "5000,5000", "", "", "", "1"], drawing: File.ReadAllText(path));
        File.WriteAllText(path, run.Saved);
        Assert.Equal(["2 этаж|3.3|1|False", "Копия|0|3|True"], Floors(path).Select(f => FormattableString.Invariant($"{f.Name}|{f.LevelM}|{f.CeilingHeightM}|{f.Rooms}")));
        Assert.Contains("В этой точке нет этажа.", run.Output);
        Assert.Contains("Высота помещений — от 1 до 30 м", run.Output); // 0,5 is refused, 1 m is taken
        // The frames are redrawn: the new name, the copy naming it as its master, none for the forgotten floor.
        string[] Captions(string dwg) => Ents(dwg, "MText").Where(l => l.Contains("Layer=OBVOVIO_ЭТАЖИ")).Select(l => Regex.Match(l, "Contents=([^\t]*)").Groups[1].Value).ToArray();
        Assert.Equal(Floors(path).Select(f => f.FrameCaption(f.MasterId == 1 ? "2 этаж" : null)), Captions(run.Saved));
        var gone = PluginRun.Run(["EL_FLOOR_EDIT", "5000,5000", "Да", "EL_FLOOR_EDIT", "25000,5000", "Да"], drawing: run.Saved);
        Assert.Empty(Captions(gone.Saved)); // the last floor's frame goes with it
    }
}
