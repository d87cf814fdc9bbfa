/*
 * Tests ShopParticipation.For, which maps a load in kW to a table row with a range label, Ki,
 * source and status flag, or to null when the load is not positive.
 */
using Elrotia.Data.Norms;

namespace Elrotia.Tests.Data;

public class ShopParticipationTests
{
    [Fact]
    public void FirstRowWhoseUpperBoundHoldsTheLoadWins()
    {
        Assert.Equal(("0–5", 0.60), Pick(3));
        // A load a hair above 5 still maps to the 0–5 row, and 20.5 maps to 20–50.
        Assert.Equal(("0–5", 0.60), Pick(5.0000000001));
        Assert.Equal(("10–20", 0.62), Pick(12));
        Assert.Equal(("20–50", 0.66), Pick(20.5));
    }

    [Fact]
    public void LoadAboveEveryBoundTakesTheLastRow() => Assert.Equal(("свыше 100", 0.70), Pick(5000));

    [Fact]
    public void NoLoadNoHint()
    {
        Assert.Null(ShopParticipation.For(0));
        Assert.Null(ShopParticipation.For(-3));
    }

    [Fact]
    public void HintCarriesSourceAndStatus()
    {
        var h = ShopParticipation.For(8)!;
        Assert.StartsWith("РД 34.20.178-82", h.Source);
        Assert.False(string.IsNullOrEmpty(h.Flag));
    }

    /// <summary>
    /// Reduces a hint to its range label and Ki for compact comparisons.
    /// </summary>
    private static (string, double) Pick(double kw)
    {
        var h = ShopParticipation.For(kw)!;
        return (h.RangeLabel, h.Ki);
    }
}
