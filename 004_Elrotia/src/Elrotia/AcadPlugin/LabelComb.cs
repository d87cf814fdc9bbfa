using System;
using System.Collections.Generic;
using System.Linq;
using Elrotia.Domain.Plan;

namespace Elrotia.AcadPlugin;

/// <summary>
/// Rules of the label comb, in paper mm: the steepest leader (degrees from the horizontal), the
/// label text height, the pitch between stacked shelves, the shortest leader rise, the gaps
/// between labels across and along, the shelf overhang, and the search budget (candidate places).
/// </summary>
public sealed record CombOptions(double MaxAngleDeg, double TextHeight, double RowPitch, double MinRise, double GapX, double GapY, double Overhang, int MaxSteps)
{
    /// <summary>How far up a shelf may move from its symbol.</summary>
    public double MaxSlide { get; init; } = 40;

    /// <summary>The same rules in drawing units (<paramref name="k"/> units per paper mm).</summary>
    public CombOptions Scaled(double k) => this with
    {
        TextHeight = TextHeight * k, RowPitch = RowPitch * k, MinRise = MinRise * k, GapX = GapX * k, GapY = GapY * k, Overhang = Overhang * k, MaxSlide = MaxSlide * k,
    };
}

/// <summary>A label to place: the centre of its symbol and the length of its shelf.</summary>
public sealed record CombLabel(P2 At, double Extent);

/// <summary>Where a label went: whether a free place was found, the leader start, the elbow and the side of the shelf.</summary>
public sealed record CombPlace(bool Clean, P2 Start, P2 Elbow, bool Left);

/// <summary>
/// Arranges leader labels as a comb: each shelf goes up from its symbol at the allowed slope,
/// to the right or the left, at the first height where it overlaps no shelf placed before and
/// stays inside the area; a label with no such place is left as it is (not clean).
/// </summary>
public static class LabelComb
{
    public static List<CombPlace> Arrange(IReadOnlyList<CombLabel> labels, double minX, double minY, double maxX, double maxY, CombOptions o)
    {
        var placed = new List<(double X0, double Y0, double X1, double Y1)>();
        var result = new CombPlace[labels.Count];
        double slope = Math.Tan(Math.Max(5, Math.Min(85, o.MaxAngleDeg)) * Math.PI / 180);
        int budget = o.MaxSteps;
        foreach (int i in Enumerable.Range(0, labels.Count).OrderBy(i => labels[i].At.X).ThenBy(i => labels[i].At.Y))
        {
            var l = labels[i];
            result[i] = new CombPlace(false, l.At, l.At, false);
            for (double rise = o.MinRise; rise <= Math.Max(o.MinRise, o.MaxSlide) && budget > 0; rise += Math.Max(o.RowPitch, 1e-9))
            {
                bool found = false;
                foreach (bool left in new[] { false, true })
                {
                    budget--;
                    double run = rise / slope;
                    var elbow = new P2(l.At.X + (left ? -run : run), l.At.Y + rise);
                    double x0 = left ? elbow.X - l.Extent - o.Overhang : elbow.X, x1 = left ? elbow.X : elbow.X + l.Extent + o.Overhang;
                    var box = (x0 - o.GapX, elbow.Y - o.GapY, x1 + o.GapX, elbow.Y + o.TextHeight + o.GapY);
                    if (x0 < minX || x1 > maxX || elbow.Y < minY || elbow.Y + o.TextHeight > maxY) continue;
                    if (placed.Any(p => p.X0 < box.Item3 && box.Item1 < p.X1 && p.Y0 < box.Item4 && box.Item2 < p.Y1)) continue;
                    placed.Add(box);
                    result[i] = new CombPlace(true, l.At, elbow, left);
                    found = true;
                    break;
                }
                if (found) break;
            }
        }
        return result.ToList();
    }
}
