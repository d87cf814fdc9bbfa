namespace Obvovio.Core.Sheets;

/// <summary>
/// Формат чертёжного листа: имя, габарит в мм и площадь.
/// </summary>
public sealed class SheetFormat : IEquatable<SheetFormat>
{
    public SheetFormat(string name, double width, double height)
    {
        Name = name ?? "";
        Width = width;
        Height = height;
    }

    public string Name { get; }
    public double Width { get; }
    public double Height { get; }
    public double Area => Width * Height;

    public bool Equals(SheetFormat? other) => other != null && Name == other.Name
                                             && Width.Equals(other.Width) && Height.Equals(other.Height);
    public override bool Equals(object? obj) => Equals(obj as SheetFormat);
    public override int GetHashCode() => Name.GetHashCode() * 397 ^ Width.GetHashCode() ^ Height.GetHashCode() * 31;
    public static bool operator ==(SheetFormat? a, SheetFormat? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(SheetFormat? a, SheetFormat? b) => !(a == b);
    public override string ToString() => Name;
}

/// <summary>Выбранный формат и сдвиг начала координат, сажающий чертёж в поле листа.</summary>
public sealed class SheetFit
{
    public SheetFit(SheetFormat format, double offsetX, double offsetY)
    {
        Format = format;
        OffsetX = offsetX;
        OffsetY = offsetY;
    }
    public SheetFormat Format { get; }
    public double OffsetX { get; }
    public double OffsetY { get; }
}

/// <summary>
/// Стандартные форматы листов и расчёт поля внутри рамки: габарит минус
/// поля листа (слева 20 мм, с остальных сторон по 5 мм) и зазор до рамки
/// с каждой стороны.
/// </summary>
public static class SheetFormats
{
    public const double MarginLeft = 20.0;
    public const double Margin = 5.0;
    /// <summary>Габарит основной надписи по ГОСТ 2.104, форма 1.</summary>
    public const double StampWidth = 185.0;
    public const double StampHeight = 55.0;
    /// <summary>Зазор геометрии до рамки.</summary>
    public const double Gap = 5.0;
    /// <summary>Нулевой зазор: поле вплотную к рамке.</summary>
    public const double Flush = 0.0;

    public static readonly IReadOnlyList<SheetFormat> All = new[]
    {
        new SheetFormat("A4", 210, 297),
        new SheetFormat("A4", 297, 210),
        new SheetFormat("A3", 420, 297),
        new SheetFormat("A4x3", 630, 297),
        new SheetFormat("A2", 594, 420),
        new SheetFormat("A4x4", 841, 297),
        new SheetFormat("A3x3", 891, 420),
        new SheetFormat("A3x4", 1189, 420),
        new SheetFormat("A1", 841, 594),
        new SheetFormat("A0", 1189, 841),
    };

    /// <summary>
    /// Поле внутри рамки: габарит, минус поля листа, минус зазор с каждой стороны.
    /// </summary>
    public static (double W, double H) Field(SheetFormat f, double gap = Gap)
        => (f.Width - MarginLeft - Margin - 2 * gap, f.Height - 2 * Margin - 2 * gap);

    /// <summary>
    /// Помещается ли чертёж в поле формата так, чтобы сбоку или снизу
    /// осталось место под основную надпись. Допуск — 1e-6.
    /// </summary>
    public static bool Fits(SheetFormat f, double w, double h, double gap = Gap)
    {
        var (fw, fh) = Field(f, gap);
        return w <= fw + 1e-6 && h <= fh + 1e-6
            && (w <= fw - StampWidth + 1e-6 || h <= fh - StampHeight + 1e-6);
    }

    /// <summary>
    /// Наименьший по площади стандартный формат, в поле которого чертёж
    /// помещается вместе с основной надписью, и сдвиг, сажающий чертёж
    /// в поле; null, если такого формата нет.
    /// </summary>
    public static SheetFit? Fit(double w, double h, double gap = Gap)
    {
        var fmt = All.Select((f, i) => (f, i))
                     .Where(t => Fits(t.f, w, h, gap))
                     .OrderBy(t => t.f.Area).ThenBy(t => t.i)
                     .Select(t => t.f)
                     .FirstOrDefault();
        return fmt == null ? null : At(fmt, h, gap);
    }

    /// <summary>
    /// Сдвиг начала координат, сажающий чертёж высотой <paramref name="h"/>
    /// в поле заданного формата: по X — на <see cref="MarginLeft"/>+<paramref name="gap"/>,
    /// по Y — с учётом <see cref="Margin"/>+<paramref name="gap"/> и высоты формата.
    /// </summary>
    public static SheetFit At(SheetFormat f, double h, double gap = Gap)
        => new(f, -(MarginLeft + gap), (h + gap + Margin) - f.Height);

    /// <summary>
    /// Формат, ширина и высота которого совпадают с заданными в пределах
    /// допуска; null, если такого нет.
    /// </summary>
    public static SheetFormat? BySize(double widthMm, double heightMm, double tolerance = 1.0)
        => All.FirstOrDefault(f =>
            Math.Abs(f.Width - widthMm) < tolerance && Math.Abs(f.Height - heightMm) < tolerance);

    /// <summary>
    /// Габарит ближайшего формата в любой ориентации, отличающийся от
    /// заданного не более чем на допуск; отдельно учитывается габарит
    /// 1261×594. null, если ничего не подошло.
    /// </summary>
    public static (double W, double H)? Nearest(double w, double h, double tolerance = 3)
    {
        (double w, double h)? best = null;
        double bestErr = double.MaxValue;
        foreach (var f in All)
            foreach (var (fw, fh) in new[] { (f.Width, f.Height), (f.Height, f.Width) })
            {
                double err = Math.Max(Math.Abs(fw - w), Math.Abs(fh - h));
                if (err <= tolerance && err < bestErr)
                {
                    bestErr = err;
                    best = (fw, fh);
                }
            }
        // Габарит 1261×594 в обеих ориентациях.
        foreach (var (fw, fh) in new[] { (1261.0, 594.0), (594.0, 1261.0) })
        {
            double err = Math.Max(Math.Abs(fw - w), Math.Abs(fh - h));
            if (err <= tolerance && err < bestErr)
            {
                bestErr = err;
                best = (fw, fh);
            }
        }
        return best;
    }

    /// <summary>
    /// Ключ имени формата для сравнения: пробелы убраны, регистр снят,
    /// латинские «x» и «a» заменены кириллическими «х» и «а».
    /// </summary>
    public static string Key(string name)
        => new string((name ?? "").Where(b => !char.IsWhiteSpace(b)).ToArray())
            .ToLowerInvariant().Replace('x', 'х').Replace('a', 'а');
}
