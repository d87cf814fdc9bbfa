/*
 * Renders a two-group panel scheme to a DXF file in a fresh temp folder, then reads the file back
 * as group code and value pairs. It checks the section order, the layer table, the entity count
 * per layer and type, and the text values. Entities are parsed by hand: each code-0 tag starts a
 * new entity.
 */
using System.Text.RegularExpressions;
using Elrotia.Drawing;
using Elrotia.Tests.Excel;

namespace Elrotia.Tests.Drawing;

public class DxfSchemeTests
{
    /// <summary>Reads an ASCII DXF into (group code, value) pairs, decoding \U+XXXX escapes.</summary>
    private static List<(int Code, string Value)> ReadDxf(string path)
    {
        var lines = File.ReadAllLines(path);
        // ASCII DXF alternates a group-code line and a value line, so the line count must be even.
        Assert.Equal(0, lines.Length % 2);
        // Escapes are decoded so Cyrillic layer names and texts can be compared directly.
        return Enumerable.Range(0, lines.Length / 2).Select(i => (int.Parse(lines[2 * i].Trim()),
            Regex.Replace(lines[2 * i + 1], @"\\U\+([0-9A-F]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString()))).ToList();
    }

    [Fact]
    public void TwoGroupPanelSchemeIsWrittenAsDxf()
    {
        var p = ExcelModels.Calculated();
        var panel = p.Panels[0];
        var title = new SchemeTitleInfo { ProjectCode = p.Code!, ProjectName = p.Name, SheetTitle = "Схема", PanelName = panel.Name, Designer = "Иванов", Stage = "П", Date = "12.2026" };
        var scheme = new PanelSchemeBuilder().Build(panel, title);
        string file = Path.Combine(Directory.CreateTempSubdirectory("elrotia-dxf").FullName, "scheme.dxf");
        new DxfSchemeRenderer().RenderToFile(scheme, file);

        var dxf = ReadDxf(file);
        Assert.Equal((0, "SECTION"), dxf[0]);
        Assert.Equal((0, "EOF"), dxf[^1]);
        // Section names are the tags that directly follow each 0/SECTION pair.
        Assert.Equal(["HEADER", "TABLES", "BLOCKS", "ENTITIES"], dxf.Where((t, i) => i > 0 && dxf[i - 1] == (0, "SECTION")).Select(t => t.Value));

        // Layer names are the code-2 tags that follow a 0/LAYER pair in the tables.
        var layers = dxf.Where((t, i) => t.Code == 2 && dxf[i - 1] == (0, "LAYER")).Select(t => t.Value).ToList();
        Assert.Equal(["0", "Электрик_Шина", "Электрик_Связь", "Электрик_Символ", "Электрик_Текст", "Электрик_Рамка", "Электрик_Основная_надпись"], layers);

        int start = dxf.IndexOf((2, "ENTITIES"));
        var entities = new List<(string Type, string Layer, List<(int Code, string Value)> Tags)>();
        // The tag right after each code-0 tag is taken as the entity's layer without checking its
        // code. Parsing stops at the first ENDSEC after ENTITIES.
        for (int i = start + 1; dxf[i] != (0, "ENDSEC"); i++)
            if (dxf[i].Code == 0) entities.Add((dxf[i].Value, dxf[i + 1].Value, []));
            else entities[^1].Tags.Add(dxf[i]);
        Assert.All(entities, e => Assert.Contains(e.Layer, layers));
        int Count(string type, string layer) => entities.Count(e => e.Type == type && e.Layer == layer);

        // Frame, inner frame and title block; a load box per group; boxes of the incoming breaker,
        // the two group breakers and the RCD; the RCD's circle; one bus line.
        Assert.Equal(2, Count("POLYLINE", "Электрик_Рамка"));
        Assert.Equal(1, Count("POLYLINE", "Электрик_Основная_надпись"));
        Assert.Equal(4 + 2, Count("POLYLINE", "Электрик_Символ"));
        // The nine polylines counted above each have four vertices.
        Assert.Equal(4 * 9, entities.Count(e => e.Type == "VERTEX"));
        Assert.Equal(1, Count("CIRCLE", "Электрик_Символ"));
        Assert.Equal(1, Count("LINE", "Электрик_Шина"));
        Assert.Equal(3 + 2, Count("LINE", "Электрик_Символ"));   // three diagonals, two 3-pole ticks

        var texts = entities.Where(e => e.Type == "TEXT").Select(e => e.Tags.First(t => t.Code == 1).Value).ToList();
        Assert.Contains("Лг 1, А-16", texts);
        Assert.Contains("Лг 2, А-25", texts);
        Assert.Contains("Iн = 40 А", texts);
        Assert.Contains("Гр 2", texts);
        Assert.Contains("L1", texts);
        Assert.Contains("3ф", texts);
        Assert.Contains("Насос", texts);
        Assert.Contains("01-25", texts);
        Assert.Contains("Схема / ЩР-1", texts);
        Assert.Contains("Иванов", texts);
        // Each text of the scheme must become exactly one TEXT entity.
        Assert.Equal(scheme.Texts.Count(), texts.Count);
    }
}
