using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Tests.Data;

namespace Elrotia.Tests.Domain;

/// <summary>Loads of a project as 004 ProjectService.CalculateProject runs them.</summary>
[Collection(DataSerial.Name)]
public sealed class LoadTests
{
    private static readonly double U = 0.38, Uph = 0.22;

    /// <summary>RTM line node with Ki = 1 and one receiver: Kr = 1, Pр = Pн, Qр = 1.1·Pн·tgφ.</summary>
    private static double RtmCurrent(double kw, double cos)
    {
        double q = 1.1 * kw * Math.Tan(Math.Acos(cos));
        return Math.Sqrt(kw * kw + q * q) / (Math.Sqrt(3) * U);
    }

    private static RtmProjectCalculator.Result Recalculate(Project p) =>
        RtmProjectCalculator.Recalculate(p.Panels, p.Receivers, true, p.Supply, p.CalculationMethod);

    [Fact]
    public void Recalculate_gives_loads_and_selects_breakers_cables_and_drops_by_hand_calculation()
    {
        var p = DomainProject.TwoPanels();
        var res = Recalculate(p);
        var (main, sub) = (p.Panels[0], p.Panels[1]);

        // I = P/(√3·U·cosφ) for the resistive heater, P/U for the single-phase lamps.
        Assert.Equal(6 / (Math.Sqrt(3) * U), main.Groups[1].CalculatedCurrentA, 3);
        Assert.Equal(1.2 / Uph, sub.Groups[0].CalculatedCurrentA, 3);
        Assert.Equal(RtmCurrent(11, 0.85), main.Groups[0].CalculatedCurrentA, 3);
        Assert.Equal(RtmCurrent(4, 0.8), sub.Groups[1].CalculatedCurrentA, 3);
        // ЩР2: the lamps alone on L1 are 1.2/5.2 = 23 % > 15 % out of balance, so they count as 3·1.2 kW
        // (РТМ 36.18.32.4-92); ЩР1 and the group feeding ЩР2 carry the same node. At ЩР1 (5 %) no scaling.
        double q2 = 1.1 * 4 * 0.75;
        double i2 = Math.Sqrt(7.6 * 7.6 + q2 * q2) / (Math.Sqrt(3) * U);
        Assert.Equal(7.6, sub.CalculatedPowerKw, 6);
        Assert.NotNull(res.PanelNotes.GetValueOrDefault(sub.Id));
        Assert.Equal(i2, sub.CalculatedCurrentA, 3);
        Assert.Equal(i2, main.Groups[2].CalculatedCurrentA, 3);
        Assert.Equal(22.2, main.CalculatedPowerKw, 6);
        Assert.Equal(22.2, res.Panels[main.Id].Pp, 6);
        Assert.Equal(res.Groups[11].Ip, main.Groups[0].CalculatedCurrentA, 6);
        Assert.Empty(res.Calc.Issues);

        // Equipment: the heater's 9.1 A takes a 10 A breaker and 1.5 mm², dU = √3·I·L·ρ/S/U (ρ Cu 22.5 Ω·mm²/km);
        // the line to ЩР2 is two ratings above its largest group breaker (16 A → 25 A).
        Assert.Empty(res.Calc.Errors);
        var heater = main.Groups[1];
        Assert.Equal((10, 1.5), (heater.BreakerCurrentA, heater.CableSectionMm2));
        Assert.Equal(Math.Sqrt(3) * heater.CalculatedCurrentA * 0.020 * 22.5 / 1.5 / 380 * 100, heater.VoltageDropPercent!.Value, 3);
        Assert.Equal((16, 25), (sub.Groups[1].BreakerCurrentA, main.Groups[2].BreakerCurrentA));
    }

    [Fact]
    public void Recalculate_with_the_gate_closed_returns_empty_results_and_leaves_the_project()
    {
        var p = DomainProject.TwoPanels();
        CalcGate.Allowed = false;
        try
        {
            var res = Recalculate(p);
            Assert.Empty(res.Groups);
            Assert.Empty(res.Panels);
            Assert.Null(res.Calc);
            Assert.All(p.Panels.SelectMany(x => x.Groups), g => Assert.Equal(0, g.CalculatedCurrentA));
        }
        finally { CalcGate.Allowed = true; }
    }

    [Fact]
    public void Recalculate_of_a_project_by_demand_factors_uses_its_mains_and_restores_the_globals()
    {
        // 005 MainViewModel: Recalculate(project) under the project's mains voltage and method.
        var p = DomainProject.TwoPanels(CalculationMethod.Sp040404);
        p.MainsVoltage = MainsVoltage.V400_230;
        var before = CalcContext.Current;
        var res = RtmProjectCalculator.Recalculate(p);

        Assert.Equal(11 / (Math.Sqrt(3) * 0.4 * 0.85), p.Panels[0].Groups[0].CalculatedCurrentA, 3);
        Assert.Equal(6 / (Math.Sqrt(3) * 0.4), p.Panels[0].Groups[1].CalculatedCurrentA, 3);
        Assert.Equal(1.2 / 0.23, p.Panels[1].Groups[0].CalculatedCurrentA, 3);
        Assert.Equal(22.2, p.Panels[0].CalculatedPowerKw, 6);
        Assert.Empty(res.Groups);                                       // RTM forms only for RTM nodes
        Assert.Equal(before, CalcContext.Current);
    }

    [Fact]
    public void Rtm_group_on_a_four_pole_breaker_is_three_phase()
    {
        using var _ = LoadMethod.Use(CalculationMethod.Rtm361832);
        var g = DomainProject.Group(1, 1, PhaseLeg.All, 10, DomainProject.Receiver(1, "Л", 1.2, 1, 1.0));
        g.BreakerPoles = 3;
        double i3 = LoadMethod.Group(g).CurrentA;
        g.BreakerPoles = 4;
        Assert.Equal(i3, LoadMethod.Group(g).CurrentA, 6);
    }

    [Theory]
    [InlineData(1, 0.1, false, 8.00)]    // table 1, first row
    [InlineData(10, 0.4, false, 1.07)]   // table 1, nэ = 10
    [InlineData(12, 0.35, false, 1.065)] // between the Ки columns 0.3 and 0.4: linear
    [InlineData(200, 0.2, false, 1.0)]   // past the table: 1
    [InlineData(30, 0.6, true, 0.85)]    // table 2 (trunk), nэ 25–50
    public void Rtm_Kr_follows_the_tables(int neff, double ki, bool trunk, double kr)
        => Assert.Equal(kr, RtmFormBuilder.Kr(neff, ki, trunk), 3);

    [Fact]
    public void Rtm_form_scales_single_phase_receivers_by_the_most_loaded_phase_above_15_percent()
    {
        var a = DomainProject.Receiver(1, "A", 3, 1, 1.0);
        var b = DomainProject.Receiver(2, "B", 1, 1, 1.0);
        var form = RtmFormBuilder.Build("Щ", [a, b], threePhase: true,
            phaseOf: r => r == a ? PhaseLeg.L1 : PhaseLeg.L2);
        // Imbalance (3 − 0)/4 = 75 % > 15 %: Pн of the equivalent group = 3·3 kW.
        Assert.NotNull(form.Note);
        Assert.Equal(9, form.Total.SumPn, 6);
        var even = RtmFormBuilder.Build("Щ", [a, b], threePhase: true, phaseOf: _ => PhaseLeg.All);
        Assert.Null(even.Note);
        Assert.Equal(4, even.Total.SumPn, 6);
    }
}
