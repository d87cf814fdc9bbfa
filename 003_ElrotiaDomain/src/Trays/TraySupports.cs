namespace Elrotia.Domain.Trays;

/// <summary>
/// Проверка опор лотков: шаг опор, нагрузка на лоток, допускаемая нагрузка по таблице сертификата,
/// консоль, нагрузка на опору, число опор и замечания.
/// </summary>
public sealed record TraySupportCheck(
    double StepM,
    double LoadKgPerM,
    double? AllowedKgPerM,
    TrayConsole? Console,
    double ConsoleLoadKg,
    int Count,
    IReadOnlyList<string> Problems)
{
    /// <summary>Лоток попадает между типоразмерами сертификата — даётся менее выгодное значение.</summary>
    public bool AllowedIsLowerBound { get; init; }

    public bool Ok => Problems.Count == 0;

    /// <summary>Крепёжный комплект и расчётная нагрузка на крепёж: стена, консоль, подвесы на шпильках.</summary>
    public TrayMountKit Kit { get; init; } = new(
        TrayMounting.Wall, [], null, null, "", null, [], []);
}

public static class TraySupports
{
    /// <summary>Шаг опор по умолчанию, м.</summary>
    public const double DefaultStepM = 1.5;

    /// <summary>Шаги, для которых есть допускаемые нагрузки в сертификате, м.</summary>
    public static readonly double[] Spans = [1.5, 2.0, 3.0];

    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    // (перфорированный, высота, ширина) -> допускаемые кг/м для шагов 1,5 / 2,0 / 3,0 м.
    // Взято из сертификата ВИ.03-04-074-К-2 листы 19–29 (конструкция КМ2).
    private static readonly Dictionary<(bool, int, int), int[]> Allowed = new()
    {
        [(true, 50, 50)] = [89, 39, 21],
        [(true, 50, 100)] = [97, 39, 26],
        [(true, 50, 150)] = [128, 39, 29],
        [(true, 50, 200)] = [110, 39, 31],
        [(true, 50, 300)] = [95, 39, 28],
        [(true, 50, 400)] = [120, 70, 65],
        [(true, 50, 500)] = [212, 78, 64],
        [(true, 50, 600)] = [209, 73, 61],

        [(true, 80, 80)] = [108, 50, 34],
        [(true, 80, 100)] = [138, 57, 39],
        [(true, 80, 150)] = [146, 56, 39],
        [(true, 80, 200)] = [145, 70, 39],
        [(true, 80, 300)] = [130, 50, 42],
        [(true, 80, 400)] = [170, 87, 57],
        [(true, 80, 500)] = [180, 92, 63],
        [(true, 80, 600)] = [188, 78, 41],

        [(true, 100, 100)] = [147, 61, 42],
        [(true, 100, 150)] = [149, 73, 33],
        [(true, 100, 200)] = [163, 72, 40],
        [(true, 100, 300)] = [113, 58, 38],
        [(true, 100, 400)] = [170, 90, 55],
        [(true, 100, 500)] = [210, 86, 62],
        [(true, 100, 600)] = [202, 92, 61],

        // Неперфорированный.
        [(false, 50, 50)] = [83, 30, 21],
        [(false, 50, 100)] = [81, 30, 20],
        [(false, 50, 150)] = [106, 32, 23],
        [(false, 50, 200)] = [129, 33, 26],
        [(false, 50, 300)] = [115, 39, 29],
        [(false, 50, 400)] = [146, 50, 45],
        [(false, 50, 500)] = [160, 50, 46],
        [(false, 50, 600)] = [163, 59, 45],

        [(false, 80, 80)] = [97, 50, 35],
        [(false, 80, 100)] = [126, 51, 36],
        [(false, 80, 150)] = [139, 58, 35],
        [(false, 80, 200)] = [144, 85, 52],
        [(false, 80, 300)] = [139, 68, 36],
        [(false, 80, 400)] = [200, 98, 60],
        [(false, 80, 500)] = [178, 92, 50],
        [(false, 80, 600)] = [239, 100, 48],

        [(false, 100, 100)] = [138, 77, 40],
        [(false, 100, 150)] = [128, 66, 41],
        [(false, 100, 200)] = [150, 87, 62],
        [(false, 100, 300)] = [130, 55, 34],
        [(false, 100, 400)] = [152, 70, 53],
        [(false, 100, 500)] = [162, 100, 54],
        [(false, 100, 600)] = [171, 110, 52],
    };

    // Консоли по ширине полки.
    private static readonly TrayConsole[] Consoles =
    [
        new("K-1м", 100, 303, 0.25, "под полку 100 мм (лоток h25–50)"),
        new("K-1м", 150, 278, 0.31, "под полку 150 мм (лоток h≤80)"),
        new("K-1м", 200, 204, 0.38, "под полку 200 мм (лоток h=100)"),
        new("K-1м", 300, 126, 0.50, "под полку 300 мм (лоток h≥150)"),
        new("KTK", 400, 295, 1.55, "на стену, на всю длину полки до 400"),
        new("KTK", 500, 230, 1.42, "на стену, на всю длину полки до 500"),
        new("KTK", 600, 200, 1.65, "на стену, на всю длину полки до 600"),
    ];

    // Масса крышки КВ по ширине лотка, кг/м (сертификат табл.2).
    private static readonly Dictionary<int, double> CoverMass = new()
    {
        [50] = 0.40,
        [80] = 0.54,
        [100] = 0.63,
        [150] = 0.83,
        [200] = 1.11,
        [300] = 1.58,
        [400] = 2.05,
        [500] = 2.82,
        [600] = 3.04,
    };

    /// <summary>Допускаемая нагрузка, кг/м, при шаге опор. Null — типоразмер или шаг нормативом не покрыт.</summary>
    public static double? AllowedKgPerM(TraySize s, double stepM)
    {
        if (!Allowed.TryGetValue((s.Perforated, s.HeightMm, s.WidthMm), out var v))
            return null;

        for (var i = 0; i < Spans.Length; i++)
            if (stepM <= Spans[i] + 1e-9)
                return v[i];

        return null;
    }

    /// <summary>Максимально допустимый шаг опор, м, при заданной нагрузке. Null — даже 1,5 м не выдерживает.</summary>
    public static double? MaxStepM(TraySize s, double loadKgPerM)
    {
        for (var i = Spans.Length - 1; i >= 0; i--)
        {
            var a = AllowedKgPerM(s, Spans[i]);
            if (a is not null && a.Value >= loadKgPerM - 1e-9)
                return Spans[i];
        }

        return null;
    }

    /// <summary>Консоль по ширине лотка: берётся ближайшая по ширине полки не меньше ширины лотка.</summary>
    public static TrayConsole? ConsoleFor(int trayWidthMm)
        => Consoles.FirstOrDefault(c => c.TrayWidthMm >= trayWidthMm);

    /// <summary>Масса крышки, кг/м.</summary>
    public static double CoverMassKgPerM(int widthMm) => CoverMass.TryGetValue(widthMm, out var w) ? w : 0;

    /// <summary>Число опор на длину с учётом двух крайних.</summary>
    public static int Count(double lengthM, double stepM)
        => lengthM <= 1e-6 || stepM <= 1e-6 ? 0
        : Math.Max(2, (int)Math.Ceiling(lengthM / stepM - 1e-9) + 1);

    /// <summary>Проверяет опоры участка: допускаемая нагрузка на лоток и нагрузка на опору.</summary>
    public static TraySupportCheck Check(TrayLine tray, double massKgPerM)
    {
        var step = tray.SupportStepM > 0 ? tray.SupportStepM : DefaultStepM;
        var load = Math.Round(massKgPerM + (tray.Cover ? CoverMassKgPerM(tray.Size.WidthMm) : 0), 2);
        var allowed = AllowedKgPerM(tray.Size, step);

        // Нагрузка на одну опору — с пролёта между соседними опорами.
        var atSupport = Math.Round(load * step, 1);

        var mount = TrayMount.Kit(tray, atSupport);
        var console = mount.Mounting == TrayMounting.Wall ? ConsoleFor(tray.Size.WidthMm) : null;

        var problems = new List<string>();
        if (allowed is null)
        {
            problems.Add(
                $"Шаг опор {step.ToString("0.0", Ru)} м: допускаемая нагрузка по ГОСТ 32682.2 не определена.");
        }
        else if (load > allowed.Value + 1e-9)
        {
            problems.Add(
                $"Нагрузка {load.ToString("0.00", Ru)} кг/м при шаге опор {allowed.Value.ToString("0", Ru)} кг/м " +
                $"не выдерживает шаг {step.ToString("0.0", Ru)} м." +
                (MaxStepM(tray.Size, load) is double s
                    ? $" До {s.ToString("0.0", Ru)} м." : " Лоток тяжелее, чем его выдерживает лоток 50×50."));
        }

        problems.AddRange(mount.Problems);

        return new TraySupportCheck(
            step, load, allowed, console, atSupport,
            Count(tray.LengthM, step),
            problems)
        {
            AllowedIsLowerBound = !tray.Size.Standard && allowed is not null,
            Kit = mount,
        };
    }
}
