namespace Elrotia.Domain.Sheets;

/// <summary>
/// Общая часть листов схемы: размеры строк и подбор формата листа по габариту схемы
/// (форматы — в <see cref="Obvovio.Core.Sheets.SheetFormats"/>).
/// </summary>
public static class SchemeSheet
{
    /// <summary>Ряд схемы: 5.5 мм.</summary>
    public const double RowMm = 5.5;

    /// <summary>Плотный ряд: 5.0 мм.</summary>
    public const double CompactRowMm = 5.0;

    /// <summary>Нужен ли плотный ряд: с обычным рядом схема не помещается в первый формат
    /// линейки, с плотным — помещается.</summary>
    public static bool CompactRows(double w, double h, int rows)
    {
        var a3 = new Obvovio.Core.Sheets.SheetFormat(Line[0].Name, Line[0].W, Line[0].H);
        return !Obvovio.Core.Sheets.SheetFormats.Fits(a3, w, h, 0)
            && Obvovio.Core.Sheets.SheetFormats.Fits(a3, w, h - rows * (RowMm - CompactRowMm), 0);
    }

    /// <summary>Формат под ширину/высоту схемы: минимальный из линейки, куда схема помещается;
    /// не нашлось — <c>null</c> и причина в <paramref name="why"/>.</summary>
    public static Obvovio.Core.Sheets.SheetFit? Fit(double w, double h, int columns, out string why)
    {
        why = "";
        foreach (var candidate in Line)
            if (Obvovio.Core.Sheets.SheetFormats.Fits(new Obvovio.Core.Sheets.SheetFormat(candidate.Name,
                candidate.W, candidate.H), w, h, 0))
            {
                var f = Obvovio.Core.Sheets.SheetFormats.BySize(candidate.W, candidate.H, 1);
                if (f is null)
                {
                    why = $"фантомный {candidate.Name} {candidate.H:0}×{candidate.W:0} вмещает, но не подбирается";
                    return null;
                }
                return Obvovio.Core.Sheets.SheetFormats.At(f, h, 0);
            }
        why = "Схема не поместилась: щит высоковат — "
            + (columns <= 0 ? $"{w:0} мм не считает ответвительную панель" : $"{columns} панелей")
            + " и со столбцами — уменьшить габарит щита (столбцы/высоту).";
        return null;
    }

    /// <summary>Линейка форматов листа схемы (имя, ширина, высота), от меньшего к большему.</summary>
    public static readonly IReadOnlyList<(string Name, double W, double H)> Line =
    [
        ("A4", 420, 297), ("A3", 891, 420), ("A2", 1189, 420),
    ];
}
