/*
 * Describes the makeup of an intake panel: a list of inputs, each with its disconnector, metering,
 * surge-protection class and optional current-transformer ratio, plus the number of power
 * sections, the switching scheme between inputs and a section tie flag. Clone on the setup copies
 * every input too, so edits to the copy's inputs do not reach the source. The static Text
 * overloads turn enum values into display labels, and Summary joins them into one line.
 */
namespace Elrotia.Domain.Models;

/// <summary>Ввод ВРУ.</summary>
public sealed class IntakeInput
{
    /// <summary>Главный автомат, А; null — по итоговой нагрузке ввода.</summary>
    public int? DisconnectorA { get; set; }

    public IntakeDisconnector Disconnector { get; set; } = IntakeDisconnector.Switch;

    public MeteringKind Metering { get; set; } = MeteringKind.Direct;

    public SpdClass Spd { get; set; }

    /// <summary>Коэффициент трансформации ТТ при Metering = ViaCt, напр. «400/5».</summary>
    public string? CtRatio { get; set; }

    public string? Note { get; set; }

    /// <summary>
    /// Shallow copy of every field; IntakeSetup.Clone relies on it for each input.
    /// </summary>
    public IntakeInput Clone() => (IntakeInput)MemberwiseClone();
}

/// <summary>Состав ВРУ.</summary>
public sealed class IntakeSetup
{
    /// <summary>
    /// A new setup already holds one default input, so Inputs.Count starts at 1.
    /// </summary>
    public List<IntakeInput> Inputs { get; set; } = new() { new IntakeInput() };

    /// <summary>Секций мощности; 1 — без секционирования.</summary>
    public int Sections { get; set; } = 1;

    public IntakeSwitching Switching { get; set; }

    public bool SectionTie { get; set; }

    public IntakeSetup Clone() => new()
    {
        Inputs = Inputs.Select(i => i.Clone()).ToList(),
        Switching = Switching,
        Sections = Sections,
        SectionTie = SectionTie,
    };

    public static string Text(IntakeSwitching s) => s switch
    {
        IntakeSwitching.ChangeoverSwitch => "переключатель",
        IntakeSwitching.CrossedSwitches => "крестовой",
        IntakeSwitching.Ats => "ABP",
        _ => "вводные",
    };

    public static string Text(IntakeDisconnector d) => d switch
    {
        IntakeDisconnector.Switch => "выключатель нагрузки",
        IntakeDisconnector.SwitchDisconnector => "выклводчатель",
        IntakeDisconnector.Breaker => "автомат",
        _ => "-",
    };

    public static string Text(SpdClass s) => s switch
    {
        SpdClass.T1 => "I класс испытаний",
        SpdClass.T1T2 => "I+II классы испытаний",
        SpdClass.T2 => "II класс испытаний",
        _ => "IV класс испытаний",
    };

    /// <summary>
    /// The ratio is appended only for ViaCt and only when non-blank: ViaCt with "400/5" gives "ТТ
    /// 400/5", and ViaCt with null gives "ТТ".
    /// </summary>
    public static string Text(MeteringKind m, string? ct) => m switch
    {
        MeteringKind.Direct => "прямое",
        MeteringKind.ViaCt => "ТТ" + (string.IsNullOrWhiteSpace(ct) ? "" : " " + ct),
        _ => "Нет",
    };

    public string Summary
    {
        get
        {
            // The word "ввода" is used for every count other than 1, including 0.
            var Summary = $"{Inputs.Count} " + (Inputs.Count == 1 ? "ввод" : "ввода");
            var w = Switching is IntakeSwitching.None ? "" : ", " + Text(Switching);
            // The sections part appears only when Sections > 1, and SectionTie is ignored
            // otherwise. For example, 2 inputs, Ats and 2 sections with a tie give "2 ввода, ABP,
            // 2 секций мощности, секц.выкл.".
            var s = Sections > 1 ? $", {Sections} секций мощности" + (SectionTie ? ", секц.выкл." : "") : "";
            return Summary + w + s;
        }
    }
}
