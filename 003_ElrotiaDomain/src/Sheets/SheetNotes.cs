/*
 * Holds a fixed library of note phrases grouped by sheet kind, and turns a user's choice among
 * them into the notes text written to a drawing. `Suggest` builds a starting selection from the
 * phrases that `GeneralNotes.Suggested` accepts for the given facts. `Compose` turns a selection
 * into filled lines, and `ToMText` joins those lines into one drawing string. So the usual order
 * is: suggest or edit a `NoteSelection`, then `Compose`, then `ToMText`. `SheetNoteSet` pairs a
 * selection with its sheet kind and an id, and `NextId` hands out those ids.
 */
using System.Linq;
using System.Text;

namespace Elrotia.Domain.Sheets;

/// <summary>Набор примечаний листа: вид и выбор фраз.</summary>
public sealed class SheetNoteSet
{
    /// <summary>
    /// Assigned by `NextId` as the largest existing id plus one; nothing here checks that ids are
    /// unique.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Matched by exact string equality against each phrase's `Topic`, so a kind outside `Kinds`
    /// finds no phrases, and `Compose` then returns only the custom lines.
    /// </summary>
    public string Kind { get; set; } = SheetNotes.KindPower;

    /// <summary>
    /// `Chosen` maps a phrase id to either an override text or `null`, where `null` means use the
    /// library text; `Custom` holds the user's own lines, which `Compose` appends after the library
    /// phrases.
    /// </summary>
    public GeneralNotes.NoteSelection Selection { get; set; } = new GeneralNotes.NoteSelection();
}

/// <summary>
/// Примечания листа проекта: библиотека фраз по видам листов, умолчания и сборка текста.
/// </summary>
public static class SheetNotes
{
    /// <summary>
    /// These strings serve both as display names and as the keys compared with `Phrase.Topic` and
    /// `SheetNoteSet.Kind`. If one is changed, a set whose `Kind` still holds the old text matches
    /// no phrases.
    /// </summary>
    public const string KindPower = "План силовой сети";
    public const string KindLighting = "План освещения";
    public const string KindScheme = "Схема щита";

    /// <summary>Виды наборов — лист берёт фразы своего вида.</summary>
    public static IReadOnlyList<string> Kinds { get; } = [KindPower, KindLighting, KindScheme];

    /// <summary>Ссылки фразы без ссылок.</summary>
    private static readonly string[] NoRefs = [""];

    /// <summary>
    /// The list order is the order in which notes appear on the sheet, because `For` and `Compose`
    /// both keep it. Phrase ids are the keys stored in `NoteSelection.Chosen`, so renaming an id
    /// drops that phrase from existing selections. Some texts repeat under different kinds with
    /// distinct ids, so each kind selects its own copy. The last argument is the condition that
    /// `GeneralNotes.Suggested` evaluates.
    /// </summary>
    public static readonly IReadOnlyList<NotePhrase> Library = new List<NotePhrase>
    {
        // — План силовой сети —
        new("power-swamp", KindPower,
            "Работы по заземлению выполнить по РД 153-34.0-03.150-00 «Инструкция по организации и производству работ по наладке, испытаниям и вводу в эксплуатацию электротехнического оборудования».",
            NoRefs, NoteWhen.Always),
        new("power-cert", KindPower,
            "Применяемые материалы должны иметь необходимые сертификаты соответствия, быть разрешенными органами Госсанэпиднадзора к применению в Российской Федерации, а также прошедшими обязательную сертификацию в системе сертификации НАКС СТО НАКС.",
            NoRefs, NoteWhen.Always),
        new("power-sockets", KindPower,
            "Высоту установки розеток принимать по месту, при затруднениях в определении уточнить в Главном инженере Проекта.",
            NoRefs, NoteWhen.Sockets),
        new("power-grounding", KindPower,
            "Поверхности металлических конструкций кровли должны быть защищены от коррозии и быть электрически соединены между собой в единую систему. Использование металлических элементов строительных конструкций для заземления выполнить в соответствии со СП 256.1325800.2016 «Электроустановки жилых и общественных зданий. Правила проектирования и монтажа».",
            NoRefs, NoteWhen.Always),
        new("power-build", KindPower,
            "При устройстве молниезащиты, заземления и системы уравнивания потенциалов руководствоваться настоящим проектом, а также проектом соответствующих разделов: КЖ, ОВ, ВК-1, ВК-2 и|ЭЛ.ИОЭ.",
            NoRefs, NoteWhen.Always),
        new("power-subframes", KindPower,
            "Подвал на отметке 2,150. Подстилающие слои пола, определяющие начальную отметку покрытия, см. лист КРМ-2.1 и КРМ-2.2.",
            NoRefs, NoteWhen.Always),
        new("power-maintenance", KindPower,
            "Управление и обслуживание электрооборудования должен осуществлять квалифицированный персонал.",
            NoRefs, NoteWhen.TxTask),
        new("power-remove", KindPower,
            "Оборудование и кабели, подлежащие демонтажу, вынести за пределы здания.",
            NoRefs, NoteWhen.Manual),

        // — План освещения —
        new("lighting-pue", KindLighting,
            "Показатели электробезопасности электрических сетей должны соответствовать требованиям ПУЭ, ГОСТ Р 50571.29-91 «ВЛИЯНИЯ ВНЕШНИЕ. Расчет индекса человеческой деятельности», ПОТ РМ 016-2001, ПОТ РМ 056-2004.",
            NoRefs, NoteWhen.Always),
        new("lighting-cert", KindLighting,
            "Применяемые материалы должны иметь необходимые сертификаты соответствия, быть разрешенными органами Госсанэпиднадзора к применению в Российской Федерации, а также прошедшими обязательную сертификацию в системе сертификации НАКС СТО НАКС.",
            NoRefs, NoteWhen.Always),
        new("lighting-cable", KindLighting,
            "Выполнение работ учитывать: использование кабелей ВВГнг(А)-LS; соединения и ответвления проводить в светильниках и в установочных изделиях.",
            NoRefs, NoteWhen.Always),
        new("lighting-emergency", KindLighting,
            "В маршеподходах и на путях эвакуации при срабатывании системы пожарно-охранной сигнализации обеспечить бесперебойной работой светильников аварийного (эвакуационного) и безопасного освещения.",
            NoRefs, NoteWhen.EmergencyLighting),
        new("lighting-orgtech", KindLighting,
            "Поз. 1 — щиток, указанный на плане расположения оборудования, по заданию организации-заказчика (организации-поставщика оборудования).",
            NoRefs, NoteWhen.Manual),
        new("lighting-subframes", KindLighting,
            "Подвал на отметке 2,150. Подстилающие слои пола, определяющие начальную отметку покрытия, см. лист КРМ-2.1 и КРМ-2.2.",
            NoRefs, NoteWhen.Always),
        new("lighting-build", KindLighting,
            "При устройстве молниезащиты и системы уравнивания потенциалов руководствоваться настоящим проектом, а также проектом соответствующих разделов: ЭМ-1-User.",
            NoRefs, NoteWhen.Always),

        // — Схема щита —
        new("scheme-work-order", KindScheme,
            "Дополнительную информацию смотрите в документе 000-0000-00-ТХ-ТХ1-Л_1.1_Экспл.докум (КРМ).",
            NoRefs, NoteWhen.Always),
        new("scheme-catalog", KindScheme,
            "Применяемое оборудование приведено в Каталоге сертифицированных материалов, размещенном на официальном сайте catalog.example.",
            NoRefs, NoteWhen.Always),
        new("scheme-d861-tx1-4", KindScheme,
            "Монтаж, наладка и ввод в эксплуатацию Д8-61, Д8-61-7ТХ1-4 выполняется согласно данной документации.",
            NoRefs, NoteWhen.Rcd),
        new("scheme-sta2", KindScheme,
            "Согласно лицензии от 01.01.2000 №ЛИЦ-000000 выполняется пусконаладочная экспертиза систем ДГУЗ и КИПиА (СТА2) — закупка №0000000000 (Заказчик-Пример, г. Примерск, ул. Образцовая, 1).",
            NoRefs, NoteWhen.Always),
        new("scheme-sta1", KindScheme,
            "Согласно лицензии от 01.01.2000 №ЛИЦ-000000 выполняется пусконаладочная экспертиза (СТА-1) — закупка №0000000000 (Заказчик-Пример, г. Примерск, ул. Образцовая, 1).",
            NoRefs, NoteWhen.Always),
        new("scheme-assa53", KindScheme,
            "Весь монтаж выполнить согласно инструкции по эксплуатации СУО «АССА-5.3».",
            NoRefs, NoteWhen.Manual),
        new("scheme-cooling", KindScheme,
            "Шкафной кондиционер выполняет роль источника холода для сервера в случае выхода из строя системы кондиционирования здания.",
            NoRefs, NoteWhen.Manual),
    };

    /// <summary>Фразы вида <paramref name="kind"/> в порядке библиотеки.</summary>
    public static List<NotePhrase> For(string kind) => Library.Where(p => p.Topic == kind).ToList();

    /// <summary>Набор с умным умолчанием — поверх ручного или при первом создании.</summary>
    public static GeneralNotes.NoteSelection Suggest(string kind, NoteFacts x)
    {
        // This is a new, empty selection with no custom lines. The method returns it and does not
        // merge it into any existing selection, so a caller that wants to keep manual choices must
        // combine them itself.
        var set = new GeneralNotes.NoteSelection();
        foreach (var p in For(kind))
            if (GeneralNotes.Suggested(p, x)) set.Chosen[p.Id] = null;   // только выбор, без своего текста
        return set;
    }

    /// <summary>Что ляжет на примечания: выбранные фразы вида в порядке библиотеки (свой текст
    /// выбора — вместо текста фразы), затем непустые собственные; всё — с заполнением фасетов.</summary>
    public static List<string> Compose(string kind, GeneralNotes.NoteSelection s, NoteFacts x)
    {
        // Only phrases of this kind are visited, so ids of other kinds, or ids not in the library,
        // stay in `Chosen` but produce nothing. For example, with `Chosen = {power-cert: null,
        // power-remove: "X"}` and `Custom = [" Y ", "  "]`, the kind "План силовой сети" yields
        // three lines: the filled cert text, the filled "X", then the filled "Y".
        var lines = new List<string>();
        foreach (var p in For(kind))
            if (s.Chosen.TryGetValue(p.Id, out var v))
                lines.Add(GeneralNotes.Fill(v ?? p.Text, x));
        // Whitespace-only custom lines are skipped, and the rest are trimmed before facet filling.
        // Custom lines always follow the library phrases, whatever their own order.
        foreach (var c in s.Custom.Where(c => !string.IsNullOrWhiteSpace(c.Text)))
            lines.Add(GeneralNotes.Fill(c.Text.Trim(), x));
        return lines;
    }

    /// <summary>Текст для записи в чертёж: одно — голой строкой; несколько — <b>MText с пунктами</b>
    /// «N. текст».</summary>
    public static string ToMText(IReadOnlyList<string> items)
    {
        // An empty list gives an empty string. A single note gets a "Примечания: " label and no
        // numbering or paragraph codes.
        if (items.Count == 0) return "";
        if (items.Count == 1) return "Примечания: " + items[0];
        // The multi-item form has no label. It starts with one paragraph-format code that applies
        // to every numbered item that follows.
        var sb = new StringBuilder(@"\pxi-1.5,l10,fi-10;");
        for (var i = 0; i < items.Count; i++)
            sb.Append(i > 0 ? @"\P" : "").Append(i + 1).Append(". ").Append(items[i]);
        return sb.ToString();
    }

    /// <summary>Следующий id набора: максимум имеющихся + 1 (без наборов — 1).</summary>
    public static int NextId(IEnumerable<SheetNoteSet> sets) =>
        (sets.Select(s => s.Id).DefaultIfEmpty().Max()) + 1;
}
