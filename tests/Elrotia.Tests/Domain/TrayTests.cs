/*
 * Tests tray fill, size suggestion, conduit sizing and the parts bill. TrayLoads splits each tray
 * where its set of cables changes and rates each span. Conduits fits the smallest pipe and bills
 * it in lengths, while TrayParts counts lengths and corners. The Cable helper lays one cable as a
 * single run along y = 0 on tray 100, so every tray below reuses that id.
 */
using Elrotia.Domain.Plan;
using Elrotia.Domain.Trays;

namespace Elrotia.Tests.Domain;

/// <summary>Tray loads and bill of parts as 004 TrayPlanner computes them.</summary>
public sealed class TrayTests
{
    private static readonly TraySize Small = TrayCatalog.S5[0];   // 50×50, 2500 mm² useful

    private static TrayCableRoute Cable(string label, double mm2, double from, double to) =>
        new(new TrayCable(label, 5, mm2), [new TrayRun(100, new P2(from, 0), new P2(to, 0))]);

    [Fact]
    public void Compute_cuts_the_tray_where_the_cables_change_and_assesses_each_span()
    {
        // A straight 10 m tray with id 100, so the routes from Cable lie on it.
        var tray = new TrayLine(100, [new P2(0, 0), new P2(10, 0)], Small, 2.5);
        // гр.1 covers 0–10 m and гр.2 covers 4–10 m, so the tray is cut at 4 m.
        var load = TrayLoads.Compute([tray], [Cable("гр.1", 2.5, 0, 10), Cable("гр.2", 16, 4, 10)]).Single();

        Assert.Collection(load.Spans,
            s => { Assert.Equal((0, 4), (s.FromM, s.ToM)); Assert.Single(s.Cables); },
            s => { Assert.Equal((4, 10), (s.FromM, s.ToM)); Assert.Equal(2, s.Cables.Count); });
        foreach (var s in load.Spans)
            Assert.Equal(100 * s.Fill.CablesAreaMm2 / Small.UsefulAreaMm2, s.Fill.FillPercent, 0.01);
        Assert.True(load.Spans[1].Fill.CablesAreaMm2 > load.Spans[0].Fill.CablesAreaMm2);
        Assert.True(load.Ok);
        Assert.Equal(2, load.MaxCables);
        // Worst is the span with the greatest fill, returned as the same instance, not as a copy.
        Assert.Same(load.Spans[1], load.Worst);
        Assert.Contains("(норма не более 40%)", load.Worst.Fill.Formula);
    }

    [Fact]
    public void Overfilled_tray_is_not_ok_and_a_larger_size_that_holds_the_cables_is_suggested()
    {
        var tray = new TrayLine(100, [new P2(0, 0), new P2(10, 0)], Small, 2.5);
        // Twelve 16 mm² cables along the whole tray cannot fit the small size.
        var cables = Enumerable.Range(1, 12).Select(i => Cable("гр." + i, 16, 0, 10)).ToList();
        var load = TrayLoads.Compute([tray], cables).Single();
        Assert.False(load.Ok);
        Assert.True(load.CanChange);
        Assert.True(load.Suggested.UsefulAreaMm2 > Small.UsefulAreaMm2);
        // The suggested size is checked again with default options against the worst span's
        // cables, and it passes.
        Assert.True(TrayFill.Check(load.Suggested, load.Worst.Cables, new TrayFillOptions()).Ok);
        Assert.Contains("(норма не более 40%)", load.Worst.Fill.Formula);
    }

    [Fact]
    public void Conduit_is_the_smallest_pipe_within_the_fill_limit_and_billed_in_whole_lengths()
    {
        // As 004 LayingCommands.ReadTraces and SpecCommands size and bill a group's pipe run.
        var cable = new TrayCable("гр.1", 5, 2.5);
        // Area of one cable taken as a circle of its Diameter.
        double area = Math.PI * cable.Diameter * cable.Diameter / 4;
        var run = Conduits.Fit(LayingMethods.Pipe, 10, [cable], false);
        var pipe = run.Pipe!;
        Assert.True(area <= 0.4 * pipe.InnerAreaMm2);
        // TakeWhile assumes the catalog lists pipes from smallest to largest; every pipe before
        // the chosen one must exceed the 40 % limit.
        Assert.All(ConduitCatalog.Pipes.TakeWhile(x => x != pipe), x => Assert.True(area > 0.4 * x.InnerAreaMm2));
        Assert.Equal(100 * area / pipe.InnerAreaMm2, run.FillPercent, 6);

        var parts = Conduits.Parts([run]).Parts;
        // 10 m needs four 3 m lengths, and the quantity is counted in metres: 4 × 3 = 12.
        Assert.Equal(12, parts.Single(x => x.Code == pipe.Code).Quantity);                              // 10 m in 3 m lengths
        // Couplings join adjacent lengths, so four lengths need three.
        Assert.Equal(3, parts.Single(x => x.Code == ConduitCatalog.Coupling(pipe.OuterMm).Code).Quantity);

        // Too many cables for the largest pipe: no size, and the problem says so.
        var full = Conduits.Fit(LayingMethods.Pipe, 10, [cable with { Count = 40 }], false);
        Assert.Null(full.Pipe);
        Assert.NotEmpty(full.Problem);
    }

    [Fact]
    public void Parts_count_three_metre_lengths_and_one_corner_per_bend()
    {
        var a = new TrayLine(1, [new P2(0, 0), new P2(10, 0)], Small, 2.5);
        var b = new TrayLine(2, [new P2(10, 0), new P2(10, 6)], Small, 2.5);
        var bent = TrayParts.Compute([a, b]);
        Assert.True(TrayCatalog.ByCode("GTS 3050.50.70P")!.Perforated);  // a stored code reads back its own row
        // Count sums a code over both lines: the 10 m line needs 4 lengths and the 6 m line needs
        // 2.
        Assert.Equal(18, bent.Count(Small.Code));                         // 4 + 2 lengths of 3 m
        // The lines meet at right angles at (10, 0), which gives one corner part in group 2.
        Assert.Equal(1, bent.Parts.Where(p => p.Group == 2).Sum(p => p.Quantity));
        Assert.Empty(bent.Notes);

        var straight = TrayParts.Compute([a]);
        Assert.Equal(12, straight.Count(Small.Code));
        Assert.DoesNotContain(straight.Parts, p => p.Group == 2);
    }
}
