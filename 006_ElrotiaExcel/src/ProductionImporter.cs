/*
 * Turns the zones read from the folder into three-phase panels, numbered from 1 in zone order.
 * Each zone's receivers are changed in place: they get a running id and a link to their panel, and
 * all of them are returned in one flat list.
 */
using System.Collections.Generic;
using Elrotia.Domain.Models;

namespace Elrotia.Excel;

public record ProductionImportResult(List<Panel> Panels, List<ElectricalReceiver> AllReceivers);

public static class ProductionImporter
{
    public static ProductionImportResult Import(string folder)
    {
        var zones = VedomostImporter.ImportFolder(folder);
        var panels = new List<Panel>();
        var receivers = new List<ElectricalReceiver>();
        int nextPanelId = 1;
        int nextReceiverId = 1;

        foreach (var z in zones)
        {
            var p = new Panel { Id = nextPanelId, Name = z.ZoneName, Phases = PanelPhases.Three };
            foreach (var r in z.Receivers)
            {
                // The receiver counter is never reset, so ids run on across zones: two loads in
                // the first zone and three in the second get ids 1 to 5.
                r.Id = nextReceiverId++;
                r.PanelId = p.Id;
                r.Panel = p;
                r.PanelGroupId = null;
                receivers.Add(r);
            }
            panels.Add(p);
            nextPanelId++;
        }
        return new ProductionImportResult(panels, receivers);
    }
}
