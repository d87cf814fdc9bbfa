/*
 * Runs the drawing-standard, template, text, units and library commands through PluginRun and
 * checks the saved drawing, a written template or library file, or the console output. Dwg builds
 * a small tab-separated drawing of handle, type, owner and fields. Its model space lists every row
 * it creates, so extra rows passed in become model space entities as well.
 */
using Elrotia.Data;

namespace Elrotia.Tests.Plugin;

/// <summary>Drawing standard, template, text restyle, plan units and the drawing library.</summary>
public class StandardJobsTests
{
    /// <summary>A drawing in the stand-in's format: eight 6-unit walls, a text on Standard, and extra rows (handles from 29).</summary>
    private static string Dwg(string units, params string[] extra)
    {
        // Model space handles run from 0x20 for 9 + extra.Length rows: 20 to 27 are the lines, 28
        // is the text, and the extras start at 29.
        var ents = Enumerable.Range(0x20, 9 + extra.Length).Select(i => i.ToString("X"));
        var rows = new List<string> { "ACAD-STANDIN-DRAWING 1", "HEADER\tInsunits=" + units + "\tTextstyle=F",
            "1\tBlockTable\t0\titems=13,14", "2\tLayerTable\t0\titems=B", "3\tTextStyleTable\t0\titems=F", "4\tDimStyleTable\t0\titems=",
            "5\tLinetypeTable\t0\titems=", "6\tRegAppTable\t0\titems=", "7\tDBDictionary\t0\tentries=ACAD_GROUP:8|ACAD_LAYOUT:9|ACAD_TABLESTYLE:A",
            "8\tDBDictionary\t7\tentries=", "9\tDBDictionary\t7\tentries=", "A\tDBDictionary\t7\tentries=", "B\tLayerTableRecord\t2\tName=0",
            "F\tTextStyleTableRecord\t3\tName=Standard", "13\tBlockTableRecord\t1\tName=*Model_Space\tents=" + string.Join(",", ents),
            "14\tBlockTableRecord\t1\tName=P\tents=", "28\tDBText\t13\tTextString=A\tHeight=2.5\tTextStyleId=F" };
        // Each line runs from x = 0 to 6 at heights y = 0 through 7.
        rows.AddRange(Enumerable.Range(0, 8).Select(i => $"{0x20 + i:X}\tLine\t13\tStartPoint=0,{i},0\tEndPoint=6,{i},0"));
        // Extra rows get their handles here. With one extra, its row becomes "29\t" followed by
        // the given text.
        return string.Join("\n", rows.Concat(extra.Select((r, i) => $"{0x29 + i:X}\t{r}"))) + "\n";
    }

    /// <summary>
    /// EL_STANDARD applies the standard to the open drawing and is checked in the saved text.
    /// EL_MAKETEMPLATE writes the template path, and that file is checked instead.
    /// </summary>
    [Theory, InlineData("EL_STANDARD"), InlineData("EL_MAKETEMPLATE")]
    public void Standard_layers_styles_blocks(string command)
    {
        var tpl = Path.Combine(Directory.CreateTempSubdirectory().FullName, "gost.dwt");
        var run = PluginRun.Run([command], new Dictionary<string, string> { ["EL_STANDARD_TEMPLATE_PATH"] = tpl });
        var dwg = command == "EL_STANDARD" ? run.Saved : File.ReadAllText(tpl);
        // The layer table must end up with exactly 15 records.
        Assert.Equal(15, dwg.Split('\n').Count(l => l.Contains("\tLayerTableRecord\t")));
        Assert.Contains("Textsize=250", dwg);
        Assert.Contains("Dimtxt=250", dwg);
        // The trailing tab stops a block name from matching a longer name that begins with it.
        Assert.All(Elrotia.AcadPlugin.DrawingStandard.Blocks, b => Assert.Contains("Name=" + b + "\t", dwg));
    }

    [Fact]
    public void Text_restyle_moves_texts_and_dim_style()
    {
        // The only text in Dwg is on style F, so exactly one text is expected to move.
        var run = PluginRun.Run(["EL_TEXT_RESTYLE"], drawing: Dwg("Millimeters"));
        Assert.Contains("переведено текстов 1", run.Output);
        Assert.DoesNotContain("TextStyleId=F\t", run.Saved);
        Assert.Contains("Dimtxt=250", run.Saved);
    }

    [Theory, InlineData("Millimeters", false), InlineData("Meters", true)]
    public void Units_verdict(string units, bool right)
    {
        // A drawing in metres is expected to print the "verdict=?" mark, while one in millimetres
        // is not.
        var run = PluginRun.Run(["EL_DIAG_UNITS"], drawing: Dwg(units));
        Assert.Equal(right, run.Output.Contains("verdict=?"));
        Assert.Contains("observed=" + units + " extmax=8 gap=6.0", run.Output);
    }

    [Fact]
    public void Plan_rescale_brings_symbol_to_sheet_scale()
    {
        // The extra block reference has scale 200. The reported factor of 0.5 gives 200 × 0.5 =
        // 100, which the saved drawing must show.
        var run = PluginRun.Run(["EL_PLAN_RESCALE"], drawing: Dwg("Millimeters",
            "BlockReference\t13\tBlockTableRecord=14\tPosition=5,5,0\tScaleFactors=200,200,1\txdata=1001:s:s_93|1071:i:1"));
        Assert.Contains("x0.5", run.Output);
        Assert.Contains("ScaleFactors=100,100,", run.Saved);
    }

    /// <summary>
    /// The path points to a library drawing shipped under the test output folder.
    /// </summary>
    private static readonly string Socket = Path.Combine(AppContext.BaseDirectory, "ElrotiaLib.dwg", "Розетки", "Розетка.dwg");

    [Fact]
    public void Diag_xref_attaches_drawing()
    {
        var run = PluginRun.Run(["EL_DIAG_XREF"], new Dictionary<string, string> { ["ELROTIA_ATTACH_PATH"] = Socket });
        Assert.Contains("PathName=" + Socket, run.Saved);
        Assert.Contains("block=ZXDIAG", run.Saved);
    }

    [Fact]
    public void Lib_insert_clones_builtin_drawing_at_point()
    {
        // The insert point is given as "x;y", and it comes back as the inserted object's centre
        // with z = 0.
        var run = PluginRun.Run(["EL_LIB_INSERT"], new Dictionary<string, string>
            { ["ELROTIA_LIB_INSERT"] = Socket, ["ELROTIA_LIB_INSERT_POINT"] = "1000;2000" });
        Assert.Contains("Center=1000,2000,0", run.Saved);
    }

    [Fact]
    public void Lib_add_saves_selection_into_group()
    {
        // A fresh root folder means the library holds only the one group that EL_LIB_ADD creates.
        var root = Directory.CreateTempSubdirectory().FullName;
        PluginRun.Run(["EL_LIB_ADD"], new Dictionary<string, string> { ["ELROTIA_LIB_GROUP"] = Path.Combine(root, "Щиты") }, Dwg("Millimeters"));
        var group = Assert.Single(LibraryStore.Groups(new DrawingLibrary("Л", root, false)));
        // The saved item contains the walls from Dwg, so the selection did reach the file.
        Assert.Contains("\tLine\t", File.ReadAllText(Assert.Single(group.Items).Path));
    }
}
