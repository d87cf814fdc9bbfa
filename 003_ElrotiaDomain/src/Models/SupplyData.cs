using System.Globalization;
using System.Text.Json.Serialization;

namespace Elrotia.Domain.Models;

/// <summary>Transformer — только ТП (сеть бесконечной мощности); далее — величина SourceValue: Sк, МВА; Iк на шинах ВН, кА; Iк на вводе 0,4 кВ, кА.</summary>
public enum SourceKind { Transformer, ShortCircuitPowerMva, IkAtHvKa, IkAtIntakeKa }

/// <summary>Потеря напряжения до щита: по участкам, уже учтена от источника (точки присоединения), задана в ТУ.</summary>
public enum ExternalDrop
{
    ComputeSegmentMethod, AlreadyFromSource, Given,
    PerThree = ComputeSegmentMethod, FromConnection = AlreadyFromSource,
}

/// <summary>Cable — кабель по марке и сечению; Wire — провод ВЛ по r0/x0.</summary>
public enum RunKind { Cable, Wire, OverheadLine = Wire, Line = Wire, Distribution = Cable }

/// <summary>Потеря напряжения от ТП до щита, %.</summary>
public sealed record TpDrop(double Total, ExternalDrop Mode);

/// <summary>Точка присоединения к сети с токами КЗ из ТУ.</summary>
public sealed class NetworkPoint
{
    public string Name { get; set; } = string.Empty;
    public double? Ik3Ka { get; set; }
    public double? Ik1Ka { get; set; }
    /// <summary>Сопротивление петли фаза-нуль, Ом.</summary>
    public double? LoopOhm { get; set; }
    public string? Note { get; set; }
}

/// <summary>Участок питающей линии: кабель или провод ВЛ.</summary>
public sealed class CableRun
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public RunKind Kind { get; set; }
    public string Mark { get; set; } = string.Empty;
    /// <summary>Схема жил: «3L+PEN» или «3L+N+PE».</summary>
    public string Layout { get; set; } = "3L+PEN";
    public double? SectionMm2 { get; set; }
    public double? PeSectionMm2 { get; set; }
    public int Parallel { get; set; } = 1;
    public double? LengthM { get; set; }
    public InstallationMethod Method { get; set; }
    public double? R0OhmKm { get; set; }
    public double? X0OhmKm { get; set; }
    public double? R0NeutralOhmKm { get; set; }
    /// <summary>Участок сети РЭС (до границы балансовой принадлежности).</summary>
    public bool ResNetwork { get; set; }
    /// <summary>Входит в спецификацию проекта.</summary>
    public bool? InSpec { get; set; }
    public string? Route { get; set; }

    /// <summary>Хватает данных для расчёта.</summary>
    [JsonIgnore]
    public bool Ready => LengthM is > 0 && (Kind == RunKind.Wire ? R0OhmKm is > 0 : SectionMm2 is > 0);

    /// <summary>Жилы: «4×70», «3×70+1×35», «5×16».</summary>
    [JsonIgnore]
    public string CoresText
    {
        get
        {
            if (SectionMm2 is not > 0) return "";
            int n = Layout.StartsWith("3L+N+PE") ? 5 : 4;
            string s = SectionMm2.Value.ToString("0.##", Ru);
            return PeSectionMm2 is > 0 && Math.Abs(PeSectionMm2.Value - SectionMm2.Value) > 1e-9
                ? $"{n - 1}×{s}+1×{PeSectionMm2.Value.ToString("0.##", Ru)}"
                : $"{n}×{s}";
        }
    }

    [JsonIgnore]
    public string Title
    {
        get
        {
            string m = (Kind == RunKind.Wire ? Mark.Trim() : $"{Mark.Trim()} {CoresText}").Trim();
            if (m.Length > 0 && Parallel > 1) m = $"{Parallel}×({m})";
            if (LengthM is not > 0) return m;
            return (m.Length > 0 ? m + ", " : "") + LengthM.Value.ToString("0.#", Ru) + " м";
        }
    }
}

/// <summary>Ввод: щит, цепочка участков от источника или точки сети, аппарат по ТУ.</summary>
public sealed class SupplyInput
{
    public int? PanelId { get; set; }
    public List<CableRun> Segments { get; set; } = new();
    [JsonIgnore]
    public IReadOnlyList<CableRun> Runs => Segments;
    public NetworkPoint? Point { get; set; }
    /// <summary>Аппарат в точке присоединения по ТУ, А.</summary>
    public int? TuBreakerA { get; set; }
    public TripCurve TuBreakerCurve { get; set; } = TripCurve.C;
    public ExternalDrop Drop { get; set; }
    public double? DropGivenPercent { get; set; }
}

/// <summary>Электроснабжение: ТП, питающая сеть, вводы.</summary>
public sealed class SupplyData
{
    public bool ExternalDataAvailable { get; set; }
    public SourceKind SourceKind { get; set; }
    public double? SourceValue { get; set; }
    /// <summary>Технические условия.</summary>
    public string? SourceNote { get; set; }
    public TransformerData? Transformer { get; set; }
    public int TransformerCount { get; set; } = 1;
    public EarthingSystem Earthing { get; set; } = EarthingSystem.TN_C_S;
    /// <summary>Категория надёжности по ПУЭ 1.2.18: 1–3.</summary>
    public int ReliabilityCategory { get; set; } = 3;

    /// <summary>Первый ввод.</summary>
    public SupplyInput Intake { get; set; } = new();
    [JsonIgnore]
    public int? IntakePanelId { get => Intake.PanelId; set => Intake.PanelId = value; }
    public List<SupplyInput> MoreInputs { get; set; } = new();

    [JsonIgnore]
    public IReadOnlyList<SupplyInput> Inputs => [Intake, .. MoreInputs];

    public void SetInputs(IEnumerable<SupplyInput> inputs)
    {
        var list = inputs.ToList();
        Intake = list.Count > 0 ? list[0] : new SupplyInput();
        MoreInputs = list.Skip(1).ToList();
    }
}
