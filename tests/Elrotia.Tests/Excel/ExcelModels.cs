/*
 * Wires a project, its panel, groups and receivers to each other by hand, in both directions. It
 * then runs the domain recalculation so exporters see calculated currents and powers. TempFile
 * gives each export a path in its own new temp folder.
 */
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;

namespace Elrotia.Tests.Excel;

/// <summary>A small calculated project for the export tests: ЩР-1 with two groups, sockets on L1 behind
/// a breaker and a three-phase pump behind a breaker and an RCD, recalculated by the domain.</summary>
internal static class ExcelModels
{
    public static Project Calculated()
    {
        var p = new Project { Name = "Склад", Code = "01-25", Stage = "П", Address = "ул. Заводская, 1" };
        var panel = new Panel { Id = 1, Name = "ЩР-1", Phases = PanelPhases.Three, Project = p, IncomingBreakerCurrentA = 40 };
        // Group 1 is 16 A on 2.5 mm² over 20 m and group 2 is 25 A on 4 mm² over 35 m; the export
        // tests rely on these values.
        var g1 = new PanelGroup { Id = 101, PanelId = 1, Panel = panel, GroupNumber = 1, Phase = PhaseLeg.L1,
            BreakerType = BreakerType.CircuitBreaker, BreakerPoles = 1, BreakerCurrentA = 16, CableSectionMm2 = 2.5, CableLengthM = 20 };
        var g2 = new PanelGroup { Id = 102, PanelId = 1, Panel = panel, GroupNumber = 2, Phase = PhaseLeg.All,
            BreakerType = BreakerType.Rcd, BreakerPoles = 3, BreakerCurrentA = 25, CableSectionMm2 = 4, CableLengthM = 35 };
        // Two socket units of 0.5 kW and a 5.5 kW pump give 6.5 kW installed.
        Add(p, g1, new ElectricalReceiver { Id = 1, Position = "1", Name = "Розетки", PowerKw = 0.5, Quantity = 2, PhaseCount = 1, PowerFactor = 0.9 });
        Add(p, g2, new ElectricalReceiver { Id = 2, Position = "2", Name = "Насос", PowerKw = 5.5, PhaseCount = 3, PowerFactor = 0.8 });
        panel.Groups.AddRange([g1, g2]);
        p.Panels.Add(panel);
        // Recalculation runs after the panel joins the project; selectEquipment: false keeps the
        // given breakers and sections.
        ProjectCalculator.Recalculate(p, selectEquipment: false);
        return p;
    }

    /// <summary>
    /// Sets the receiver's ids and references and adds it to both the group list and the project
    /// list, so lookups from either side find it.
    /// </summary>
    private static void Add(Project p, PanelGroup g, ElectricalReceiver r)
    {
        (r.PanelId, r.Panel, r.PanelGroupId, r.PanelGroup) = (g.PanelId, g.Panel, g.Id, g);
        g.Receivers.Add(r);
        p.Receivers.Add(r);
    }

    /// <summary>
    /// A new folder on each call keeps the repeated name "out" from clashing and leaves only one
    /// file in the folder.
    /// </summary>
    public static string TempFile(string ext) =>
        Path.Combine(Directory.CreateTempSubdirectory("elrotia-excel").FullName, "out" + ext);
}
