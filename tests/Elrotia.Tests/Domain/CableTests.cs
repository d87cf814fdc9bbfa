using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Tests.Data;

namespace Elrotia.Tests.Domain;

/// <summary>Cable ampacity (005 CableSectionDialog) and section selection (ProjectCalculator).</summary>
[Collection(DataSerial.Name)]
public sealed class CableTests
{
    private static readonly AmpacityInput CopperInAir = new()
    {
        Material = ConductorMaterial.Copper, ThreePhase = true, Method = InstallationMethod.Air, Cores = 5,
    };

    [Theory]
    [InlineData(2.5, 25)]   // ПУЭ 7 табл. 1.3.6, three-core cable in air
    [InlineData(16, 75)]
    [InlineData(95, 220)]
    public void Pue_ampacity_of_copper_cable_in_air_matches_the_table(double mm2, double amps)
    {
        var r = CableAmpacityCalculator.Calculate(AmpacityStandard.Pue, CopperInAir, mm2);
        Assert.Equal(amps, r.AllowedA!.Value, 6);
        Assert.Contains(mm2, CableAmpacityCalculator.Sections(AmpacityStandard.Pue, CopperInAir));
    }

    [Fact]
    public void Ampacity_corrections_for_ambient_ground_cores_and_grouping()
    {
        // ПУЭ 1.3.3: k = √((65 − 35)/(65 − 25)) at 35 °C.
        var hot = CableAmpacityCalculator.Calculate(AmpacityStandard.Pue, CopperInAir with { AmbientC = 35 }, 16);
        Assert.Equal(75 * Math.Sqrt(30.0 / 40), hot.AllowedA!.Value, 6);
        // In the ground the ground column (115 A) is used.
        var ground = CableAmpacityCalculator.Calculate(AmpacityStandard.Pue, CopperInAir with { Method = InstallationMethod.Ground }, 16);
        Assert.Equal(115, ground.AllowedA!.Value, 6);
        // ГОСТ 31996: five cores take k = 0.93.
        var gost = CableAmpacityCalculator.Calculate(AmpacityStandard.Gost31996, CopperInAir, 16);
        Assert.Equal(gost.TableA!.Value * 0.93, gost.AllowedA!.Value, 6);
        // Two parallel cables carry twice one, reduced by their own group factor.
        var two = CableAmpacityCalculator.Calculate(AmpacityStandard.Pue, CopperInAir with { Parallel = 2 }, 16);
        Assert.Equal(2 * 75 * two.Kgroup!.Value, two.AllowedA!.Value, 6);
        Assert.True(two.Kgroup < 1);
    }

    [Theory]
    [InlineData(true, null)]   // XLPE: ПУЭ has no table
    [InlineData(false, 70.0)]  // ambient at the conductor limit
    public void Ampacity_without_data_gives_no_current_and_says_why(bool xlpe, double? ambient)
    {
        var r = CableAmpacityCalculator.Calculate(AmpacityStandard.Pue, CopperInAir with { Xlpe = xlpe, AmbientC = ambient }, 16);
        Assert.Null(r.AllowedA);
        Assert.False(string.IsNullOrEmpty(r.NoData));
    }

    [Theory]
    [InlineData(5)]
    [InlineData(20)]
    [InlineData(21)]
    [InlineData(150)]
    public void SelectSection_picks_the_smallest_section_that_carries_the_current(double amps)
    {
        var s = CableSelector.SelectSection(amps, true, false, "ВВГнг")!.Value;
        Assert.True(CableSelector.GetAllowedCurrent(s, true, false, "ВВГнг") >= amps);
        var smaller = CableSelector.GetAvailableSections("ВВГнг").Where(x => x < s).ToList();
        if (smaller.Count > 0)
            Assert.True(CableSelector.GetAllowedCurrent(smaller[^1], true, false, "ВВГнг") < amps);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-3)]
    public void SelectSection_rejects_a_non_positive_current(double amps)
        => Assert.Throws<ArgumentException>(() => CableSelector.SelectSection(amps, true));

    [Fact]
    public void SelectSection_returns_null_above_the_catalogue_and_parallel_cables_extend_it()
    {
        var largest = CableSelector.GetAvailableSections("ВВГнг")[^1];
        double top = CableSelector.GetAllowedCurrent(largest, true, false, "ВВГнг")!.Value;
        Assert.Null(CableSelector.SelectSection(top + 1, true, false, "ВВГнг"));
        Assert.NotNull(CableSelector.SelectSection(top + 1, true, false, "ВВГнг", parallel: 2));
    }

    /// <summary>
    /// Marks read as written: the hose letter of a GOST 31996 mark is no armour, so a single-core cable
    /// with a polyethylene sheath has its dimensions (TrayPlanner); the spec line (EL_SPEC) names the
    /// flame and smoke class of an «нг-LS» mark.
    /// </summary>
    [Fact]
    public void Cable_marks_decode_to_their_design_and_spec_wording()
    {
        var hose = Elrotia.Domain.Reference.GostCable.Design("КГппвпъгНг")!;
        Assert.Equal(Elrotia.Domain.Reference.CableArmor.None, hose.Armor);
        Assert.True(hose.PolyethyleneHose);
        Assert.NotNull(Elrotia.Domain.Reference.CableDimensions.ByGost("КГппвпъгНг", 1, 2.5));
        Assert.Contains("не распространяющего горение с низким дымо- и газовыделением", CableSpec.Name("ВВГнг-LS", "3х2,5"));
    }
}
