using Obvovio.Core.Lighting;

namespace Elrotia.Domain.Lighting;

/// <summary>КСС: полный срез фотометрического тела плоскостью C / C+180, семантика Obvovio
/// (γ: 0 — надир вниз, 90 — горизонталь). Отрицательный γ — полуплоскость C+180.
/// Чистый домен; рисование — UI.</summary>
public static class KssCurve
{
    /// <summary>Точки среза от −180 до 180 шагом <paramref name="stepDeg"/>; отрицательные углы
    /// берутся из полуплоскости C+180.</summary>
    public static IReadOnlyList<(double Gamma, double Cd)> Section(Photometry p, double c, double stepDeg = 5)
    {
        var pts = new List<(double, double)>();
        for (double g = 180; g > 0; g -= stepDeg)
            pts.Add((-g, p.I(c + 180, g)));
        for (double g = 0; g <= 180 + 1e-9; g += stepDeg)
            pts.Add((g, p.I(c, g)));
        return pts;
    }

    /// <summary>«Круглое» деление шкалы осей: наименьшее из 1·10ⁿ, 1.5·10ⁿ, 2·10ⁿ, 2.5·10ⁿ, 3·10ⁿ,
    /// 4·10ⁿ, 5·10ⁿ, 6·10ⁿ, 8·10ⁿ, 10·10ⁿ, покрывающее <paramref name="maxCd"/> (≤0 → 100).</summary>
    public static double Scale(double maxCd)
    {
        if (!(maxCd > 0)) return 100;
        double mag = Math.Pow(10, Math.Floor(Math.Log10(maxCd)));
        foreach (double f in new[] { 1.0, 1.5, 2, 2.5, 3, 4, 5, 6, 8, 10 })
            if (f * mag >= maxCd - 1e-9) return f * mag;
        return 10 * mag;
    }

    /// <summary>Чистое вниз-светящее тело: сила света в верхней полусфере (|γ|>90)
    /// не превышает <paramref name="share"/> от максимума.</summary>
    public static bool DownwardOnly(IEnumerable<(double Gamma, double Cd)> pts, double share = 0.02)
    {
        var list = pts.ToList();
        double max = list.Count > 0 ? list.Max(x => x.Cd) : 0;
        return max > 0 && list.Where(x => Math.Abs(x.Gamma) > 90).All(x => x.Cd <= share * max);
    }
}
