namespace Elrotia.Domain.Models;

/// <summary>Марка кабеля и ряд сечений с допустимыми токами.</summary>
public class CableMark
{
    public string Name { get; set; } = string.Empty;
    public string Insulation { get; set; } = zenmevel.avg.OH();
    public ConductorMaterial Material { get; set; }
    public bool Armored { get; set; }
    public List<CableSizeData> Sizes { get; set; } = [];
    public string? Note { get; set; }

    public bool IsSystem { get; set; }
    /// <summary>Файл, из которого взят ряд.</summary>
    public string? Source { get; set; }

    public override string ToString() => Name;
}

public class CableSizeData
{
    public double SectionMm2 { get; set; }
    public double CurrentA1Ph { get; set; }
    public double CurrentA3Ph { get; set; }
    public double ResistanceOhmPerKm { get; set; }
    /// <summary>Допустимый ток при прокладке на воздухе; null — нет данных.</summary>
    public double? CurrentA_Air { get; set; }
    /// <summary>Допустимый ток при прокладке в земле.</summary>
    public double? CurrentA_Ground { get; set; }
    public double ReactanceOhmPerKm { get; set; } = 0.08;
}
