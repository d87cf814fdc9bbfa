/*
 * Builds text for cable designations: the project-format name, the type-mark string with its
 * voltage class, and a Russian wording of a Cyrillic mark. Describe matches the mark against the
 * Mark regex and assembles phrases from its named groups. Name uses that wording when the mark
 * parses, and otherwise falls back to a catalog-based description of material and armour. The
 * voltage class depends only on section, with the boundary at 50 mm².
 */
using System.Text.RegularExpressions;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// Реквизиты кабеля: обозначение в формате проекта, расшифровка марки, типоряд.
/// </summary>
public static class CableSpec
{
    public const string Gost = "ГОСТ 31996-2012";

    /// <summary>Наибольшее сечение (мм²) с номинальным напряжением 0,66 кВ.</summary>
    public const double MaxSection066 = 50.0;

    /// <summary>«660» при S ≤ 50 мм², иначе «1 000».</summary>
    public static string VoltageKv(double sectionMm2) => sectionMm2 <= MaxSection066 + 1e-9 ? "660" : "1 000";

    /// <summary>«ВВБШнг(А)-LS 3х2,5-660» — обозначение для вывода в итоговую таблицу.</summary>
    public static string Name(string mark, string coresText)
        => "кабель " + (Describe(mark) ?? Latin(mark)) + " " + coresText + "-660";

    /// <summary>
    /// Joins the trimmed mark, the cores text, a Cyrillic «х» and the voltage, which is either
    /// given or derived from section (35 → «660», 70 → «1 000»); « (Cu)» is added only when the
    /// mark decodes and its catalog entry has Source «ГОСТ».
    /// </summary>
    public static string TypeMark(string mark, string coresText, double sectionMm2, string? voltageKv = null)
    {
        var m = mark.Trim();
        bool cyr = Describe(m) != null && CableCatalog.TryFind(m)?.Source == "ГОСТ";
        return m + " " + coresText + "х" + (voltageKv ?? VoltageKv(sectionMm2)) + (cyr ? " (Cu)" : "");
    }

    /// <summary>Описание марки, которую не удалось расшифровать: материал жил и броня по каталогу.</summary>
    private static string Latin(string mark)
    {
        // Material comes from MaterialOf even for marks absent from the catalog; armour text needs
        // a catalog entry with Armored set.
        var known = CableCatalog.TryFind(mark);
        string text = "силовой кабель (" + CableCatalog.MaterialText(CableCatalog.MaterialOf(mark)) + ")";
        return known?.Armored == true ? text + ", бронированный" : text;
    }

    /// <summary>
    /// Расшифровка кириллической марки: материал, оболочка, экран, исполнение.
    /// null — марка латинская или неразборчивая.
    /// </summary>
    public static string? Describe(string mark)
    {
        // A null mark is treated as empty and trimmed; a string that does not match gives null.
        var m = Mark.Match((mark ?? "").Trim());
        if (!m.Success) return null;
        string p = m.Groups["prot"].Value;
        // ng is set only by the «-LS» or «-HF» suffix; the next checks reject a mark that has a
        // prefix but lacks it, so Name falls back to Latin.
        bool ng = m.Groups["ng"].Success;
        bool xlpe = p == "П" || p == "п", pvc = p == "В" || p == "в" || p == "ВВ" || p == "пВ";
        // An «ПУ» prefix adds the local-screen phrase independently of the insulation choice.
        bool screenLocal = p.StartsWith("ПУ", StringComparison.Ordinal);
        if (p.Length > 0 && !ng) return null;
        // The sheath wording prefers XLPE, then the ng variant, then plain PVC.
        string pvcSheath = xlpe ? "сшитой полиэтиленовой изоляцией" : ng ? "пластикатной ПВХ оболочке" : "поливинилхлоридной оболочке";
        string mat = xlpe ? "сшитой полиэтиленовой изоляцией" : "поливинилхлоридной оболочке";
        // The z group picks the insulation phrase; without it, the wording follows the prefix
        // material.
        string insulation = m.Groups["z"].Value switch { "в" => "ПВХ изоляцией", "Пэ" => "полиэтиленовой изоляцией", _ => mat };
        // A «-Пэ» suffix is accepted only after a PVC prefix or with no prefix.
        if (m.Groups["z"].Value == "Пэ" && !pvc && p.Length > 0) return null;
        var words = new List<string> { "силовой кабель" + (m.Groups["arm"].Success ? ", бронированный" : "") };
        if (screenLocal) words.Add("с местным экраном");
        if (m.Groups["shield"].Success)
        {
            var end = m.Groups["shield"].Value switch { "Пэ" => "с заземляющим экраном", "г" => "с гибким экраном", "нд" => "с нулевым защитным экраном", _ => "с экраном" };
            string z = m.Groups["z"].Value;
            words.Add("с " + insulation);
            words.Add(z.Length == 0 ? "и " + end : z.StartsWith("в", StringComparison.Ordinal) ? "и " + end + " и " + Frame(z) : "и " + end + ", " + Frame(z));
        }
        else if (m.Groups["z"].Success)
        {
            string f = Frame(m.Groups["z"].Value);
            // When the frame text equals the insulation text, as with z «Пэ», one «в …» phrase is
            // written instead of two.
            words.Add(f == insulation ? "в " + insulation : "с " + insulation + " и " + f);
        }
        else words.Add("с " + insulation);
        if (m.Groups["sep"].Success) words.Add("не распространяющего горение");
        if (m.Groups["lsz"].Success) words.Add("с низким дымо- и газовыделением");
        if (ng) words.Add(m.Groups["climate"].Success
            ? "исполнения " + m.Groups["climate"].Value.Replace('А', 'A').Replace('В', 'B').Replace("У", "U")
            : "с полиэтиленовой оболочкой пониженной пожарной опасности");
        // The phrases are joined with single spaces in the order they were added.
        return string.Join(" ", words);

        // Local helper: «Пэ» and «г» map to fixed phrases, and anything else reuses the sheath
        // wording chosen above.
        string Frame(string z) =>
            z == "Пэ" ? "полиэтиленовой изоляцией" : z == "г" ? "гибкой проволочной броней" : pvcSheath;
    }

    /// <summary>
    /// Anchored, case-sensitive and culture-invariant; Describe reads its named groups prot, ng, z,
    /// sep, lsz and shield.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex
        Mark = new(@"^(?<prot>П|пВ|ПУ|пВ|ВВ|П)(?:В)?(?:Г?(?<sep>нг)(?<ng>(?<lsz>-LS)|- ?HF)?)?(?:-(?<z>Пэ|г|в))?(?<shield>нд|Пу|пу|Пэ|г)?$",
            RegexOptions.CultureInvariant);
}
