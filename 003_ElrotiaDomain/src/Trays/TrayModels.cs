using System.Globalization;
using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Trays;

/// <summary>
/// Линия лотка на плане: объект чертежа, вершины, типоразмер, высота, крышка, допустимое заполнение,
/// шаг опор, способ крепления, отметка потолка и спуски.
/// </summary>
public sealed record TrayLine(long Handle, IReadOnlyList<P2> Points, TraySize Size, double ElevationM,
    bool Cover = false, double? LimitPercent = null, double SupportStepM = 1.5,
    TrayMounting Mounting = TrayMounting.Wall, double? CeilingM = null)
{
    /// <summary>Уровень со знаком: выше 0 — «+», ниже — «−», ноль — «±». Три знака после запятой.</summary>
    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru");
    public static string LevelText(double m)
    {
        double v = Math.Round(m, 3);
        return (v > 0 ? "+" : v < 0 ? "−" : "±") + Math.Abs(v).ToString("0.000", Ru);
    }
    /// <summary>Подпись лотка одной строкой:
    /// лоток 100×50 0.8 крышка высота +2.200.</summary>
    public string Label(double floorLevelM = 0)
        => $"Лоток {Size.Series}{Size.WidthMm}×{Size.HeightMm}{(Size.Perforated ? "П" : "")}{
            (Size.Standard ? "" : " " + Size.ThicknessMm.ToString("0.##", Ru))}{(Cover ? " крышка" : "")} " +
           $"высота {LevelText(floorLevelM + ElevationM)}";
    public double LengthM
    {
        get { double s = 0; for (int i = 1; i < Points.Count; i++) s += Points[i - 1].DistanceTo(Points[i]); return s; }
    }
    public (double M, double Dist) Locate(P2 p)
    {
        double best = double.MaxValue, along = 0, acc = 0;
        for (int i = 1; i < Points.Count; i++)
        {
            var a = Points[i - 1]; var b = Points[i];
            double dx = b.X - a.X, dy = b.Y - a.Y, seg2 = dx * dx + dy * dy, len = Math.Sqrt(seg2);
            double u = seg2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / seg2));
            double d = new P2(a.X + u * dx, a.Y + u * dy).DistanceTo(p);
            if (d < best - 1e-9) { best = d; along = acc + u * len; }
            acc += len;
        }
        return (along, best);
    }
    public (P2 At, P2 Tangent) PointAt(double alongM)
    {
        double acc = 0;
        for (int i = 1; i < Points.Count; i++)
        {
            var a = Points[i - 1]; var b = Points[i];
            double len = a.DistanceTo(b);
            if (len < 1e-9) continue;
            if (alongM <= acc + len + 1e-9 || i == Points.Count - 1)
            {
                double u = Math.Max(0, Math.Min(1, (alongM - acc) / len));
                return (new P2(a.X + u * (b.X - a.X), a.Y + u * (b.Y - a.Y)), new P2((b.X - a.X) / len, (b.Y - a.Y) / len));
            }
            acc += len;
        }
        return (Points.Count > 0 ? Points[0] : default, new P2(1, 0));
    }

    public IReadOnlyList<TrayDrop> Drops { get; init; } = Array.Empty<TrayDrop>();
}

public sealed record TrayDrop(P2 At, double ToM, TrayDropMounting Mounting = TrayDropMounting.Wall)
{
    public static string Key(TrayDropMounting m) => m == TrayDropMounting.Stand ? "stand" : "wall";
    public static TrayDropMounting Parse(string? key) =>
        string.Equals(key?.Trim(), "stand", StringComparison.OrdinalIgnoreCase) ? TrayDropMounting.Stand : TrayDropMounting.Wall;
    public static string Name(TrayDropMounting m) => m == TrayDropMounting.Stand ? "стойка" : "к стене";
}

/// <summary>
/// Кабель, проложенный в лотках, и отрезки лотков, по которым он идёт.
/// </summary>
public sealed record TrayCableRoute(TrayCable Cable, IReadOnlyList<TrayRun> Runs)
{
    /// <summary>Номер группы кабеля, если задан.</summary>
    public int? GroupNumber { get; init; }
}

/// <summary>Полоса кабеля внутри лотка: поперечное смещение центра и продольный промежуток.</summary>
public sealed record TrayLane(TrayCableRoute Cable, double OffsetM, double FromM, double ToM);

/// <summary>Участок лотка с одним набором кабелей и его заполнением.</summary>
public sealed record TraySpan(double FromM, double ToM, IReadOnlyList<TrayCable> Cables, TrayFillResult Fill)
{
    public double LengthM => ToM - FromM;
}
