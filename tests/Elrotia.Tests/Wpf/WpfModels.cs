using Elrotia.Data.Serialization;
using Elrotia.Domain.Models;

namespace Elrotia.Tests.Wpf;

/// <summary>A small project for the view-model tests: ЩР-1 with groups 1 and 2, a pump in group 1 (×4) and a free lamp.</summary>
internal static class WpfModels
{
    public static Project Project()
    {
        var p = new Project { Name = "Склад" };
        var panel = new Panel { Id = 1, Name = "ЩР-1", Phases = PanelPhases.Three };
        foreach (var n in new[] { 1, 2 })
            panel.Groups.Add(new PanelGroup { Id = 100 + n, PanelId = 1, Panel = panel, GroupNumber = n });
        p.Panels.Add(panel);
        p.Receivers.Add(new ElectricalReceiver { Id = 1, Position = "1", Name = "Насос", PowerKw = 2.2, Quantity = 4, PhaseCount = 3, PanelId = 1, PanelGroupId = 101 });
        p.Receivers.Add(new ElectricalReceiver { Id = 2, Position = "2", Name = "Светильник", PowerKw = 0.04, PhaseCount = 1 });
        return p;
    }

    public static string Json() => ProjectSerializer.SaveToString(Project());
}
