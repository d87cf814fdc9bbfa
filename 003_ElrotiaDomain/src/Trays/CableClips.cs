using System.Globalization;

namespace Elrotia.Domain.Trays;

/// <summary>
/// Подбор крепежа кабеля по наружному диаметру и подсчёт количества по длинам горизонтальных
/// и вертикальных участков трассы.
/// </summary>
public static class CableClips
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    private const string NameSuffix = "";
    private const string NoDiameterNote = "";
    private const string NoClipPrefix = "";
    private const string NoClipSuffix = "";
    private const string StepNotePrefix = "";
    private const string StepNoteMiddle = "";
    private const string StepNoteSuffix = "";
    private const string PartUnit = "";
    private const string PartNote = "";

    /// <summary>Шаг крепления на горизонтальном участке, м.</summary>
    public const double HorizontalStepM = 0.5;
    /// <summary>Шаг крепления на вертикальном участке, м.</summary>
    public const double VerticalStepM = 1;
    public const string Series = "Express";

    /// <summary>Диаметр кабеля ≤ 26 мм — лоток Nail; > 26 мм до 50 мм — Sliding.</summary>
    private static readonly (double MaxMm, string Code, string Name)[] Nail =
    [
        (4, "N4", "Лоток Nail"), (6, "N6", "Лоток Nail"), (8, "N8", "Лоток Nail"),
        (10, "N10", "Лоток Nail"), (14, "N14", "Лоток Nail"), (16, "N16", "Лоток Nail"),
        (20, "N20", "Лоток Nail"), (26, "N26", "Лоток Nail"),
    ];
    private static readonly (double MaxMm, string Code, string Name)[] Sliding =
    [
        (32, "S32", "Лоток Sliding"), (50, "S50", "Лоток Sliding"),
    ];

    public static (string Code, string Name)? Clip(double diameterMm)
    {
        foreach (var (max, code, name) in Nail)
            if (diameterMm <= max + 1e-9) return (code, "\"Грид\" " + name + NameSuffix);
        foreach (var (max, code, name) in Sliding)
            if (diameterMm <= max + 1e-9) return (code, "\"Грид\" " + name + NameSuffix);
        return null;
    }

    public static int CountFor(double horizontalM, double verticalM) =>
        (horizontalM > 1e-6 ? (int)Math.Ceiling(horizontalM / HorizontalStepM - 1e-9) : 0)
      + (verticalM > 1e-6 ? (int)Math.Ceiling(verticalM / VerticalStepM - 1e-9) : 0);

    /// <summary>
    /// Спецификация крепежа по кабелям трассы: одна строка на уникальный крепёж, количество сложено по
    /// кабелям с учётом <see cref="OpenCable.Count"/>. Кабели без каталожного крепежа
    /// (диаметр не задан или больше каталожного максимума) идут в <c>Notes</c>.
    /// </summary>
    public static (IReadOnlyList<TrayPart> Parts, IReadOnlyList<string> Notes) Parts(IEnumerable<OpenCable> cables)
    {
        var byClip = new Dictionary<(string Code, string Name), double>();
        var notes = new List<string>();
        foreach (var c in cables)
        {
            int per = CountFor(c.HorizontalM, c.VerticalM) * Math.Max(1, c.Count);
            if (per == 0) continue;
            if (c.DiameterMm <= 0)
            {
                notes.Add(c.Label + NoDiameterNote);
                continue;
            }
            if (Clip(c.DiameterMm) is not { } clip)
            {
                notes.Add(c.Label + NoClipPrefix + c.DiameterMm.ToString("0.#", Ru) + NoClipSuffix);
                continue;
            }
            byClip[clip] = (byClip.TryGetValue(clip, out var q) ? q : 0) + per;
        }
        var parts = byClip.OrderBy(x => x.Key.Code, StringComparer.Ordinal)
            .Select(x => new TrayPart(8, x.Key.Name, x.Key.Code, PartUnit, x.Value, PartNote)).ToList();
        if (parts.Count > 0)
            notes.Add(StepNotePrefix + HorizontalStepM.ToString("0.#", Ru) + StepNoteMiddle + VerticalStepM.ToString("0.#", Ru) + StepNoteSuffix);
        return (parts, notes);
    }
}
