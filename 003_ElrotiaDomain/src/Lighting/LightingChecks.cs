using System.Globalization;
using Elrotia.Domain.Models;
using Elrotia.Domain.Calculators;

namespace Elrotia.Domain.Lighting;

public sealed record LightingCheck(CheckStatus Status, string Text);

/// <summary>
/// Критерий сверки освещённости с нормой (СП 52.13330): по средней или по минимальной E.
/// </summary>
public static class LightingCriterion
{
    /// <summary>По средней E: норма средняя (СП 52) или проект ведётся по средней (гибрид-сверка).</summary>
    public static bool ByAverage(NormRow? norm)
        => norm?.AverageNorm == true || DesignSettings.Current.LightingByAverage;

    /// <summary>Проект сверяется по средней, хотя норма — минимальная (гибрид).</summary>
    public static bool ByProjectChoice(NormRow? norm)
        => norm?.AverageNorm != true && DesignSettings.Current.LightingByAverage;

    /// <summary>Неравномерность по месту (СП 52): 0.6 — работа; 0.4 — общая/возм.; ниже 0.4 — не выполняется.</summary>
    public const double U0Work = 0.6;
    public const double U0Pass = 0.4;
}

/// <summary>
/// Проверки освещения помещения: норма освещённости, равномерность, удельная мощность,
/// световая отдача, пристенная зона, LED-драйверы.
/// </summary>
public static class LightingChecks
{
    public static IReadOnlyList<LightingCheck> Check(
        RoomLighting light, double requiredLx, LayoutOption opt, double powerW,
        double efficacy, double areaM2, double perimeterM, double hM, bool led = true,
        double? nearWallEMin = null)
    {
        var items = new List<LightingCheck>();
        double margin = opt.Result.MarginM;
        double target = DesignSettings.Current.LightingWallMarginM;

        // Отступ светильников от стен; принятый отступ показывается, только если фактический меньше.
        items.Add(new LightingCheck(CheckStatus.Info,
            $"разметка светильников {Loc(margin)} м" +
            (margin < target - 1e-6 ? " (норма общего заполнения " + Loc(target) + " м)" : "") +
            ": E по рабочей области считается как общий заполняющий расчёт в рисках стен — без краевого занижения"));

        // Пристенная зона при заметном отступе от стен.
        if (nearWallEMin is { } nz && margin > 0.500001)
            items.Add(new LightingCheck(CheckStatus.Info,
                $"ЛВД по световым проёмам: зона ближе ~{Loc(margin)} м от стены (≈ стороны S и P) недорасчитывается " +
                $"до ~{nz:0} лк (сечение «дальше стороны L = общая E»); норма E зоны не ниже 1 % соответствующего верхнего значения (верх света)"));

        // Норма и оценка. По средней (норма «средняя» СП 52 / гибрид) — сверка по Emedium,
        // а не по минимальной, иначе проект якобы проваливался бы на норме, которая считается по средней.
        var normRow = light.Norm;
        bool byAverage = LightingCriterion.ByAverage(normRow);
        bool asProject = LightingCriterion.ByProjectChoice(normRow);
        double checkedEval = byAverage ? opt.Result.EAvg : opt.Result.EMin;
        string evalLabel = byAverage ? "E средняя (Emedium)" : "E мин.";
        string basis = asProject
            ? "по выбору расчёта: средняя при минимальной норме"
            : byAverage ? "норма по средней, СП 52" : "норма по минимальной";

        if (checkedEval >= requiredLx - 1e-6)
            items.Add(new LightingCheck(CheckStatus.Ok,
                $"{evalLabel} = {checkedEval:0} ≥ {requiredLx:0} лк ({basis})"));
        else
            items.Add(new LightingCheck(normRow is { OptimalResidential: true } ? CheckStatus.Warning : CheckStatus.Fail,
                $"{evalLabel} = {checkedEval:0} < {requiredLx:0} лк" +
                (normRow is { OptimalResidential: true } ? " — оптимально по СанПиН (жилые)" : "")));

        items.Add(new LightingCheck(CheckStatus.Info,
            $"E ср = {opt.Result.EAvg:0} лк, E макс = {opt.Result.EMax:0} лк, U0 = {opt.Result.U0:0.00}, отражённый (косвенный) свет = {opt.Result.IndirectLx:0} лк"));

        if (asProject)
        {
            // При сверке по средней по выбору проекта дополнительно оцениваются E мин. и равномерность U0.
            double u0 = opt.Result.U0;
            // Минимальная E ниже нормы — отмечается справочно.
            if (opt.Result.EMin < requiredLx - 1e-6)
                items.Add(new LightingCheck(CheckStatus.Info,
                    $"забракованы: характерная E мин = {opt.Result.EMin:0} < {requiredLx:0} лк ниже норматива — добавьте мощность/точки"));
            items.Add(u0 >= LightingCriterion.U0Work - 1e-9
                ? new LightingCheck(CheckStatus.Ok, $"неравномерность по месту {u0:0.00} ≥ {LightingCriterion.U0Work:0.0} — работа оборудована")
                : u0 >= LightingCriterion.U0Pass - 1e-9
                    ? new LightingCheck(CheckStatus.Info, $"неравномерность по месту {u0:0.00} — общая (< {LightingCriterion.U0Work:0.0} для работ), без работ достаточно не ниже {LightingCriterion.U0Pass:0.0}")
                    : new LightingCheck(CheckStatus.Warning, $"неравномерность по месту {u0:0.00} < {LightingCriterion.U0Pass:0.0} — не выполняется; разместите светильники равномерно"));
        }

        // Удельная мощность освещения по индексу помещения (ГОСТ Р 55710).
        double density = areaM2 > 0 ? opt.Count * powerW / areaM2 : 0;
        double roomIndex = LightingNorms.RoomIndex(areaM2, perimeterM, hM);
        double? maxD = LightingNorms.MaxPowerDensity(requiredLx, roomIndex);
        if (maxD is double md)
            items.Add(new LightingCheck(density <= md + 1e-9 ? CheckStatus.Ok : CheckStatus.Fail,
                $"плотность освещения {density:0.0} Вт/м² {(density <= md + 1e-9 ? "≤" : ">")} {md:0.0} (ГОСТ Р 55710, η ≈ {roomIndex:0.00})"));
        else
            items.Add(new LightingCheck(CheckStatus.Info,
                $"плотность освещения {density:0.0} Вт/м² при норме {requiredLx:0} лк — индекса помещения {roomIndex:0.00} (ГОСТ Р 55710, ≈ 80 лк/м² при η = 0.75)"));

        // Световая отдача источников: рекомендуемый минимум 80 лм/Вт.
        if (efficacy > 0)
            items.Add(new LightingCheck(efficacy >= 80 ? CheckStatus.Ok : CheckStatus.Warning,
                $"световая отдача ламп {efficacy:0} лм/Вт {(efficacy >= 80 ? "≥" : "<")} {80.0:0} лм/Вт — рекомендованный минимум для источников света"));

        // LED-драйверы: статус зависит только от раздела нормы.
        if (led && normRow is { } n)
        {
            if (n.Section.StartsWith("2.3", StringComparison.Ordinal))
                items.Add(new LightingCheck(CheckStatus.Fail,
                    "драйвер LED за нормируемым СИ (подключён к клеммам светильника) — нормативный разрыв; предусмотрите питающий блок защиты"));
            else if (n.Section.StartsWith("2.1", StringComparison.Ordinal))
                items.Add(new LightingCheck(CheckStatus.Warning,
                    "драйвер LED за нормируемым СИ — сверяются типы драйвера внутри светильника (типового документа на отдельный драйвер нет)"));
            else if (n.Section.StartsWith("2.2", StringComparison.Ordinal))
                items.Add(new LightingCheck(CheckStatus.Warning,
                    "драйвер LED за нормируемым СИ — учтены типы драйвера внутри светильника и отсчёт 50 000 ч"));
        }
        return items;
    }

    private static string Loc(double v) => v.ToString("0.00", CultureInfo.GetCultureInfo("ru-RU"));

    /// <summary>Минимальная освещённость в пристенной зоне; null, если отступ светильников от стен
    /// не превышает допуска.</summary>
    public static double? WallBandEMin(LightRoom r, Obvovio.Core.Lighting.Photometry p,
        LayoutOption opt, double kz)
    {
        if (!(opt.Result.MarginM > 0.500001)) return null;   // нет отрыва, зон нет
        return LightingCalc.Evaluate(r, p, opt.Places, kz, 0, 0.5, null).EMin;
    }
}
