using System.Collections.ObjectModel;
using Elrotia.Domain.Models;

namespace Elrotia.Tests.Domain;

/// <summary>Small projects for the domain tests: two panels, ЩР1 feeding ЩР2 through its group 3.</summary>
internal static class DomainProject
{
    public static ElectricalReceiver Receiver(int id, string name, double kw, int phases, double cos,
        ProtectionLoadKind? kind = null) =>
        new() { Id = id, Name = name, PowerKw = kw, PhaseCount = phases, PowerFactor = cos, UtilizationFactor = 1.0,
                ProtectionKind = kind };

    public static PanelGroup Group(int id, int number, PhaseLeg phase, double lengthM, ElectricalReceiver? r = null,
        TripCurve curve = TripCurve.C) =>
        new()
        {
            BreakerCurve = curve,
            Id = id, GroupNumber = number, Phase = phase, BreakerPoles = phase == PhaseLeg.All ? 3 : 1,
            CableLengthM = lengthM, CableSectionAuto = true, Receivers = r is null ? new() : new ObservableCollection<ElectricalReceiver> { r },
        };

    /// <summary>
    /// ЩР1: гр.1 motor 11 kW cos 0.85 (30 m, curve D), гр.2 heater 6 kW cos 1 (20 m), гр.3 feeds ЩР2 (40 m);
    /// ЩР2: гр.1 lamps 1.2 kW single-phase on L1 (25 m), гр.2 pump 4 kW cos 0.8 (15 m). Ki = 1 everywhere.
    /// </summary>
    public static Project TwoPanels(CalculationMethod method = CalculationMethod.Rtm361832)
    {
        var motor = Receiver(1, "Двигатель", 11, 3, 0.85, ProtectionLoadKind.Motor);
        var heater = Receiver(2, "Нагреватель", 6, 3, 1.0, ProtectionLoadKind.NoMotor);
        var lamp = Receiver(3, "Светильники", 1.2, 1, 1.0, ProtectionLoadKind.Lighting);
        var pump = Receiver(4, "Насос", 4, 3, 0.8, ProtectionLoadKind.Motor);
        var main = new Panel
        {
            Id = 1, Name = "ЩР1", IsMain = true,
            Groups = { Group(11, 1, PhaseLeg.All, 30, motor, TripCurve.D), Group(12, 2, PhaseLeg.All, 20, heater), Group(13, 3, PhaseLeg.All, 40) },
        };
        var sub = new Panel
        {
            Id = 2, Name = "ЩР2", SupplyGroupId = 13,
            Groups = { Group(21, 1, PhaseLeg.L1, 25, lamp), Group(22, 2, PhaseLeg.All, 15, pump) },
        };
        var project = new Project { Name = "Тест", CalculationMethod = method, Panels = { main, sub } };
        foreach (var p in project.Panels)
            foreach (var g in p.Groups)
            {
                g.Panel = p; g.PanelId = p.Id;
                foreach (var r in g.Receivers)
                {
                    r.Panel = p; r.PanelId = p.Id; r.PanelGroup = g; r.PanelGroupId = g.Id;
                    project.Receivers.Add(r);
                }
            }
        return project;
    }

    /// <summary>A 10/0.4 kV 630 kVA Dyn11 transformer, Uk 5.5 %, Pk 7.6 kW.</summary>
    public static SupplyData TransformerSupply() => new()
    {
        SourceKind = SourceKind.Transformer,
        Transformer = new TransformerData
        {
            Type = "ТМГ-630/10", SnKva = 630, U1Kv = 10, U2Kv = 0.4, UkPercent = 5.5, PkW = 7600, P0W = 1050,
            Connection = "Д/Ун-11",
        },
    };
}
