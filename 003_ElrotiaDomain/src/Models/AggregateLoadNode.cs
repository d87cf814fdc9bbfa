namespace Elrotia.Domain.Models;

/// <summary>Агрегированный узел нагрузки.</summary>
public class AggregateLoadNode
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;

    public string? Industry { get; set; }

    public string? Installation { get; set; }
    public double InstalledKw { get; set; }
    public double Ks { get; set; } = 1;
    public double Cos { get; set; } = 0.85;

    /// <summary>Активная: Pp(i) = Ks ∙ P(i), кВт.</summary>
    public double Pp => Ks * InstalledKw;

    /// <summary>tg φ по Cos; при Cos вне (0; 1] берётся 0,85.</summary>
    public double Tan => System.Math.Tan(System.Math.Acos(Cos > 0 && Cos <= 1 ? Cos : 0.85));

    /// <summary>Реактивная, квар.</summary>
    public double Qp => Pp * Tan;

    /// <summary>Полная, кВА.</summary>
    public double Sp => Math.Sqrt(Pp * Pp + Qp * Qp);

    /// <summary>Расчётный ток: Ip = Sp / (U ∙ √3).</summary>
    public double Ip => Sp / (Mains.LineKv * Math.Sqrt(3));

    public AggregateLoadNode Clone() => new()
    {
        Id = Id,
        Name = Name,
        Industry = Industry,
        Installation = Installation,
        InstalledKw = InstalledKw,
        Ks = Ks,
        Cos = Cos,
    };
}
