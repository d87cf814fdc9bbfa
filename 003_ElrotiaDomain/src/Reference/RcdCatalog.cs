/*
 * Holds a fixed in-memory catalog of residual-current devices and answers lookups by rating, pole
 * count and residual current. Build fills the list once, when the static All property initializes.
 * Rcbo and Rcd both round the requested pole count to 2 or 4 and return the first matching entry,
 * or null. Rcbo also needs an exact curve match, while Rcd ignores the curve and prefers type "AC"
 * over "A".
 */
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Reference;

/*
 * Справочник УЗО (ВДТ) и дифференциальных автоматов (АВДТ).
 */
public sealed record RcdExecution(
    string Series,
    bool   Rcbo,            // дифференциальный автомат (АВДТ) = true
    int    Poles,
    int    RatingA,
    int    ResidualMa,
    string Type,            // "AC" или "A"
    TripCurve? Curve,   // характеристика автомата; null = не объявлена
    string Article)
{
    /// <summary>Короткое представление для вывода.</summary>
    public string Text => Rcbo
        ? $"{Series}-{Poles}П"
        : Type == "AC" ? Series : Series + " " + Type;
}

public static class RcdCatalog
{
    /// <summary>
    /// Initialized once, on first use of the class. Every lookup scans this list linearly.
    /// </summary>
    public static IReadOnlyList<RcdExecution> All { get; } = Build();

    /// <summary>
    /// Finds a device with a built-in breaker. Rating, curve and residual current must all match
    /// exactly, and it never falls back to a nearby size.
    /// </summary>
    public static RcdExecution? Rcbo(int ratingA, int groupPoles, TripCurve curve, int residualMa)
    {
        // A group of 3 or more poles gets a 4-pole device, and anything smaller gets a 2-pole one.
        // For example, 1 maps to 2, 3 maps to 4 and 0 maps to 2.
        var n = groupPoles >= 3 ? 4 : 2;
        // Rcbo(16, 1, TripCurve.C, 10) returns null, because the only 2-pole 16 A entry with 10 mA
        // has curve B.
        return All.FirstOrDefault(r => r.Rcbo && r.Poles == n && r.RatingA == ratingA
                                       && r.Curve == curve && r.ResidualMa == residualMa);
    }

    /// <summary>
    /// Finds a device without a built-in breaker. Only non-Rcbo entries qualify, and the curve is
    /// not checked.
    /// </summary>
    public static RcdExecution? Rcd(int ratingA, int poles, int residualMa)
    {
        var n = poles >= 3 ? 4 : 2;
        // For Rcd(16, 2, 30), both the AC and the A entries match. OrderBy puts AC first, and it
        // is stable, so list order decides ties within each type.
        return All.Where(r => !r.Rcbo && r.Poles == n && r.RatingA == ratingA
                              && r.ResidualMa == residualMa)
                  .OrderBy(r => r.Type == "AC" ? 0 : 1).FirstOrDefault();
    }
    /// <summary>
    /// Entries are added in this order: 2-pole Rcbo, 4-pole Rcbo, type AC devices, then type A
    /// devices. Each Rcbo entry has type "A" and a curve. Each plain device has a null curve.
    /// Articles pad the rating to two digits, so 6 becomes "06".
    /// </summary>
    private static List<RcdExecution> Build()
    {
        var xs = new List<RcdExecution>();

        // Дифференциальные автоматы 2P, характеристики B и C.
        foreach (var (curve, a, harm) in new[]
        {
            ('C', 6, 30), ('C', 10, 30),
            ('B', 16, 10), ('C', 16, 30),
            ('C', 20, 30),
            ('B', 25, 10), ('C', 25, 30),
            ('C', 32, 30),
            ('C', 40, 30), ('C', 40, 100),
            ('C', 50, 100),
            ('C', 63, 100)
        })
            xs.Add(new RcdExecution("УЗО Ад", true, 2, a, harm, "A",
                curve == 'B' ? TripCurve.B : TripCurve.C, $"\u0412\u0414\u0422{a:D2}-{curve}-{harm}"));

        // Дифференциальные автоматы 4P, характеристика C.
        foreach (var (a, harm) in new (int, int)[]
        {
            (6, 10), (10, 10), (10, 30),
            (16, 10), (16, 30), (16, 100), (16, 300),
            (20, 30),
            (25, 30), (25, 100), (25, 300),
            (32, 30), (32, 100),
            (40, 30), (40, 100), (40, 300),
            (50, 30), (50, 100), (50, 300),
            (63, 30), (63, 100), (63, 300)
        })
            xs.Add(new RcdExecution("УЗО А", true, 4, a, harm, "A",
                TripCurve.C, $"\u0412\u0414\u0422{a:D2}-{harm}"));

        // УЗО типа AC без встроенного автомата, 2P и 4P.
        foreach (var (poles, a, harm) in new[]
        {
            (2, 16, 10), (2, 16, 30), (2, 16, 100), (2, 16, 300),
            (2, 25, 10), (2, 25, 30), (2, 25, 100), (2, 25, 300),
            (2, 32, 30), (2, 32, 100),
            (2, 40, 30), (2, 40, 100), (2, 40, 300),
            (2, 50, 30), (2, 50, 100), (2, 50, 300),
            (2, 63, 30), (2, 63, 100), (2, 63, 300),
            (2, 80, 30), (2, 80, 100), (2, 80, 300),
            (2, 100, 100), (2, 100, 300),
            (4, 16, 10), (4, 16, 30), (4, 16, 300),
            (4, 25, 10), (4, 25, 30), (4, 25, 100), (4, 25, 300),
            (4, 32, 30), (4, 32, 100), (4, 32, 300),
            (4, 40, 30), (4, 40, 100), (4, 40, 300),
            (4, 50, 30), (4, 50, 100), (4, 50, 300),
            (4, 63, 30), (4, 63, 100), (4, 63, 300),
            (4, 80, 30), (4, 80, 100), (4, 80, 300),
            (4, 100, 30), (4, 100, 100), (4, 100, 300),
        })
            xs.Add(new RcdExecution("ВД1-63", false, poles, a, harm, "AC", null,
                $"\u0414\u0422\u0417-\u0412\u0414\u0422{poles}-{a:D2}-{harm:D2}"));

        // УЗО типа A без встроенного автомата, 2P и 4P.
        foreach (var (poles, a, harm) in new[]
        {
            (2, 16, 10), (2, 16, 30),
            (2, 25, 10), (2, 25, 30),
            (2, 32, 30),
            (2, 40, 30),
            (2, 50, 30),
            (2, 63, 30), (2, 63, 100),
            (4, 16, 10), (4, 16, 30),
            (4, 25, 10), (4, 25, 30),
            (4, 32, 30),
            (4, 40, 30),
            (4, 50, 30), (4, 50, 100),
            (4, 63, 30), (4, 63, 100),
        })
            xs.Add(new RcdExecution("ВД1-63", false, poles, a, harm, "A", null,
                $"РД-{poles}-{a:D2}-{harm:D2}"));
        // All exposes this list only as IReadOnlyList.
        return xs;
    }
}
