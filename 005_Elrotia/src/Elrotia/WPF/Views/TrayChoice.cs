using Elrotia.Domain.Trays;

namespace Elrotia.WPF.Views;

/// <summary>
/// Спуск у конца трассы: <paramref name="ToM"/> — высота (м),
/// <paramref name="Mounting"/> — примыкание.
/// </summary>
public sealed record TrayDropChoice(double? ToM, TrayDropMounting Mounting);

/// <summary>
/// Ответ диалога выбора: параметры, с которыми создаётся лоток.
/// </summary>
public sealed record TrayChoice(
    TraySize Size,
    double ElevationM,
    bool Cover,
    double? LimitPercent,
    double SupportStepM = 1.5,
    TrayMounting Mounting = default)
{
    /// <summary>Спуск с начала. <c>null</c> — не было.</summary>
    public TrayDropChoice? DropStart { get; init; }

    /// <summary>Спуск с конца. <c>null</c> — не было.</summary>
    public TrayDropChoice? DropEnd { get; init; }

    /// <summary>Шаг для горизонтальных участков (м).</summary>
    public double? LevelStepM { get; init; }
}
