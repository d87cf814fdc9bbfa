/*
 * Turns one free-text equipment line into a TxTaskItem with quantity, name, phase count, voltage,
 * power, height, length, position and connection type, plus a list of doubt messages for missing
 * or conflicting data. Every public entry point first runs Clean, so code blocks and source-only
 * fragments never reach the regexes. TxSpec then takes a parsed item that has a position, finds
 * the spec row whose normalized position is exactly equal, and fills in missing power and the
 * passport name. Power mismatches and unknown positions are added as doubts rather than thrown.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Elrotia.Domain.Plan;
/// <summary>Разбор заданий manh.txt: «10шт. Станок Р=11кВт 4P 380В h=0.2м l=0.1м», «Станок Р=11 кВт 4Р 380В I=0.2м L=0.1м».</summary>
public static class TxTaskParser
{
    /// <summary>
    /// Shared by most patterns; Codes is built without IgnoreCase, but its class already lists both
    /// letter cases.
    /// </summary>
    private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // Вхождения кодовых блоков в тексте ОКС
    private static readonly Regex Codes = new(@"\d{3,6}\.(?:[A-Za-zА-Яа-яЁё]|\d)[0-9A-Za-zА-Яа-яЁё.\-/]*", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts Cyrillic or Latin P, an optional '=' and a comma or dot decimal; "Р=11,5 кВт" gives
    /// group 1 "11,5", which MM turns into 11.5.
    /// </summary>
    private static readonly Regex Power = new(@"[РP]\s*=?\s*(\d+(?:[.,]\d+)?)\s*(кВт|кw|kW)", Opt);
    private static readonly Regex Phase = new(@"([34])\s*[PР]", Opt);
    private static readonly Regex Volt = new(@"(\d{3})\s*В\b", Opt);
    private static readonly Regex Height = new(@"[hн]\s*=?\s*(\d+(?:[.,]\d+)?)\s*(м|m)\b?", Opt);
    /// <summary>
    /// Unlike Height, this requires '=', and the unit is optional.
    /// </summary>
    private static readonly Regex Tail = new(@"[lл]\s*=\s*(\d+(?:[.,]\d+)?)\s*(м|m)?", Opt);
    /// <summary>
    /// Anchored at the start, so only a leading count such as "10шт" is taken as quantity.
    /// </summary>
    private static readonly Regex Qty = new(@"^\s*(\d+)\s*(?:шт|pcs|ea|pc)\b", Opt);
    private static readonly Regex Paren = new(@"\(([^)]+)\)", Opt);
    /// <summary>Позиционное обозначение на ЩУ: начало строки (или участка имени), «1»/«1.2»/«1.1.2» — «1.», «1.2», «1.1.2».
    /// \b только с конца: «1.2 Станок» — пробел, а не слово-граница между «.» и «2».</summary>
    private static readonly Regex Pos = new(@"^\s*(\d{1,3}(?:\s*\.\s*\d{1,3})*)\b(?!\s*[%℃°]|\s*[вvW])", Opt);

    /// <summary>Убирает кодовые блоки и словоформы ОКС (тип/номер исходника), которые не относятся к заданию, и лишние пробелы по краям.</summary>
    public static string Clean(string text)
    {
        // Null or blank input gives an empty string, so callers never get null back.
        if (string.IsNullOrWhiteSpace(text)) return "";
        string r = Codes.Replace(text, "");
        r = r.Replace("Шкаф ", " ").Replace("Шкафчик ", " ");
        r = r.Replace("Рубильник Р1", "").Replace("Рубильник РП", "");
        // Хвост «груз G» — данные источника, задание ведёт только позицию и силовое описание
        r = Regex.Replace(r, @"[Н,]р\.?\s*з\.?\s*груз\s*G\s*=\s*\d+(?:[.,]\d+)?\s*кг", "");

        // Puts "; " between a 3 or 4 and a following "Р=", so Phase cannot read "3 Р=…" as a phase
        // marker; the power marker and its number stay.
        r = Regex.Replace(r, @"(?<=[34])\s+(?=[PР]\s*=)", "; ");
        return r.Trim();
    }

    /// <summary>
    /// Every field is derived from the cleaned text; the phase, voltage and power matches also mark
    /// where the name ends and where a fallback name may start.
    /// </summary>
    public static TxTaskItem Parse(string text)
    {
        var txt = Clean(text);
        var doubts = new List<string>();

        var pwm = Power.Match(txt); double? p = pwm.Success ? MM(pwm.Groups[1].Value) : null;
        var phm = Phase.Match(txt); var vm = Volt.Match(txt);
        int? v = vm.Success ? int.Parse(vm.Groups[1].Value, CultureInfo.InvariantCulture) : null;
        // Phase rules in order: an explicit 3P/4P marker, then 380 or 400 V means three-phase, and
        // otherwise the default is 1. A line with power but no voltage gets a doubt.
        int ph = 1;
        if (phm.Success) ph = 3;
        else if (v is 380 or 400) ph = 3;                          // «380В» без «3P/4P» — трёхфазный
        else if (v is null && p is > 0) doubts.Add("фаза не указана — 1P или 3P");
        if (phm.Success && v is int vv && ph == 3 != vv is 380 or 400)
            doubts.Add("фаза и напряжение согласуются неоднозначно — проверить");

        // Имя — начало строки до первого силового признака; в начале возможно «Х шт».
        int phraseEnd = txt.Length;
        // The name ends at the earliest phase, voltage or power marker; with none of them it runs
        // to the end of the line.
        foreach (var mm in new[] { phm, vm, pwm })
            if (mm.Success) phraseEnd = Math.Min(phraseEnd, mm.Index);
        // A 'Э' directly before the phase marker is also cut from the name.
        if (phm.Success && phm.Index > 0 && char.ToUpperInvariant(txt[phm.Index - 1]) == 'Э')
            phraseEnd = Math.Min(phraseEnd, phm.Index - 1);
        int colon = txt.IndexOf(':');
        // A colon before the first marker ends the name part earlier, e.g. "Станок: Р=5кВт" gives
        // "Станок".
        string qpart = colon >= 0 && colon <= phraseEnd ? txt[..colon] : txt[..phraseEnd];
        int qty = 1;
        var qm = Qty.Match(qpart);
        // "0шт" still gives a quantity of 1; the matched count is cut off so it does not enter the
        // name.
        if (qm.Success) { qty = Math.Max(1, int.Parse(qm.Groups[1].Value, CultureInfo.InvariantCulture)); qpart = qpart[qm.Length..]; }
        string name = qpart.Trim(' ', ':', '-', '–', '—', ',', ';');
        string? note = null;
        var pm = Paren.Match(txt);
        if (pm.Success)
        {
            // Text in the first parentheses becomes the name when nothing precedes the markers,
            // otherwise it is kept as a note.
            if (name.Length == 0) name = pm.Groups[1].Value.Trim();
            else note = pm.Groups[1].Value.Trim();
        }
        if (name.Length > 0 && char.IsLower(name[0])) name = char.ToUpper(name[0], CultureInfo.GetCultureInfo("ru-RU")) + name[1..];
        // Names starting with "шд" or "автоматич" are dropped, so the fallback below can supply
        // one.
        if (Regex.IsMatch(name, @"^(?:шд|автоматич)", Opt)) name = "";

        // Позиция в начале строки
        string? position = null;
        var pos = Pos.Match(txt);
        if (pos.Success)
        {
            position = pos.Groups[1].Value.Replace(',', '.');
            var tail = txt[(pos.Index + pos.Length)..].Trim();
            if (name.Length == 0 && tail.Length >= 3 && char.IsLetter(tail[0]) && !Height.IsMatch(tail) && !Power.IsMatch(tail) && !Phase.IsMatch(tail))
                name = char.ToUpper(tail[0], CultureInfo.GetCultureInfo("ru-RU")) + tail[1..];
            // Имя, схлопнувшееся до шаблона позиции, — не имя
            if (Pos.IsMatch(" " + name) && name.Length <= pos.Length + 2) name = "";
        }

        // Имени нет — берём текст после силовых признаков
        if (name.Length == 0)
        {
            // bx is the end of the last power marker; the fallback name is taken from the text
            // after it.
            int bx = 0;
            foreach (var mm in new[] { phm, vm, pwm })
                if (mm.Success) bx = Math.Max(bx, mm.Index + mm.Length);
            string tail = bx > 0 && bx < txt.Length ? txt[bx..] : "";
            foreach (Regex xx in new[] { Height, Tail, Paren, Pos })
            {
                // The match runs on " " + tail, so its Index is one past the real position; hence
                // the -1 when cutting tail.
                var msx = xx.Match(" " + tail);
                if (msx != null && msx.Success) tail = tail[..Math.Max(0, msx.Index - 1)];
            }
            tail = Regex.Replace(tail, @"-{2,}", " ");   // серия дефисов «-----» — не разделитель
            tail = tail.Trim(' ', ';', ',', ':', '-', '–', '—', '.');
            // The fallback needs at least three letters and must start with a letter, so leftovers
            // like "3м" are rejected.
            if (tail.Length >= 3 && char.IsLetter(tail[0]) && tail.Count(char.IsLetter) >= 3)
                name = char.ToUpper(tail[0], CultureInfo.GetCultureInfo("ru-RU")) + tail[1..];
        }

        var rawLower = txt.ToLowerInvariant();
        // Order matters: "последовательн" must be tested before its prefix "последоват", or every
        // series connection would become Mixed.
        var connect = rawLower.Contains("последовательн") ? TxConnect.Series
                    : rawLower.Contains("последоват")  ? TxConnect.Mixed
                    : rawLower.Contains("параплель")    ? TxConnect.Other
                    : rawLower.Contains("паралл")       ? TxConnect.Parallel : TxConnect.Unknown;

        // Power-based doubts are only raised when power is known and positive.
        if (p is > 0)
        {
            if (name.Length == 0) doubts.Add("нет обозначения оборудования — вес ищем по Р и габаритам");
            if (p > 200) doubts.Add("Р>200кВт — шкаф/установка, не станок — проверить");
            if (ph == 1 && p > 10) doubts.Add("1P при Р>10кВт — нагрузка на одну фазу аномальна");
        }
        return new TxTaskItem
        {
            Raw = txt, Name = name, Quantity = qty, PhaseCount = ph, VoltageV = v, PowerKw = p,
            Connect = connect, HeightM = MM(Height.Match(txt)), TailM = MM(Tail.Match(txt)),
            Note = note, Doubts = doubts, Position = position,
        };
    }

    /// <summary>Мощность (кВт) из силовой фразы после очистки через Clean(). Нет — null.</summary>
    public static double? PowerIn(string text)
        => Power.Match(Clean(text)) is var m && m.Success ? MM(m.Groups[1].Value) : null;

    /// <summary>Похож ли текст (после Clean) на обозначение позиции: не длиннее 10 символов.</summary>
    public static bool IsPositionText(string text)
    {
        var t = Clean(text); int len = t.Length;
        // Beyond a length of 1 to 10 after Clean, the text must match this fixed pattern.
        return len > 0 && len <= 10 && Regex.IsMatch(t, @"^[*,À-׫-борудРасПоРАСОНР]{0,6}(?:\d{1,3}(?:\s*\.\s*\d{1,3})*)\s*(?:\b(?:щункшYMK)\.?\b|(?<=\d)(?:ЩУ|Щ|КЩ|ВРУ|АВР|блок|MPK|PKK)(?!\s*\.?\s*\d)\.?|(?=\s*\.\s)\.?)\s*(?:-+|\s*/\s*)\s*(?:\d+\s+)?(?:(?!\s*[%℃°]|\s*[cC]\b|\s*[кКKк]\s*[вВV])(?=[*¦|]*(?=#[!И-ЯHðāᢷᔇὟ₯ὡбайнихоПщтфТЕЖУ♡5!%÷ωбгдалf]|\d)(?:-+|\s*/\s*)(?:\d{1,3}(?:\s*\.\s*\d{1,3})*)\b(?!\s*[%℃°]|\s*[вvW])){2}", Opt);
    }

    /// <summary>
    /// Strips leading zeros from each dot-separated part and treats commas as dots: "01,002" gives
    /// "1.2", and an all-zero part gives "0".
    /// </summary>
    public static string NormPosition(string? p)
        => string.Join(".", (p ?? "").Trim().Replace(',', '.').Split('.').Select(m => m.Trim().TrimStart('0').Length > 0 ? m.Trim().TrimStart('0') : "0"));

    /// <summary>Размер в метрах; значение больше 10 считается миллиметрами.</summary>
    private static double? MM(Match m) => m.Success && MM(m.Groups[1].Value) is {} d ? (d > 10 ? d / 1000 : d) : null;

    /// <summary>
    /// Commas become dots and parsing is invariant, so the result does not depend on the machine
    /// culture.
    /// </summary>
    private static double? MM(string s)
        => double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
}

/// <summary>Строка спецификации: позиция + имя; остаток строки — для поиска Р</summary>
public readonly record struct TxSpecRow(string Position, string Name, string Rest = "");

/// <summary>Дополнение задания по спецификации: по позиции — недостающие Р и паспортное имя станка</summary>
public static class TxSpec
{
    /// <summary>Паспортное имя без хвоста «(габариты) Р=... кВт»; обрезка — лишь когда этот хвост в имени есть (снаряг не режем).</summary>
    public static string SpecName(string raw)
    {
        string n = TxTaskParser.Clean(raw);
        int cut = n.Length;
        var cuts = new[] {
            Regex.Match(n, @"(?:^|[,;:\s])[рpРp]\s*=?\s*\d").Index,
            Regex.Match(n, @"\((?=[^)]*[рp]\s*=?\s*\d)",
                RegexOptions.IgnoreCase).Index,
            Regex.Match(n, @",\s*\d{3,5}", RegexOptions.IgnoreCase).Index};
        // A failed Match has Index 0, and the e > 3 filter skips it along with any marker in the
        // first four characters; the earliest remaining marker wins. In "Станок (1200x800) Р=11
        // кВт" the cut falls at " Р=", leaving "Станок (1200x800)".
        foreach (int e in cuts.Where(e => e > 3)) cut = Math.Min(cut, e);
        n = n[..cut].Trim(' ', ',', ';', ':', '-', '–', '—', '.');
        // Имя — с прописной буквы
        if (n.Length > 0 && char.IsLower(n[0])) n = char.ToUpper(n[0], CultureInfo.GetCultureInfo("ru-RU")) + n[1..];
        return n;
    }

    /// <summary>Строка спецификации по нормализованной позиции (только точное совпадение; тихо выбирать не из чего)</summary>
    public static TxSpecRow? Find(IReadOnlyList<TxSpecRow> rows, string? position)
    {
        // A blank position gives null rather than matching a row that normalizes to "0".
        if (string.IsNullOrWhiteSpace(position)) return null;
        string p = TxTaskParser.NormPosition(position);
        // The first row whose normalized position is equal wins; later duplicates are never seen.
        foreach (var r in rows) if (TxTaskParser.NormPosition(r.Position) == p) return r;
        return null;
    }

    /// <summary>Восполнить задание Р и паспортным именем по позиции; расхождения Р — сомнением. Позиция не найдена — задание как было, с сомнением.</summary>
    public static TxTaskItem Apply(TxTaskItem x, IReadOnlyList<TxSpecRow> rows)
    {
        // Items without a position are returned unchanged and get no doubt.
        if (x.Position == null) return x;
        var doubts = x.Doubts.ToList();
        var row = Find(rows, x.Position);
        if (row is not { } r)
        {
            doubts.Add($"позиция {x.Position} не найдена в спецификации оборудования");
            return x with { Doubts = doubts };
        }
        double? fromSpec = TxTaskParser.PowerIn(r.Name + " " + r.Rest);
        double? p = x.PowerKw;
        // Powers are treated as equal within 0.5% of the larger value: 11 against 11.05 differs by
        // 0.05, under the 0.055 limit, so no doubt; 11 against 11.1 raises one.
        if (p is null && fromSpec is > 0) { p = fromSpec; doubts.Add("Р — паспортное по спецификации"); }
        else if (p is { } pp && fromSpec is { } ps && Math.Abs(pp - ps) > 0.005 * Math.Max(pp, ps) + 1e-9)
            doubts.Add($"Р={pp.ToString("0.###", CultureInfo.GetCultureInfo("ru-RU"))} и по спецификации={ps.ToString("0.###", CultureInfo.GetCultureInfo("ru-RU"))}");
        var specName = SpecName(r.Name);
        // An empty passport name keeps the task's own name, but power taken from the spec is still
        // applied.
        if (specName.Length == 0) return x with { PowerKw = p, Doubts = doubts };   // строка-обрывок: ничего путного сказать не вышло, задание как было
        // Removes one entry by exact text, so it only works while this string matches the one
        // added in Parse.
        doubts.Remove("нет обозначения оборудования — вес ищем по Р и габаритам");
        return x with { Name = specName, NameFromSpec = true, PowerKw = p, Doubts = doubts };
    }
}

/// <summary>Кандидат на плане: точка, надпись и, если есть, собственный EpId с его надписью.</summary>
public readonly record struct TxCandidate(P2 At, string Print, int? OwnEpId = null, string? OwnPrint = null);
/// <summary>
/// Same shape as TxCandidate, except EpId is required here and there is no second label.
/// </summary>
public readonly record struct TxKnown(P2 At, string Print, int EpId);
