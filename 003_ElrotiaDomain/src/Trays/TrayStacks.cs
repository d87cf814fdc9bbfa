using System.Globalization;
using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Trays;

/// <summary>Two trays at different levels whose footprints overlap on the plan closer than the clearance allows.</summary>
public sealed record TrayClash(TrayLine Lower, TrayLine Upper, double OverlapM);

/// <summary>Trays stacked over one another: the level of a tray is its bottom, the upper tray must clear the lower
/// one's height plus <see cref="GapM"/> to leave room for laying cables.</summary>
public static class TrayStacks
{
    public const double GapM = 0.1;
    const double StepM = 0.05;
    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public static List<TrayClash> Clashes(IReadOnlyList<TrayLine> trays)
    {
        var res = new List<TrayClash>();
        for (int i = 0; i < trays.Count; i++)
            for (int j = i + 1; j < trays.Count; j++)
                if (Clash(trays[i], trays[j]) is { } c) res.Add(c);
        return res;
    }

    /// <summary>Trays that a tray along <paramref name="pts"/> of <paramref name="size"/> at <paramref name="elevationM"/> would clash with.</summary>
    public static IEnumerable<TrayLine> Blocking(IEnumerable<TrayLine> others, IReadOnlyList<P2> pts, TraySize size, double elevationM)
    {
        var probe = new TrayLine(0, pts, size, elevationM);
        return others.Where(o => Clash(probe, o) is not null);
    }

    public static string Text(TrayLine other, double overlapM) =>
        $"пересекается с лотком {other.Size.Mark} на уровне {TrayLine.LevelText(other.ElevationM)} на длине {overlapM.ToString("0.##", Ru)} м";

    static TrayClash? Clash(TrayLine a, TrayLine b)
    {
        if (Math.Abs(a.ElevationM - b.ElevationM) < 0.005) return null;
        var (lower, upper) = a.ElevationM < b.ElevationM ? (a, b) : (b, a);
        if (upper.ElevationM - lower.ElevationM >= lower.Size.HeightMm / 1000.0 + GapM - 1e-9) return null;
        var overlap = Overlap(a, b);
        return overlap > 1e-9 ? new TrayClash(lower, upper, Math.Round(overlap, 2)) : null;
    }

    // Length of a's centre line that lies within the half-widths of both trays from b's centre line.
    static double Overlap(TrayLine a, TrayLine b)
    {
        if (a.Points.Count < 2 || b.Points.Count < 2) return 0;
        double reach = (a.Size.WidthMm + b.Size.WidthMm) / 2000.0, len = a.LengthM, sum = 0;
        int n = Math.Max(1, (int)Math.Ceiling(len / StepM));
        for (int i = 0; i < n; i++)
            if (b.Locate(a.PointAt((i + 0.5) * len / n).At).Dist <= reach) sum += len / n;
        return sum;
    }
}
