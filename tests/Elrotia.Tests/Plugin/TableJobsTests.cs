using System.Globalization;
using System.Text.RegularExpressions;
using Elrotia.Domain.Calculators;
using Elrotia.Tests.Domain;

namespace Elrotia.Tests.Plugin;

/// <summary>
/// Calculation outputs drawn into the drawing, run behind the licence check on the two-panel
/// project: each command twice (the first placement answered with a point), then the saved drawing.
/// </summary>
public class TableJobsTests
{
    private static PluginRun Twice(string command, string? drawing = null)
    {
        var project = DomainProject.TwoPanels();
        project.Supply = DomainProject.TransformerSupply();
        var file = PluginRun.Project(project);
        return PluginRun.Run([command, "0,0", command, "0,0"],
            new Dictionary<string, string> { ["ELROTIA_INPUT"] = file, ["EL_PLAN_PANEL"] = "ЩР2" }, drawing);
    }

    /// <summary>
    /// ЩР1 of the two-panel project with a third panel, ЩР3 (sockets 2 kW on L2, 18 m), fed by ЩР1's
    /// group 4 (35 m): the command twice, the first run's placements answered with points.
    /// </summary>
    private static PluginRun ThreePanels(string command, int points)
    {
        var project = DomainProject.TwoPanels();
        var sockets = DomainProject.Receiver(5, "Розетки", 2, 1, 0.95, Elrotia.Domain.Models.ProtectionLoadKind.NoMotor);
        var group = DomainProject.Group(31, 1, Elrotia.Domain.Models.PhaseLeg.L2, 18, sockets);
        var feed = DomainProject.Group(14, 4, Elrotia.Domain.Models.PhaseLeg.All, 35);
        var third = new Elrotia.Domain.Models.Panel { Id = 3, Name = "ЩР3", SupplyGroupId = 14, Groups = { group } };
        project.Panels[0].Groups.Add(feed);
        project.Panels.Add(third);
        project.Receivers.Add(sockets);
        (feed.Panel, feed.PanelId, group.Panel, group.PanelId) = (project.Panels[0], 1, third, 3);
        (sockets.Panel, sockets.PanelId, sockets.PanelGroup, sockets.PanelGroupId) = (third, 3, group, 31);
        return PluginRun.Run(new[] { command }.Concat(Enumerable.Repeat("0,0", points)).Append(command),
            new Dictionary<string, string> { ["ELROTIA_INPUT"] = PluginRun.Project(project), ["EL_PLAN_PANEL"] = "ЩР1" });
    }

    private static int Count(string saved, string type) => Regex.Matches(saved, $@"^\w+\t{type}\t", RegexOptions.Multiline).Count;

    /// <summary>The table's cell texts, row by row (cells are written escaped, with height and colour after the text).</summary>
    private static string Cells(string saved) => string.Join("\n", Regex.Matches(saved, @"\tcells=([^\t\n]*)").SelectMany(m =>
        m.Groups[1].Value.Split('|').Select(c => c.Split(':', 5)).GroupBy(c => c[0]).Select(row => string.Join(" | ",
            row.Select(c => Uri.UnescapeDataString(Uri.UnescapeDataString(c[4]).Split(',')[0]))))));

    /// <summary>A table kept as one group; the second run replaced the first.</summary>
    private static string OneGroupedTable(PluginRun run)
    {
        Assert.True(Count(run.Saved, "Table") == 1 && Count(run.Saved, "Group") == 1, run.Output);
        return Cells(run.Saved);
    }

    [Fact]
    public void LoadTableDemo_DrawsTheDemoStatementEachRun()
    {
        var run = Twice("EL_LOADTABLEDEMO");
        Assert.Equal(2, Count(run.Saved, "Table"));
        Assert.Contains("Станок токарный | 4 | 1,90 | 0,70 | 0,80", Cells(run.Saved));
    }

    [Fact]
    public void LoadTable_RtmStatementOfThePanel()
    {
        var run = Twice("EL_LOADTABLE");
        var cells = OneGroupedTable(run);
        Assert.Contains("\nСветильники | 1 |", cells);
        Assert.Contains("\nНасос | 1 |", cells);
        Assert.Matches(@"Pр 7[.,]60 кВт, Iр 12[.,]59 А", run.Output);  // the lamps 23 % out of balance count three times

        // A re-run replaces the table although its layer is locked.
        var locked = run.Saved.Replace("IsLocked=0\tIsPlottable=1\tLineWeight=ByLineWeightDefault\tDescription=\tName=EL_НАГРУЗКИ", "IsLocked=1\tIsPlottable=1\tLineWeight=ByLineWeightDefault\tDescription=\tName=EL_НАГРУЗКИ");
        var again = PluginRun.Run(["EL_LOADTABLE"], new Dictionary<string, string> { ["ELROTIA_INPUT"] = PluginRun.Project(), ["EL_PLAN_PANEL"] = "ЩР2" }, locked);
        Assert.True(locked != run.Saved && !again.Output.Contains("error"), again.Output);
        OneGroupedTable(again);
    }

    [Fact]
    public void LoadTableObject_AllReceiversByTheLinearMethod()
    {
        var run = Twice("EL_LOADTABLE_OBJECT");
        var cells = OneGroupedTable(run);
        foreach (var name in new[] { "Двигатель", "Нагреватель", "Светильники", "Насос" })
            Assert.Contains($"\n{name} | 1 |", cells);
        Assert.Matches(@"Pр 22[.,]20 кВт", run.Output);
    }

    [Fact]
    public void CableNeed_PanelTableReplaced()
    {
        var rows = OneGroupedTable(Twice("EL_CABLE_NEED")).Split('\n');
        Assert.Contains("ЩР2", rows[0]);
        // A row a section chosen by the calculation (the section prints through its hidden format), by section:
        // the pump's 5 cores of 1.5 mm², the lamps' 3 cores of 2.5 mm²; one column a mark.
        Assert.EndsWith("| ВВГнг", rows[2]);
        Assert.Equal(["5z_44z_33", "3z_44z_33"], rows[3..5].Select(r => r.Split(" | ")[0]));
    }

    [Fact]
    public void CableJournal_RowPerGroupWithItsCable()
    {
        // Cores, section and length print through hidden formats: one cable of 3 cores (single-phase lamps,
        // 25 m) and of 5 cores (pump, 15 m); the 0 of the length's format takes the length.
        var rows = OneGroupedTable(Twice("EL_CABLE_JOURNAL")).Split('\n');
        Assert.Matches(@"^ЩР2\S*1 \|.* \| ВВГнг \| 1z_4973z_44z_33z_118 \| s_5257 \|", rows[2]);
        Assert.Matches(@"^ЩР2\S*2 \|.* \| ВВГнг \| 1z_4975z_44z_33z_118 \| s_5157 \|", rows[3]);
    }

    [Fact]
    public void KzTable_RowPerGroupOfThePanel()
    {
        var run = Twice("EL_KZTABLE");
        var rows = OneGroupedTable(run).Split('\n');
        // The footnote's GOST 28249 values at ЩР2's bus under their labels: peak current √2·1.227 kA·1.00,
        // thermal impulse 1.227²·(0.05 + Ta) and Ta in ms.
        Assert.Contains("Iп = √2·Iк(3)·Куд — 1.74 кА, тепловой импульс Bк = (Iп/2)²·(0,05 + Ta) — 0.0757 кА²·с при Kуд 1.00 и Ta = 0.29 ms;", run.Saved);
        Assert.Contains("ЩР2", rows[0]);
        Assert.StartsWith("1 | №1 C6 | ВВГнг 3×2,5 |", rows[2]);
        Assert.StartsWith("2 | №2 C16 | ВВГнг 5×1,5 |", rows[3]);
    }

    [Fact]
    public void KzNet_BreakingCapacityAtEachBusAndGroupChecks()
    {
        var rows = OneGroupedTable(Twice("EL_KZ_NET")).Split('\n');
        // 630 kVA, uk 5.5 %: Ik″ ≈ 16.5 kA at ЩР1; ЩР2 behind 40 m of the 4 mm² cable chosen for the feeding group.
        Assert.Contains(rows, r => r.StartsWith("   ЩР1 |") && Regex.IsMatch(r, @"\| Icn ≥ 20[.,]0 кА \(Ik″\)$"));
        Assert.Contains(rows, r => r.StartsWith("      ЩР2 |") && Regex.IsMatch(r, @"\| Icn ≥ 1[.,]5 кА \(Ik″\)$"));
        Assert.Equal(4, rows.Count(r => r.TrimStart().StartsWith("Группа ") && r.Contains("| ✓ Icn = ")));
    }

    [Fact]
    public void KzCalc_ElementsOfEachPointOfThePanel()
    {
        var rows = OneGroupedTable(Twice("EL_KZ_CALC")).Split('\n');
        Assert.Equal(3, rows.Count(r => r.StartsWith("Трансформатор | ТМГ-630/10 Д/Ун-11")));   // the bus and two group ends
        Assert.Equal(3, rows.Count(r => r.StartsWith("Гр.3 ЩР1→ЩР2 | Cu 4 мм², L = 40 м;")));
        Assert.Contains(rows, r => r.StartsWith("Гр.1 | Cu 2,5 мм², L = 25 м;"));   // sections chosen by the calculation
        Assert.Contains(rows, r => r.StartsWith("Гр.2 | Cu 1,5 мм², L = 15 м;"));
    }

    [Fact]
    public void ProtocolTable_HoldsTheGroupCurrents()
    {
        var run = Twice("EL_PROTOCOL_TABLE");
        var cells = OneGroupedTable(run);
        var project = DomainProject.TwoPanels();
        var loads = new HierarchicalLoads(project.Panels, project.Receivers, project.CalculationMethod);
        var ip = loads.Group(project.Panels[0].Groups[0]).CurrentA.ToString("0.#", CultureInfo.GetCultureInfo("ru-RU"));
        Assert.Contains($"ЩР1 гр.1 | Iр ≤ Iдоп кабеля ВВГнг 6 мм² | Iр = {ip} А", cells);
        Assert.Contains("перезаписан", run.Output);
    }

    [Fact]
    public void Spec_CountsThePanels()
    {
        var cells = OneGroupedTable(Twice("EL_SPEC"));
        Assert.Matches(@"ЩР1, ЩР2 \| 1\w*Щит распределительный \|[^|]*\|[^|]*\|[^|]*\| шт \| 2", cells);
    }

    /// <summary>
    /// The single-line scheme of ЩР1 kept as one group: breaker ratings in the breaker blocks' attributes,
    /// cable marks (type, cores, section through the hidden number format: 6 mm² prints s_567) and
    /// lengths on the lines, loads and lengths in its table.
    /// </summary>
    [Fact]
    public void Scheme_PanelWithItsCalculationReplaced()
    {
        var run = ThreePanels("EL_SCHEME", 1);
        var rows = OneGroupedTable(run).Split('\n');
        Assert.EndsWith("| 11,00 | 6,00 | 5,20 | 2,00", rows[1]);
        Assert.EndsWith("| 30,0 | 20,0 | 40,0 | 35,0", rows[8]);
        Assert.Equal(["25А", "10А", "25А", "20А"], Regex.Matches(run.Saved, @"\tAttributeReference\t\w+\tTag=13\t[^\n]*?\tTextString=([^\t]*)").Select(m => m.Groups[1].Value));
        foreach (var mark in new[] { "1s_537ВВГнгs_46s_3822s_567", "2s_537ВВГнгs_46s_3822s_527", "3s_537ВВГнгs_46s_3822s_547", "4s_537ВВГнгs_46s_3822s_537", "s_382435,0s_1845" })
            Assert.Contains("\tContents=" + mark + "\t", run.Saved);
        // ЩР2's incoming cable, from the group of ЩР1 that feeds it.
        Assert.Matches(@"\tTag=12\t[^\n]*?\tTextString=ВВГнг 5x4 — 40,0 м, ЩР1, ВВГ гр\.3\t", Twice("EL_SCHEME").Saved);
    }

    /// <summary>The sheet of ЩР1 in the console: scheme, load table, cable need and journal, each its own group, all replaced by the second run.</summary>
    [Fact]
    public void Sheet_SchemeAndSchedulesReplaced()
    {
        var run = ThreePanels("EL_SHEET", 4);
        Assert.True(Count(run.Saved, "Table") == 4 && Count(run.Saved, "Group") == 4, run.Output);
        var cells = Cells(run.Saved);
        Assert.Contains("| 11,00 | 6,00 | 5,20 | 2,00", cells);
        Assert.Contains("\nРозетки | 1 |", cells);
        Assert.Contains("Pр 24.20 кВт, Iр 40.72 А. Обновлено.", run.Output);
    }

    [Fact]
    public void TraySpec_PartsOfATrayInTheDrawing()
    {
        // A 12 m tray line carrying the tray XData (regapp from the string table, size code, elevation).
        var empty = PluginRun.Run([]).Saved;
        var tray = empty.Replace("\titems=11\n", "\titems=11,90\n").Replace("Name=*Model_Space\tents=", "Name=*Model_Space\tents=91")
            + "90\tRegAppTableRecord\t6\tName=s_6164\n"
            + "91\tLine\t13\tStartPoint=0,0,0\tEndPoint=12000,0,0\tLayer=0\txdata=1001:s:s_6164|1000:s:GTS 3050.100.70|1040:d:3\n";
        var cells = OneGroupedTable(Twice("EL_TRAY_SPEC", tray));
        Assert.Matches(@"GTS 3050\.100\.70 \|  \| м \| 12 \|", cells);
    }
}
