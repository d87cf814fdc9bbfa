using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;
using Elrotia.Tests.Data;

namespace Elrotia.Tests.Domain;

/// <summary>Breaker and RCD selection as 005 PanelViewModel/CableSectionDialog and 004 SchemeMapping call it.</summary>
[Collection(DataSerial.Name)]
public sealed class ProtectionTests
{
    [Theory]
    [InlineData(17.0, null, 20)]     // next standard rating up
    [InlineData(16.0, null, 16)]     // a standard value is kept
    [InlineData(0.5, null, 6)]       // the smallest rating
    [InlineData(17.0, 18.0, null)]   // the next rating is above the allowed maximum
    [InlineData(1700.0, null, null)] // above the series
    public void SelectRating_picks_the_next_standard_rating(double min, double? max, int? expected)
        => Assert.Equal(expected, ProtectionSelector.SelectRating(min, max));

    [Fact]
    public void SelectBreakerCurrent_adds_ten_percent_and_rejects_no_current()
    {
        Assert.Equal(25, ProtectionSelector.SelectBreakerCurrent(20));   // 22 A → 25 A
        Assert.Throws<ArgumentException>(() => ProtectionSelector.SelectBreakerCurrent(0));
        Assert.Equal(ProtectionSelector.MaxCurrent, ProtectionSelector.GetStandardCurrents()[^1]);
    }

    [Fact]
    public void Common_rcd_over_two_groups_is_rated_by_the_breakers_and_found_in_the_catalogue()
    {
        var sub = DomainProject.TwoPanels().Panels[1];
        foreach (var g in sub.Groups) { g.BreakerCurrentA = 16; g.CalculatedCurrentA = 5; }
        var rcd = CommonRcd.Create(sub);
        foreach (var g in sub.Groups) CommonRcd.Assign(g, rcd);

        Assert.Same(rcd, CommonRcd.Of(sub.Groups[0]));
        Assert.Equal(4, CommonRcd.Poles(sub, rcd));          // a three-phase group is in the block
        Assert.Equal(32, CommonRcd.BreakersSumA(sub, rcd));  // L1: 16 (lamps) + 16 (pump)
        Assert.Equal(40, CommonRcd.RatingA(sub, rcd));
        Assert.Equal(0.25 + 0.45, CommonRcd.LeakageMa(sub, rcd), 6); // 0.01 mA/m per working core
        Assert.NotNull(RcdCatalog.Rcd(40, 4, 30));
        Assert.Null(RcdCatalog.Rcd(41, 4, 30));

        // An incoming breaker below the sum of the group breakers is the overload basis.
        sub.IncomingBreakerCurrentA = 25;
        Assert.Equal(25, CommonRcd.RatingA(sub, rcd));
        // Leaving the block: the group no longer has the RCD.
        CommonRcd.Assign(sub.Groups[0], null);
        Assert.Null(CommonRcd.Of(sub.Groups[0]));
        Assert.Single(CommonRcd.Groups(sub, rcd));
    }
}
