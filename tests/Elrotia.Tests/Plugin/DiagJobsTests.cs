using Elrotia.Tests.Domain;
using Xunit;

namespace Elrotia.Tests.Plugin;

/// <summary>
/// Diagnostics commands in the core console on drawings that hold what they inspect: a hand-made drawing
/// (two lines, floor 5) and one with receivers placed from a project (EL_EP_ROW) plus a load table.
/// </summary>
public class DiagJobsTests
{
    /// <summary>Empty drawing, two lines in model space, floor 5 stored in NOD OBVOVIO_FLOORS.</summary>
    static readonly string Drawing = string.Join("\n",
        "ACAD-STANDIN-DRAWING 1",
        "HEADER\tInsunits=Millimeters",
        "1\tBlockTable\t0\titems=13,15", "2\tLayerTable\t0\titems=B", "3\tTextStyleTable\t0\titems=F", "4\tDimStyleTable\t0\titems=10",
        "5\tLinetypeTable\t0\titems=D", "6\tRegAppTable\t0\titems=11", "10\tDimStyleTableRecord\t4\tName=Standard", "11\tRegAppTableRecord\t6\tName=ACAD",
        "7\tDBDictionary\t0\tentries=ACAD_GROUP:8|ACAD_LAYOUT:9|ACAD_TABLESTYLE:A|OBVOVIO_FLOORS:20",
        "9\tDBDictionary\t7\tentries=Model:14|Layout1:16", "A\tDBDictionary\t7\tentries=Standard:12", "12\tTableStyle\tA\tName=Standard",
        "14\tLayout\t9\tLayoutName=Model\tBlockTableRecordId=13\tModelType=1", "16\tLayout\t9\tLayoutName=Layout1\tTabOrder=1\tBlockTableRecordId=15",
        "8\tDBDictionary\t7\tentries=",
        "B\tLayerTableRecord\t2\tName=0", "D\tLinetypeTableRecord\t5\tName=ByLayer", "F\tTextStyleTableRecord\t3\tName=Standard",
        "13\tBlockTableRecord\t1\tName=*Model_Space\tLayoutId=14\tents=21,22", "15\tBlockTableRecord\t1\tName=*Paper_Space\tLayoutId=16\tents=",
        "20\tXrecord\t7\tdata=1:s:[{\"Id\"%3A5%2C\"Name\"%3A\"F1\"%2C\"MaxX\"%3A100000%2C\"MaxY\"%3A50000}]",
        "21\tLine\t13\tStartPoint=0,0,0\tEndPoint=1000,0,0\tLayer=0",
        "22\tLine\t13\tStartPoint=0,500,0\tEndPoint=1000,500,0\tLayer=0", "");

    /// <summary>What one command printed: from its "Command: X" line to the next command.</summary>
    static string Seg(string output, string cmd)
    {
        var at = output.IndexOf("Command: " + cmd + "\n", StringComparison.Ordinal);
        Assert.True(at >= 0, cmd + " did not run");
        var end = output.IndexOf("Command: ", at + 9, StringComparison.Ordinal);
        return output[at..(end < 0 ? output.Length : end)];
    }

    static int Count(string text, string what) => text.Split(what).Length - 1;

    [Fact]
    public void Diag_LinesFloorsSheets()
    {
        var run = PluginRun.Run(new[] { "EL_UNDO_A", "EL_UNDO_B", "EL_PLANCOPY_TEST", "T1", "EL_DIAG_TABLES", "EL_DIAG_ROOMS", "EL_OBVOVIO_AFTER", "EL_SHEETS_SCENARIO" },
            new Dictionary<string, string> { ["EL_SHEET_INSERT"] = "50000,0", ["EL_SHEET_PLACE"] = "0,0,40000,28000|План" }, Drawing);
        Assert.Contains("21\tLine\t13\tStartPoint=100,0,0\tEndPoint=1100,0,0", run.Saved);
        Assert.Contains("22\tLine\t13\tStartPoint=100,500,0\tEndPoint=1100,500,0", run.Saved);
        var plan = Seg(run.Output, "EL_PLANCOPY_TEST");
        Assert.Equal(4, Count(plan, "PASS "));
        Assert.Contains("ПРОВЕРКИ ПРОЙДЕНЫ", plan);
        Assert.Contains("Окон метки: 0", Seg(run.Output, "EL_DIAG_TABLES"));
        foreach (var cmd in new[] { "EL_DIAG_TABLES", "EL_DIAG_ROOMS", "EL_OBVOVIO_AFTER" })
            Assert.DoesNotContain("; error", Seg(run.Output, cmd));
        Assert.Contains("Name=EL-SCENARIO-TITLE", run.Saved);
        Assert.Contains("Position=50000,0,0\tBlockTableRecord=", run.Saved);
        // The sheet placed from the model gets the plotter's A2 media, named canonically.
        Assert.Contains("формат A2", Seg(run.Output, "EL_SHEETS_SCENARIO"));
        Assert.Contains("\tCanonicalMediaName=ISO_full_bleed_(594.00_x_420.00_MM)\t", run.Saved);
    }

    [Fact]
    public void Diag_PlacedReceiversAndTables()
    {
        var project = PluginRun.Project();
        var run = PluginRun.Run(new[] { "EL_EP_ROW", "EL_BLOCKDUMP", "EL_LOADTABLEDEMO", "EL_SECTION_CLAIM", "EL_INFO", "EL_QF_STATES", "EL_DIAG_P103",
            "EL_DIAG_P122", "EL_DIAG_P239", "EL_DIAG_P264", "EL_TABLES_DUMP", "EL_DIAG_AUTOROUTE", "", "EL_DIAG_P235" },
            new Dictionary<string, string> { ["s_6232"] = project }, Drawing);
        var o = run.Output;
        var dump = Seg(o, "EL_BLOCKDUMP");
        Assert.Equal(5, Count(dump, "\nREF def="));
        Assert.Contains("ATTR tag=", dump);
        Assert.Contains("DONE", dump);
        Assert.Contains("section:", Seg(o, "EL_SECTION_CLAIM"));
        Assert.Contains("ТАБЛИЦА 7 строк", Seg(o, "EL_INFO"));
        Assert.Equal(7, Count(Seg(o, "EL_QF_STATES"), "задано «"));
        Assert.Equal(7, Count(Seg(o, "EL_QF_STATES"), "\n  ATT 13 "));
        Assert.Equal(10, Count(Seg(o, "EL_DIAG_P103"), "PASS"));
        Assert.Equal(7, Count(Seg(o, "EL_DIAG_P122"), "PASS"));
        Assert.Contains("Result checked=", Seg(o, "EL_DIAG_P264"));
        Assert.Contains("Total TABLE entities: 1", Seg(o, "EL_TABLES_DUMP"));
        foreach (var cmd in new[] { "EL_DIAG_P239", "EL_DIAG_AUTOROUTE", "EL_DIAG_P235" })
            Assert.DoesNotContain("; error", Seg(o, cmd));
        var p235 = Seg(o, "EL_DIAG_P235");
        Assert.Contains("PASS карточка листа пишется в хранилище DWG", p235);
        Assert.Contains("Проверок не пройдено:", p235);
    }
}
