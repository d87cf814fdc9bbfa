/*
 * Reads back the load schedules (відомості) that VedomostExporter writes: every .xlsx in a folder,
 * every sheet, top to bottom. A merged "Панель <name> (3ф|1ф)[ — <location>]" row opens a zone;
 * each indented receiver row under a group row ("    <name>[ [тех. поз. <pos>]]", N, Pінст, cos φ)
 * becomes a receiver of that zone. Group, total and signature rows are skipped.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Elrotia.Domain.Models;

namespace Elrotia.Excel;

public static class VedomostImporter
{
    private static readonly Regex ZoneTitle = new(@"^Панель (?<name>.*?) \((?:3|1)ф\)(?: — .*)?$");
    private static readonly Regex PositionTag = new(@"^(?<name>.*?)\s*\[тех\. поз\. (?<pos>[^\]]*)\]$");

    public static List<ImportedZone> ImportFolder(string folder)
    {
        var zones = new List<ImportedZone>();
        var files = Directory.GetFiles(folder, "*.xlsx")
            .Where(f => !Path.GetFileName(f).StartsWith("~$")) // Excel's lock files
            .OrderBy(f => f, System.StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            using var wb = new XLWorkbook(file);
            foreach (var ws in wb.Worksheets)
                zones.AddRange(ImportSheet(ws));
        }
        return zones;
    }

    private static List<ImportedZone> ImportSheet(IXLWorksheet ws)
    {
        var zones = new List<ImportedZone>();
        ImportedZone? zone = null;
        foreach (var row in ws.RowsUsed())
        {
            string first = row.Cell(1).GetString().Trim();
            string name = row.Cell(2).GetString();
            var title = ZoneTitle.Match(first);
            if (title.Success && name.Length == 0)
            {
                zone = new ImportedZone(title.Groups["name"].Value.Trim(), new List<ElectricalReceiver>());
                zones.Add(zone);
                continue;
            }
            // Receiver rows have no number in column 1 and an indented name in column 2.
            if (zone == null || first.Length > 0 || !name.StartsWith(' ') || name.Trim().Length == 0) continue;

            var r = new ElectricalReceiver { Name = name.Trim() };
            var pos = PositionTag.Match(r.Name);
            if (pos.Success) { r.Name = pos.Groups["name"].Value; r.Position = pos.Groups["pos"].Value; }
            if (row.Cell(3).TryGetValue(out double qty) && qty >= 1) r.Quantity = (int)System.Math.Round(qty);
            if (row.Cell(4).TryGetValue(out double kw)) r.PowerKw = kw;
            if (row.Cell(5).TryGetValue(out double cos) && cos > 0 && cos <= 1) r.PowerFactor = cos;
            zone.Receivers.Add(r);
        }
        return zones;
    }
}
