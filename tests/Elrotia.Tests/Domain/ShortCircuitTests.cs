using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Tests.Data;

namespace Elrotia.Tests.Domain;

/// <summary>Short-circuit points of the network as 004 ShortCircuitTableCommands builds them.</summary>
[Collection(DataSerial.Name)]
public sealed class ShortCircuitTests
{
    // 630 kVA, uk 5.5 %, Pk 7.6 kW referred to 0.4 kV (ГОСТ 28249): Z = uk·U²/Sn, R = Pk·U²/Sn², mΩ.
    private static readonly double Zt = 0.055 * 400 * 400 / 630e3 * 1000;
    private static readonly double Rt = 7600.0 * 400 * 400 / (630e3 * 630e3) * 1000;
    private static readonly double Xt = Math.Sqrt(Zt * Zt - Rt * Rt);

    [Fact]
    public void Network_fed_from_a_transformer_has_hand_calculated_currents_at_the_buses()
    {
        var p = DomainProject.TwoPanels();
        p.Panels[0].Groups[2].CableSectionMm2 = 16;                    // ЩР1 → ЩР2: 40 m of 16 mm² copper
        var net = ScNetwork.Build(p.Panels, DomainProject.TransformerSupply(), null);

        var main = net.Bus(p.Panels[0])!;
        Assert.Equal(400 / (Math.Sqrt(3) * Zt), main.Ik3Ka!.Value, 2);
        Assert.Equal(main.Ik3Ka!.Value, main.Ik1Max!.Value, 2);        // Д/Ун: Z0 of the transformer = Z1

        // 16 mm² copper: r ≈ 1.15 mΩ/m, x ≈ 0.0675 mΩ/m.
        double r = Rt + 40 * 1.15, x = Xt + 40 * 0.0675;
        var sub = net.Bus(p.Panels[1])!;
        Assert.Equal(400 / (Math.Sqrt(3) * Math.Sqrt(r * r + x * x)), sub.Ik3Ka!.Value, 0.03 * sub.Ik3Ka!.Value);
        Assert.InRange(sub.Ik1Max!.Value, 0.1, sub.Ik3Ka!.Value);
        Assert.True(sub.Ik1Min <= sub.Ik1Max);
    }

    [Fact]
    public void Star_star_transformer_gives_a_lower_single_phase_current()
    {
        var p = DomainProject.TwoPanels();
        var supply = DomainProject.TransformerSupply();
        supply.Transformer!.Connection = "Y/Yн-0";
        var bus = ScNetwork.Build(p.Panels, supply, null).Bus(p.Panels[0])!;
        Assert.True(bus.Ik1Max < 0.5 * bus.Ik3Ka, $"Ik1 {bus.Ik1Max} vs Ik3 {bus.Ik3Ka}");
    }

    [Fact]
    public void Supply_chain_runs_from_the_transformer_through_the_intake_cable_to_the_panel()
    {
        // As 005 ObvovioShellViewModel shows an input: one link a step, then the checks at the panel.
        var p = DomainProject.TwoPanels();
        var supply = DomainProject.TransformerSupply();
        supply.SetInputs([new SupplyInput { PanelId = 1, TuBreakerA = 160, Segments = [new CableRun { Mark = "ВВГнг", SectionMm2 = 95, LengthM = 100 }] }]);
        var chain = SupplyChain.Build(supply, 0, p.Panels, p.Design);

        Assert.EndsWith("Д/Ун-11", chain.Links[0].Sub);
        Assert.Equal("ВВГнг 4×95, 100 м", chain.Links[1].Sub);
        Assert.Equal("ЩР1", chain.Links[^1].Title);
        Assert.Equal(3, chain.Links.Count);
        // Fault currents at the panel, the breaker of the supply terms checked against them, the voltage drop to the panel.
        Assert.Equal(3, chain.Summary.Count(l => l.Contains("ЩР1")));
    }

    [Fact]
    public void Missing_line_data_is_noted_and_no_supply_gives_no_points()
    {
        var p = DomainProject.TwoPanels();                               // the feeding group has no section
        var net = ScNetwork.Build(p.Panels, DomainProject.TransformerSupply(), null);
        Assert.Contains(net.Bus(p.Panels[1])!.Notes, n => n.Origin == ValueOrigin.Missing);
        var supply = DomainProject.TransformerSupply();                  // the second intake run has no section
        supply.SetInputs([new SupplyInput { PanelId = 1, Segments = [new CableRun { Mark = "ВВГнг", SectionMm2 = 95, LengthM = 100 }, new CableRun { Mark = "ВВГнг", LengthM = 20 }] }]);
        Assert.Contains(ScNetwork.Build(p.Panels, supply, null).Bus(p.Panels[0])!.Notes, n => n.Origin == ValueOrigin.Missing && n.Text.StartsWith("Участок 2"));

        var none = ScNetwork.Build(p.Panels, new SupplyData { SourceKind = SourceKind.Transformer }, null);
        Assert.Empty(none.Buses);
        Assert.NotEmpty(none.Notes);
    }
}
