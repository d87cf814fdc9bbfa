using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>A row of the “Calculation of current loads by cable” table (№ / P / cos(φ) / I / network / mains).</summary>
public sealed record CableCalcTableRow
{
    public string Line { get; init; } = "";
    public double PowerKw { get; init; }
    public double Cos { get; init; }
    public double CurrentA { get; init; }
    public string Network { get; init; } = "";
    public MainsVoltage Mains { get; init; }
    public string Conditions { get; init; } = "";
    public double? LengthM { get; init; }
    public string Cable { get; init; } = ""; // cable designation
    public double TableA { get; init; }
    public double K { get; init; }
    public double AllowedA { get; init; }
    public double? DuVolts { get; init; }   // the run's ΔU, V
    public double? DuPercent { get; init; } // the run's ΔU, %
    public string Norm { get; init; } = ""; // "ПУЭ-6" / "ГОСТ 31996"
}

/// <summary>Cable current-load calculation table.</summary>
public sealed record CableCalcTable
{
    public string Title { get; init; } = "Расчёт токовых нагрузок по кабелями";
    public List<CableCalcTableRow> Rows { get; init; } = [];
    public string Footnote { get; init; } = "";

    public const string NormPue = "ПУЭ-6";
    public const string NormGost = "ГОСТ 31996";

    /// <summary>The table note: voltage tolerances for the norms used and the list of mains voltages.</summary>
    public static string BuildFootnote(IEnumerable<string> norms, IEnumerable<MainsVoltage> mains)
    {
        var ms = mains.Distinct().OrderBy(d => d).ToList();
        if (ms.Count == 0) ms.Add(Mains.Current);
        var ns = norms.ToHashSet();
        var parts = new List<string> { "Напряжение фаза-ноль указано с допуском ∓10 % (VF)" };
        if (ns.Contains(NormPue)) parts.Add("линейное — ∓10 % (VL)"); // only for ПУЭ-6
        if (ns.Contains(NormGost)) parts.Add("+10/−15 %");
        parts.Add("как указано в ТУ организаций энергоснабжения для "
            + string.Join(", ", ms.Select(d => Mains.LineV(d).ToString("0.#")))
            + " В ("
            + string.Join(", ", ms.Select(d => Mains.PhaseV(d).ToString("0.#")))
            + " В; "
            + string.Join("; ", ms.Select(d => Mains.Label(d)))
            + ") отклонение рабочего напряжения на контактных зажимах потребителей от согласованных норм электроснабжения нормируемых значений.");
        return string.Join(" ", parts);
    }
}
