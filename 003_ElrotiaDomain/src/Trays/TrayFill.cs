using System.Globalization;

namespace Elrotia.Domain.Trays;

/// <summary>Провод/кабель для расчёта лотка. <paramref name="DiameterMm"/> задаётся, если геометрия известна, иначе диаметр оценивается по числу жил и сечению.</summary>
public sealed record TrayCable(
    string Label,
    int Cores,
    double SectionMm2,
    int Count = 1,
    double? DiameterMm = null,
    double? MassKgPerM = null,
    Models.ConductorMaterial Material = Models.ConductorMaterial.Copper)
{
    public double Diameter => DiameterMm ?? CableGeometry.OuterDiameterMm(Cores, SectionMm2);
    public double Mass => MassKgPerM ?? CableGeometry.MassKgPerM(Cores, SectionMm2, Material);
    public double AreaMm2 => Math.PI * Diameter * Diameter / 4.0;
    public bool Estimated => DiameterMm is null;
}

/// <summary>Параметры расчёта: допустимое заполнение и предельное сечение кабелей для укладки в несколько слоёв.</summary>
public sealed record TrayFillOptions(double LimitPercent = 40.0, double MultiLayerMaxSectionMm2 = 16.0);

/// <summary>Результат проверки лотка под набор кабелей. Запись расчёта заполнения выдаётся в <see cref="Formula"/>.</summary>
public sealed record TrayFillResult(
    TraySize Tray,
    int CableCount,
    double CablesAreaMm2,
    double FillPercent,
    double LimitPercent,
    double CablesMassKgPerM,
    double TotalMassKgPerM,
    double LargeDiametersMm,
    IReadOnlyList<string> Problems,
    bool EstimatedDiameters)
{
    public bool Ok => Problems.Count == 0;

    public string Formula
    {
        get
        {
            var ru = CultureInfo.GetCultureInfo("ru-RU");
            return $"{CablesAreaMm2.ToString("0.#", ru)} мм² / {Tray.UsefulAreaMm2.ToString("0.#", ru)} мм² = {FillPercent.ToString("F2", ru)}% (норма не более {LimitPercent.ToString("F0", ru)}%)";
        }
    }
}

/// <summary>
/// Расчёт заполнения кабельного лотка: площадь сечения кабелей, масса и условия укладки.
/// </summary>
public static class TrayFill
{
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Проверяет лоток под перечень кабелей: заполнение, массу и предельные условия укладки.</summary>
    public static TrayFillResult Check(TraySize tray, IEnumerable<TrayCable> cables, TrayFillOptions? options = null)
    {
        options ??= new TrayFillOptions();
        var list = cables.Where(d => d.Count > 0 && d.Cores > 0 && d.SectionMm2 > 0).ToList();
        var cableArea = list.Sum(d => d.AreaMm2 * d.Count);
        var fill = tray.UsefulAreaMm2 > 0 ? cableArea / tray.UsefulAreaMm2 * 100.0 : 0.0;
        var cablesMass = list.Sum(d => d.Mass * d.Count);
        var largeDiameters = list.Where(d => d.SectionMm2 > options.MultiLayerMaxSectionMm2 + 1e-9).Sum(d => d.Diameter * d.Count);
        var problems = new List<string>();
        if (fill > options.LimitPercent + 1e-9)
            problems.Add($"Заполнение {fill.ToString("F2", Ru)}% выше нормы ({options.LimitPercent.ToString("F0", Ru)}%)");
        if (largeDiameters > tray.WidthMm + 1e-9)
            problems.Add($"Суммарный диаметр кабелей сечением более {options.MultiLayerMaxSectionMm2.ToString("F0", Ru)} мм² (укладка не более одного слоя) {largeDiameters.ToString("F1", Ru)} мм больше ширины лотка {tray.WidthMm} мм");
        var thickest = list.Where(d => d.Diameter > tray.HeightMm + 1e-9).OrderByDescending(d => d.Diameter).FirstOrDefault();
        if (thickest is not null) problems.Add($"Кабель «{thickest.Label}» диаметром {thickest.Diameter.ToString("F0", Ru)} мм больше высоты лотка {tray.HeightMm} мм");
        return new TrayFillResult(tray, list.Sum(d => d.Count), Math.Round(cableArea, 1), Math.Round(fill, 2), options.LimitPercent, Math.Round(cablesMass, 3), Math.Round(cablesMass + tray.MassKgPerM, 3), Math.Round(largeDiameters, 1), problems, list.Any(d => d.Estimated));
    }

    /// <summary>Перебирает типоразмеры лотка заданной высоты и возвращает первый, прошедший проверку.</summary>
    public static TrayFillResult? Select(bool perforated, int heightMm, IEnumerable<TrayCable> cables, TrayFillOptions? options = null)
    {
        var list = cables.ToList();
        foreach (var tray in TrayCatalog.Sizes(perforated, heightMm)) { var check = Check(tray, list, options); if (check.Ok) return check; }
        return null;
    }

    /// <summary>Из подходящих лотков всех высот выбирает лоток минимальной массы (при равной массе — минимальной ширины).</summary>
    public static TrayFillResult? SelectBest(bool perforated, IEnumerable<TrayCable> cables, TrayFillOptions? options = null)
    {
        var list = cables.ToList();
        return TrayCatalog.Heights(perforated)
            .Select(h => Select(perforated, h, list, options)!)
            .Where(d => d is not null)
            .OrderBy(d => d!.Tray.MassKgPerM)
            .ThenBy(d => d!.Tray.WidthMm)
            .FirstOrDefault();
    }
}
