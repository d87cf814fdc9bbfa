/*
 * Builds a drawing that holds one frame block with eight attribute definitions and two 1:100
 * references of it in model space. It then runs the sheet commands on that drawing through
 * PluginRun and checks the console output and the saved drawing text. Frames edits the rows of a
 * freshly saved empty drawing, so every test starts from the same two sheets. The tests differ
 * only in the commands, environment values and hook names they pass to the run.
 */
using Elrotia.Tests.Domain;

namespace Elrotia.Tests.Plugin;

/// <summary>Sheets and album in the console: two GOST frames at 1:100 in model space, run behind the licence check.</summary>
public class SheetJobsTests
{
    /// <summary>
    /// Attribute tags with their positions in frame units, where the frame is 420 by 297. Frames
    /// uses the array order to number both the definitions and each sheet's references.
    /// </summary>
    private static readonly (string Tag, int X, int Y)[] Tags =
        [("НАЗВАНИЕ_ЛИСТА", 300, 20), ("ЛИСТ", 400, 10), ("ЛИСТОВ", 410, 10), ("ДОКУМЕНТ", 300, 35), ("СТАДИЯ", 390, 10), ("1", 240, 30), ("1_Имя1", 250, 30), ("ДАТА1", 270, 30)];

    /// <summary>A new drawing as the host saves it, with a frame block and two sheets: «Общие данные» and «План сетей».</summary>
    private static string Frames()
    {
        // TrimEnd drops the trailing newline so that Split does not leave an empty last row before
        // new rows are appended.
        var lines = PluginRun.Run([]).Saved.TrimEnd().Split('\n').ToList();
        // FindIndex returns -1 when no row matches, and the indexers below then throw, so the
        // saved empty drawing must contain both rows.
        int bt = lines.FindIndex(l => l.Contains("\tBlockTable\t")), ms = lines.FindIndex(l => l.Contains("Name=*Model_Space"));
        // The block table gains handle 900, placed in front of the existing items.
        lines[bt] = lines[bt].Replace("items=", "items=900,");
        // Model space now lists the two frame references, A00 and B00.
        lines[ms] = lines[ms].Replace("ents=", "ents=A00,B00");
        // Definitions get hex handles from 0x910 upward (910 to 917), and their owner is the block
        // record 900.
        var defs = Tags.Select((t, i) => $"{0x910 + i:X}\tAttributeDefinition\t900\tLayer=0\tTag={t.Tag}\tPosition={t.X},{t.Y},0").ToList();
        // The block record lists the frame outline 901 first and then every definition handle,
        // each taken as the first tab field of its row.
        lines.Add("900\tBlockTableRecord\t1\tOrigin=0,0,0\tName=ГОСТ_А3\tents=901," + string.Join(",", defs.Select(d => d.Split('\t')[0])));
        // A closed rectangle of 420 by 297, which later shows up in the output as the 420×297 mm
        // sheet size.
        lines.Add("901\tPolyline\t900\tLayer=0\tClosed=1\tverts=0,0,0,0,0;420,0,0,0,0;420,297,0,0,0;0,297,0,0,0");
        lines.AddRange(defs);
        foreach (var (h, x, title) in new[] { (0xA00, 0, "Общие данные"), (0xB00, 50000, "План сетей") })
        {
            // ЛИСТ and ЛИСТОВ have no entry, so GetValueOrDefault gives them empty strings for the
            // sheet commands to fill in.
            var values = new Dictionary<string, string> { ["НАЗВАНИЕ_ЛИСТА"] = title, ["ДОКУМЕНТ"] = "12-24-ЭОМ", ["СТАДИЯ"] = "Р", ["1"] = "Разраб.", ["1_Имя1"] = "Сидоров", ["ДАТА1"] = "02.2026" };
            // Reference handles follow their owner: A01 to A08 and B01 to B08. Positions are
            // scaled by 100 and shifted by the sheet offset, so НАЗВАНИЕ_ЛИСТА at (300, 20) lands
            // at (30000, 2000) on the first sheet and at (80000, 2000) on the second.
            var atts = Tags.Select((t, i) => $"{h + 1 + i:X}\tAttributeReference\t{h:X}\tLayer=0\tTag={t.Tag}\tTextString={values.GetValueOrDefault(t.Tag, "")}\tPosition={t.X * 100 + x},{t.Y * 100},0").ToList();
            // The owner is the model space handle, which is the first field of that row. The frame
            // is inserted at x = 0 or x = 50000 with scale 100 in every axis.
            lines.Add($"{h:X}\tBlockReference\t{lines[ms].Split('\t')[0]}\tLayer=0\tPosition={x},0,0\tBlockTableRecord=900\tScaleFactors=100,100,100\tatts=" + string.Join(",", atts.Select(a => a.Split('\t')[0])));
            lines.AddRange(atts);
        }
        return string.Join("\n", lines) + "\n";
    }

    [Fact]
    public void AlbumWritesStampsAndContents()
    {
        var run = PluginRun.Run(["EL_SHEETS"], null, Frames());
        Assert.Contains("Состав альбома: 2 листов", run.Output);
        Assert.Contains("Вписано: штампов у листов 2. В оглавлении листов 2; дата в штампах 02.2026", run.Output);
        // ЛИСТОВ is empty in Frames, so the value 2 here can only come from the command writing
        // the sheet count.
        Assert.Matches("Tag=ЛИСТОВ\t[^\n]*\tTextString=2\t", run.Saved);
        // The renumbered sheets keep their own titles and date (read back from the stamps above).
        Assert.Matches("Tag=НАЗВАНИЕ_ЛИСТА\t[^\n]*\tTextString=Общие данные\t", run.Saved);
        Assert.Matches("Tag=НАЗВАНИЕ_ЛИСТА\t[^\n]*\tTextString=План сетей\t", run.Saved);
    }

    [Fact]
    public void SheetListOfProjectGoesOnGeneralData()
    {
        var project = PluginRun.Project();
        // The project file goes in through an environment value, and the extra string names a hook
        // the run calls.
        var run = PluginRun.Run(["EL_SHEET_LIST"], new Dictionary<string, string> { ["ELROTIA_SHEET_PROJECT"] = project }, Frames(),
            "AcadPropertyBridge.SheetHooks.ConfigureSheetHost");
        // Assert.True with the output as its message prints the whole console text when the phrase
        // is missing.
        Assert.True(run.Output.Contains("Листов 2; присоединил 0 надписей на листе 420×297 мм"), run.Output);
        Assert.Contains("OBVOVIO_SHEETLIST_0", run.Saved);
        // Each sheet title lands in its own list row, in the order of the frames.
        Assert.Contains("1:1:MiddleLeft::Общие данные", run.Saved);
        Assert.Contains("2:1:MiddleLeft::План сетей", run.Saved);
    }

    [Fact]
    public void AlbumPdfHasAPageASheet()
    {
        // A fresh temporary folder for each run keeps one run's PDF apart from another's.
        var pdf = Path.Combine(Directory.CreateTempSubdirectory("elrotia-pdf-").FullName, "album.pdf");
        var run = PluginRun.Run(["EL_SHEETS_PDF"], new Dictionary<string, string> { ["ELROTIA_SHEET_OUT"] = pdf }, Frames());
        Assert.Contains("PDF: записан; листов в один файл: 2", run.Output);
        Assert.Contains("2 План сетей — 420×297 мм → 420.00mm x 297.00mm", run.Output);
        // The page tree holds two kids, one page for each frame.
        Assert.Contains("/Type /Pages /Kids [3 0 R 4 0 R] /Count 2", File.ReadAllText(pdf));
    }

    /// <summary>The sheet commands start-up registers (the sheet list by its registered name) and the panel's delete and next-frame buttons.</summary>
    [Fact]
    public void RegisteredSheetListAndPanelButtons()
    {
        // The registered name of the sheet list command is read through reflection. The
        // null-forgiving operators make the test throw if the type or method is absent.
        var list = (string)typeof(Elrotia.AcadPlugin.SheetCommands).Assembly.GetType("Resources.StringTable")!.GetMethod("StringAt317")!.Invoke(null, null)!;
        // SHEET_DELETE is answered with B00, the handle of the second frame's reference.
        var run = PluginRun.Run([list, "SHEET_DELETE", "B00", "SHEET_LISTFRAMES"], null, Frames(),
            "AcadPropertyBridge.SheetHooks.ConfigureSheetHost", "Obvovio.Acad.SheetCommands.Start");
        // The leading newline matches B00 only at the start of a row, so it checks that the
        // reference row itself is gone.
        Assert.DoesNotContain("\nB00\t", run.Saved);
        Assert.Contains("1:1:MiddleLeft::Общие данные", run.Saved);
        Assert.DoesNotContain("План сетей", run.Saved);
        // The output is searched only from the SHEET_LISTFRAMES echo onward. If IndexOf returns
        // -1, the range throws.
        Assert.Contains("Общие данные", run.Output[run.Output.IndexOf("Command: SHEET_LISTFRAMES")..]);
    }
}
