/*
 * Decides whether a circuit breaker trips on the minimum single-phase fault at the far end of a
 * line by comparing an estimated fault current with Margin × trip multiple × rating. The estimate
 * comes from one of three routes: a point of the project-wide network (CheckGost), the group
 * line's farthest L/S ratio (CheckPath), or a length-and-section formula (Check via
 * MinSinglePhaseA). CheckGroup tries them in that order and reports the longest path through its
 * out parameter. Each route returns a ShortCircuitCheck with the current, the requirement, a
 * verdict and a Russian message.
 */
using System.Globalization;
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

public static class ShortCircuitCalculator
{
    /// <summary>
    /// Worked example: trip multiple 10 and a 16 A breaker give 1.1 × 10 × 16 = 176 A required.
    /// </summary>
    public const double Margin = 1.1;   // запас по кратности

    /// <summary>
    /// Used for the decimal comma in the message numbers that pass Ru explicitly.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Any material other than aluminium gets the 0.018 value.
    /// </summary>
    public static double Rho20(ConductorMaterial m) => m == ConductorMaterial.Aluminium ? 0.027 : 0.018;

    // Ksec — поправка по сечению
    public static double Ksec(double sectionMm2)
    {
        // Stepwise factor that shrinks as the section grows, for example 120 mm² gives 0.9 and 300
        // mm² gives 0.72.
        if (sectionMm2 <= 95) return 1.0;
        if (sectionMm2 <= 120) return 0.9;
        if (sectionMm2 <= 150) return 0.85;
        if (sectionMm2 <= 185) return 0.8;
        if (sectionMm2 <= 240) return 0.75;
        return 0.72;
    }

    /// <summary>
    /// For n = 2 this is 4 × 1 / 2 = 2.0 and for n = 3 about 2.67; zero or negative counts fall to
    /// 1.0.
    /// </summary>
    public static double Kpar(int n) => n > 1 ? 4.0 * (n - 1) / n : 1.0;   // поправка на параллельные жилы

    // минимальный Ik1 при однофазном КЗ в конце линии
    public static double MinSinglePhaseA(double phaseVoltageV, double lengthM, double sectionMm2,
        ConductorMaterial material, int parallel = 1, double m = 1.0)
    {
        // A non-positive length or section gives infinity, so any requirement is met.
        if (lengthM <= 0 || sectionMm2 <= 0) return double.PositiveInfinity;
        // Worked example: 230 V, 50 m, 2.5 mm² copper, m = 1 gives 0.8 × 230 × 2.5 / (1.5 × 0.018
        // × 2 × 50) = 460 / 2.7 ≈ 170.4 A.
        return 0.8 * phaseVoltageV * sectionMm2 * Ksec(sectionMm2) * Kpar(parallel)
             / (1.5 * Rho20(material) * (1 + m) * lengthM);
    }

    public static double MaxLengthM(double phaseVoltageV, double sectionMm2, ConductorMaterial material,
        double requiredA, int parallel = 1, double m = 1.0)
    {
        // Same formula as MinSinglePhaseA, solved for length; with 176 A required the cable above
        // reaches 460 / 9.504 ≈ 48.4 m.
        if (requiredA <= 0.0 || sectionMm2 <= 0) return double.PositiveInfinity;
        return 0.8 * phaseVoltageV * sectionMm2 * Ksec(sectionMm2) * Kpar(parallel)
             / (1.5 * Rho20(material) * (1 + m) * requiredA);
    }

    // Критерий для пути «точка → приёмник» по отношению L/S.
    public static ShortCircuitCheck CheckPath(TripCurve curve, int ratingA, double lOverS, double pathLengthM,
        ConductorMaterial material, double? phaseVoltageV = null, bool distribution = false)
    {
        // Without an explicit voltage, Mains.PhaseV() supplies it.
        var v = phaseVoltageV ?? Mains.PhaseV();
        // Uses a fixed 2.0 in place of (1 + m) and no Ksec or Kpar, because L/S already combines
        // length and section; a non-positive ratio counts as unlimited current.
        var minA = lOverS > 0 ? 0.8 * v / (1.5 * Rho20(material) * 2.0 * lOverS) : double.PositiveInfinity;
        var requiredA = RequiredTripA(curve, ratingA, distribution);
        // The 1e-9 tolerance lets values equal up to rounding pass.
        var ok = minA + 1e-9 >= requiredA;
        var curveName = TripCurves.Letter(curve);
        // The failure sentence is appended only when the check fails, and the B-breaker hint is
        // left out when the curve is already B.
        var text = $"Петля выделена из схемы: {pathLengthM.ToString("0.#", Ru)} м, Ik,min ≈ {minA.ToString("0.#", Ru)} А " +
                   $"(срабатывание до {TripCurves.MaxMultiple(curve):0.#}×, {ratingA} А ≥ {requiredA.ToString("0.#", Ru)} А — " +
                   $"({curveName}{ratingA})). " + (ok ? ""
                   : "Недотягивает — по расчёту майнер сгорит; нужны бо́льшое сечение, короче линия" +
                     (curve == TripCurve.B ? "" : " или B-выключатель") + ".");
        // No maximum length is computed on this route, hence NaN.
        return new ShortCircuitCheck(minA, requiredA, double.NaN, ok, text);
    }

    // ГОСТ: то же правило, но Ik1 на приёмнике берётся из рассчитанной сети всей схемы проекта.
    public static ShortCircuitCheck? CheckGost(ScPoint end, TripCurve curve, int ratingA, bool distribution = false)
    {
        // Null tells CheckGroup to fall back to the local estimates.
        if (end.Ik1Min is not { } ik1min) return null;  // Ik1 не рассчитан
        // For example 0.35 kA becomes 350 A.
        var ikA = ik1min * 1000;  // кА → А
        var requiredA = RequiredTripA(curve, ratingA, distribution);
        var ok = ikA + 1e-9 >= requiredA;
        var curveName = TripCurves.Letter(curve);
        // Each note is prefixed by its origin, duplicates are dropped and at most five are kept.
        var notes = end.Notes.Select(b => (b.Origin == ValueOrigin.Missing ? "нет данных: " : "принято: ") + b.Text)
            .Distinct().Take(5).ToList();
        var text =
            $"{(distribution ? "Расч. Ik1 ГОСТ (5 с)" : "Расч. Ik1 ГОСТ (ср. воздействия)")}: {ikA.ToString("0.#", Ru)} А " +
            $"(цепочка{(distribution ? "" : " вся схема")}, {end.Opts.Text}); " +
            $"срабатывание до {Multiple(curve, distribution):0.#}×, {ratingA} А ≥ {requiredA.ToString("0.#", Ru)} А — " +
            $"({curveName}{ratingA}, отключение за {(distribution ? "5 с" : "0,4 с")}). " + (ok ? ""
                : "Недотягивает — по расчёту майнер сгорит; нужны бо́льшое сечение, короче линия" +
                  (curve == TripCurve.B ? "" : " или B-выключатель") + ".") +
            (notes.Count > 0 ? " | " + string.Join(" | ", notes) : "");
        // ByGost marks results taken from the project network.
        return new ShortCircuitCheck(ikA, requiredA, double.NaN, ok, text) { ByGost = true };
    }

    /// <summary>
    /// Distribution lines use the 5-second multiple, others the ordinary maximum multiple.
    /// </summary>
    public static double Multiple(TripCurve curve, bool distribution) =>
        distribution ? TripCurves.MaxMultiple5s(curve) : TripCurves.MaxMultiple(curve);

    // запас 10 % (Margin) заложен в сам критерий Ik1 ≥ 1,1×k×In.
    public static double RequiredTripA(TripCurve curve, int ratingA, bool distribution = false) =>
        Margin * Multiple(curve, distribution) * ratingA;

    /// <summary>
    /// Uses m = 1 and the non-distribution requirement, and also reports the longest length that
    /// would still pass.
    /// </summary>
    public static ShortCircuitCheck Check(TripCurve curve, int ratingA, double lengthM, double sectionMm2,
        ConductorMaterial material, int parallel = 1, double? phaseVoltageV = null)
    {
        var v = phaseVoltageV ?? Mains.PhaseV();
        var minA = MinSinglePhaseA(v, lengthM, sectionMm2, material, parallel);
        var requiredA = RequiredTripA(curve, ratingA);
        var lmax = MaxLengthM(v, sectionMm2, material, requiredA, parallel);
        var ok = minA + 1e-9 >= requiredA;
        var curveName = TripCurves.Letter(curve);
        var text = $"Ik,min ≈ {minA.ToString("0.#", Ru)} А при фаза-PE (нулевой) на приёмнике; по ПУЭ срабатывание до {TripCurves.MaxMultiple(curve):0.#}×, " +
                   $"автомат {ratingA} А сработает при ≥ {requiredA.ToString("0.#", Ru)} А ({curveName}{ratingA}); L ≤ {lmax.ToString("0.#", Ru)} м. " +
                   (ok ? "" : "Недотягивает — по расчёту майнер сгорит; нужны бо́льшое сечение, короче линия" +
                              (curve == TripCurve.B ? "" : " или автомат B") + ".");
        return new ShortCircuitCheck(minA, requiredA, lmax, ok, text);
    }

    // Проверка по самому длинному пути до приёмника — только вердикт, сечение и автомат не меняются.
    // Если известна точка шины, Ik1 берётся из рассчитанной сети всей схемы; иначе — по отношению L/S
    // линии группы или по формуле Ik,min(L, S).
    public static ShortCircuitCheck? CheckGroup(PanelGroup g, out double pathLengthM,
        ScPoint? bus = null, string panelName = "")
    {
        // The out value must be set before any early null return.
        pathLengthM = 0;
        // Without receivers, a positive section or a positive breaker rating there is nothing to
        // check.
        if (g.Receivers.Count == 0 || g.CableSectionMm2 is not { } section || section <= 0 || g.BreakerCurrentA is not { } ra || ra <= 0)
            return null;
        // With a bus whose Ik1 is unknown, the result is null instead of a fallback estimate.
        if (bus is { Ik1Unknown: true }) return null;  // ГОСТ: без данных источника считать нечем
        if (bus != null)
        {
            var end = ScNetwork.EndOf(bus, g, panelName);
            // If no end point or no Ik1 is found, control falls through to the L/S and formula
            // routes.
            if (end != null && CheckGost(end, g.BreakerCurve, ra) is { } viaGost)
            {
                // Path length is the longest tree branch, else the flat cable length, else 0.
                var branchPaths = GroupLineCalculator.Tree(g) is { Count: > 0 } tree
                    ? GroupLineCalculator.PathLengths(tree).Values
                    : g.CableLengthM is { } flat ? [flat] : [0];
                pathLengthM = branchPaths.DefaultIfEmpty(0).Max();
                return viaGost;
            }
        }
        var material = CableCatalog.MaterialOf(g.CableType);
        var gl = GroupLineCalculator.Calculate(g);
        // Only taken when the group line calculation produced a voltage drop.
        if (gl is { MaxDu: not null })
        {
            // линия группы рассчитана так же, как при подборе по ΔU
            var worst = gl.Drops.OrderByDescending(d => d.PathLengthM).First(); // самый длинный путь до приёмника
            pathLengthM = worst.PathLengthM;
            return CheckPath(g.BreakerCurve, ra, gl.FarthestLoverS, worst.PathLengthM, material);
        }
        // The last route needs a positive cable length; parallel count is raised to at least 1.
        if (g.CableLengthM is not { } l || l <= 0) return null;
        pathLengthM = l;
        return Check(g.BreakerCurve, ra, l, section, material, Math.Max(1, g.CableParallel));
    }
}
