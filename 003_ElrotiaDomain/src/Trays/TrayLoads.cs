using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Trays;

/// A tray with its loaded intervals and the size suggested for it.
public sealed record TrayLoad(
    TrayLine Tray,
    IReadOnlyList<TraySpan> Spans,
    TraySize Suggested)
{
    /// No interval is overloaded.
    public bool Ok => Spans.All(d => d.Fill.Ok);

    /// Nothing is routed through the tray at all.
    public bool Empty => Spans.All(d => d.Cables.Count == 0);

    /// The loaded interval that drives a size change - overloaded ones first, then the fullest;
    /// null when nothing is routed through the tray.
    public TraySpan Worst => Spans
        .Where(d => d.Cables.Count > 0)
        .OrderBy(d => d.Fill.Ok ? 1 : 0)
        .ThenByDescending(d => d.Fill.FillPercent)
        .FirstOrDefault();

    /// Most cables lying together in any interval.
    public int MaxCables => Spans.Count > 0 ? Spans.Max(d => d.Fill.CableCount) : 0;

    /// The highest total mass per metre of any interval; the tray's own mass when it has none.
    public double MaxMassKgPerM => Spans.Count > 0 ? Spans.Max(d => d.Fill.TotalMassKgPerM) : Tray.Size.MassKgPerM;

    /// The support check of the tray at its heaviest load.
    public TraySupportCheck Support => TraySupports.Check(Tray, MaxMassKgPerM);

    /// The other tray stacked within clash height, as a short note - null when there is none.
    public string? Clash { get; init; }

    /// Whether the suggested size is a different one than the tray has.
    public bool CanChange => Suggested is not null && Suggested.Code != Tray.Size.Code;
}

/// <summary>
/// Computes the load of each tray from the cable routes that run along it.
/// </summary>
public static class TrayLoads
{
    const double Eps = 1e-6;

    /// The first catalogue size at the tray's height that holds every loaded interval; failing
    /// that, the lightest size of the same perforation at any height that does. Null when nothing
    /// is loaded or no size holds it.
    static TraySize? Suggest(TraySize now, IReadOnlyList<TraySpan> spans, TrayFillOptions o)
    {
        var loaded = spans.Where(d => d.Cables.Count > 0).ToList();
        if (loaded.Count == 0) return null;

        var fits = TrayCatalog.Sizes(now.Perforated, now.HeightMm)
            .FirstOrDefault(t => loaded.All(d => TrayFill.Check(t, d.Cables, o).Ok));
        if (fits is null)
        {
            fits = TrayCatalog.S5.Where(d => d.Perforated == now.Perforated)
                .Where(t => loaded.All(d => TrayFill.Check(t, d.Cables, o).Ok))
                .OrderBy(d => d.MassKgPerM).ThenBy(d => d.WidthMm)
                .FirstOrDefault();
        }
        return fits is null ? null : TrayCatalog.SameExecution(fits, now);
    }

    /// Every tray of the list with its loaded intervals, their assessment, the suggested size and
    /// a note on any tray stacked too close to it.
    public static IReadOnlyList<TrayLoad> Compute(
        IEnumerable<TrayLine> trays, IEnumerable<TrayCableRoute> cables, TrayFillOptions? options = null)
    {
        // The 40% default unless the caller has chosen options; a tray's own limit overrides either.
        var o = options ?? new TrayFillOptions(40, 16);
        var all = cables.ToList();
        var result = new List<TrayLoad>();
        var list = trays as IReadOnlyList<TrayLine> ?? trays.ToList();
        var clashes = TrayStacks.Clashes(list);
        foreach (var tray in list)
        {
            var limit = tray.LimitPercent ?? o.LimitPercent;
            var to = o with { LimitPercent = limit };

            // Each cable with the interval it lies over on this tray.
            var on = new List<(TrayCable Cable, double From, double To)>();
            foreach (var r in all)
            {
                foreach (var run in r.Runs.Where(d => d.TrayHandle == tray.Handle))
                {
                    var s = tray.Locate(run.From).M;
                    var e = tray.Locate(run.To).M;
                    if (Math.Abs(s - e) > Eps)
                        on.Add((r.Cable, Math.Min(s, e), Math.Max(s, e)));
                }
            }

            // The tray's own length is cut where the set of cables changes; each piece is
            // assessed for what lies over it.
            var length = tray.LengthM;
            var cuts = new List<double> { 0, length };
            foreach (var (_, s, e) in on) { cuts.Add(s); cuts.Add(e); }
            cuts.Sort();

            var spans = new List<TraySpan>();
            var start = 0.0;
            List<TrayCable>? current = null;
            for (var i = 1; i < cuts.Count; i++)
            {
                if (cuts[i] - cuts[i - 1] <= Eps) continue;
                var mid = (cuts[i] + cuts[i - 1]) / 2;
                var set = on.Where(t => t.From < mid && mid < t.To).Select(t => t.Cable).ToList();
                if (current is not null && !SameSet(current, set))
                {
                    spans.Add(new(start, cuts[i - 1], current, TrayFill.Check(tray.Size, current, to)));
                    start = cuts[i - 1];
                }
                current = set;
            }
            if (current is not null)
                spans.Add(new(start, length, current, TrayFill.Check(tray.Size, current, to)));

            var clash = clashes.FirstOrDefault(d => ReferenceEquals(d.Lower, tray) || ReferenceEquals(d.Upper, tray));
            result.Add(new(tray, spans, Suggest(tray.Size, spans, to))
            {
                Clash = clash is null ? null : TrayStacks.Text(ReferenceEquals(clash.Lower, tray) ? clash.Upper : clash.Lower, clash.OverlapM),
            });
        }
        return result;
    }

    /// Lanes for drawing: each cable on the tray gets its own offset across the tray, with its runs
    /// along the tray joined where they touch.
    public static IReadOnlyList<TrayLane> Lanes(TrayLine tray, IEnumerable<TrayCableRoute> cables)
    {
        var on = new List<(TrayCableRoute Cable, List<(double From, double To)> Runs)>();
        foreach (var r in cables)
        {
            var runs = new List<(double From, double To)>();
            foreach (var run in r.Runs.Where(d => d.TrayHandle == tray.Handle))
            {
                var s = tray.Locate(run.From).M;
                var e = tray.Locate(run.To).M;
                if (Math.Abs(s - e) > Eps)
                    runs.Add((Math.Min(s, e), Math.Max(s, e)));
            }
            if (runs.Count == 0) continue;

            // One cable along a stretch of its tray is one lane, not one per coupling between its
            // pieces.
            runs.Sort((x, y) => x.From.CompareTo(y.From));
            var joined = new List<(double From, double To)> { runs[0] };
            for (var i = 1; i < runs.Count; i++)
            {
                var last = joined[^1];
                if (runs[i].From <= last.To + 0.001) joined[^1] = (last.From, Math.Max(last.To, runs[i].To));
                else joined.Add(runs[i]);
            }
            on.Add((r, joined));
        }

        var lanes = new List<TrayLane>();
        if (on.Count == 0) return lanes;

        var stagger = Math.Max(0, tray.Size.WidthMm / 1000.0 - 0.03);
        var step = on.Count > 1 ? Math.Min(0.025, stagger / (on.Count - 1)) : 0;
        for (var i = 0; i < on.Count; i++)
        {
            var dy = (i - (on.Count - 1) / 2.0) * step;
            foreach (var (f, t) in on[i].Runs)
                lanes.Add(new TrayLane(on[i].Cable, dy, f, t));
        }
        return lanes;
    }

    /// Whether both lists hold the same cables, repeats counted, in any order.
    static bool SameSet(List<TrayCable> a, List<TrayCable> b)
    {
        if (a.Count != b.Count) return false;
        var left = new List<TrayCable>(b);
        foreach (var t in a)
            if (!left.Remove(t)) return false;
        return true;
    }
}
