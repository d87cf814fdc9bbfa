/*
 * Builds the general-notes block of a drawing sheet from a fixed library of Russian note phrases,
 * each tagged with a topic, norm references and a show condition. Facts reads a project once into
 * a NoteFacts record, and Suggested and Hidden test phrases against it. Suggest, or a user-edited
 * NoteSelection, decides which phrase Ids are kept. Compose fills placeholders and groups rows by
 * topic, References gathers the norms of the chosen phrases, and ToMText renders the blocks as
 * numbered MText. Phrases marked Manual have no arm in Suggested, so they are never pre-selected
 * and appear only when chosen by hand.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Network;
using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Sheets;

/// <summary>Библиотека общих примечаний: типовые пункты, которые ГИП выбирает по назначению объекта, а не вписывает вручную.</summary>
/// <remarks>
/// Каждый пункт несёт условие показа: <see cref="Suggest"/> предлагает пункты по фактам проекта, в примечания попадает выбранное
/// и добавленное вручную.
///
/// Пункты параметризованы: значения объекта подставляются при сборке вместо <c>{…}</c>. Строки в MText разделяются <c>\P</c>.
/// </remarks>
public static class GeneralNotes
{
    /// <summary>Темы примечаний, в порядке раздела. Они же заголовки блоков.</summary>
    public const string TopicGeneral = "Общие сведения", TopicSupply = "Электроснабжение", TopicNetworks = "Сети и прокладка",
        TopicLighting = "Электроосвещение", TopicProtection = "Защитные мероприятия", TopicMounting = "Указания по монтажу";

    /// <summary>Темы в порядке блоков на листе.</summary>
    public static IReadOnlyList<string> Topics { get; } = [TopicGeneral, TopicSupply, TopicNetworks, TopicLighting, TopicProtection, TopicMounting];

    /// <summary>Библиотека пунктов; порядок в списке задаёт порядок пунктов на листе.</summary>
    public static readonly IReadOnlyList<NotePhrase> Library = new List<NotePhrase>
    {
        // Общие сведения
        new("pr.basis", TopicGeneral, "* Основанием для разработки рабочей документации являются:", [""], NoteWhen.Always),
        new("pr.tech", TopicGeneral, "задание на проектирование.", [""], NoteWhen.Always),
        new("pr.codes", TopicGeneral, "Коды технологического и инженерного оборудования — в соответствии со СНиП 21-01-97 и составом общих данных проекта.", ["ПУЭ Глава 1.7"], NoteWhen.Always),
        new("pr.marks", TopicGeneral, "Марки, сечения и длины кабелей — по спецификации заказного проекта электроснабжения.", ["СП 324.1325800"], NoteWhen.Always),
        // Электроснабжение
        new("pr.load1", TopicSupply, "Производственное оборудование и электроосвещение относятся к потребителям первой категории и должны обеспечиваться электроэнергией от двух независимых источников питания.", [""], NoteWhen.Manual),
        new("pr.ups", TopicSupply, "Для потребителей первой категории, где требуется гарантированное электроснабжение с Uн=±15%, предусмотреть ИБП.", [""], NoteWhen.Always),
        new("pr.demand.tu", TopicSupply, "Мощность электроприемников каркаса электроприемников", ["СП 256.1325800"], NoteWhen.BuildingLoads),
        new("pr.fire", TopicSupply, "Требования к обеспечению сохранности электропитания потребителей первой категории на случай пожара должны быть определены с привлечением специализированной организации в стадии «Проектная документация».", ["СП 201.1325800"], NoteWhen.Production),
        new("pr.bal", TopicSupply, "Распределение нагрузки по вводам должно быть выполнено с учетом технологических требований таким образом, чтобы режимы перегрузки не были превышены, или были бы не продолжительны во времени попыток ликвидации порчи, с последующим отключением потребителей всей группы электроустановки.", [""], NoteWhen.Manual),
        new("pr.modes", TopicSupply, "* дополнительное описание технологических процессов, с учетом всех возможных режимов работы технологического оборудования, а также при аварийных или послеаварийных режимах:", [""], NoteWhen.Always),
        new("pr.tu.rent", TopicSupply, "Расчетная мощность электроприемников объекта", [""], NoteWhen.Always),
        // Сети и прокладка
        new("pr.phase.nums", TopicNetworks, "Для распределения систем электроснабжения: нумерация опор и фаз сделана на общих планах. Нумерация входных отсеков начинается от собственной гранью до дальней от ввода.", [""], NoteWhen.Always),
        new("pr.socket.spec", TopicNetworks, "Высота установки светильника приведена для производственных помещений; светильник закреплять согласно схемы крепления.", [""], NoteWhen.Sockets),
        new("pr.cable.three.sp", TopicNetworks, "Подключения ввода КЛ-0,4 кВ предусмотреть 3-жильным с защитой от опасности поражения электрическим током при повреждениях изоляции провода в части нуля на корпусе.", [""], NoteWhen.ThreePhase),
        new("pr.panels.tx", TopicNetworks, "* по координатам подключения до TX вертикально предусмотреть возможность установки трех автоматических выключателей номиналом не менее TX. Подключение строго 3 ПН вертикально, 2 КВЛ горизонтально.", [""], NoteWhen.TxTask),
        new("pr.cab", TopicNetworks, "Прокладка кабелей — в соответствии с Правилами устройства электроустановок и СП 76.13330 «Электротехнические устройства»; схема канализации — 3ЭС проектной документации.", ["СП 76.13330"], NoteWhen.Always),
        new("pr.sleeve", TopicNetworks, "Вводы кабелей в помещения, их выпуск из него выполнить через гильзы, уплотненные несгораемым материалом (асбест, глиноземная вата и т.п.) и заделать цементом. Все проходки межэтажных перекрытий, стен выполнить с применением "+
            "сертифицированных терморасширяющихся противопожарных мастик с коэффициентом предела огнестойкости не ниже соответствующего предела огнестойкости строительных ограждающих конструкций согласно ФЗ № 123-ФЗ «Технический регламент о требованиях пожарной безопасности». Должна быть обеспечена возможность замены кабеля без", [""], NoteWhen.Always),
        // Электроосвещение
        new("pr.lamps", TopicLighting, "Светильники по рабочим помещениям приняты в одном исполнении 4000K; все светильники поставляются с драйвером. При заказе светильников заказчику необходимо обеспечить соответствие цветовых параметров источников света в тепло-, ней-, хол- белое.", [Tech.LightingNorm], NoteWhen.Lighting),
        new("pr.darm", TopicLighting, "* указанные в проекте, также необходимо обеспечить визуальное данное складские помещения. Светильники дополнительных технических характеристик согласно МО ТПП, устанавливаемых на территории судна соответствовать КСС 1 этик.", [""], NoteWhen.EmergencyLighting),
        new("pr.light.mounting", TopicLighting, "* уровни искусственного освещения указанные в проекте, указани расчет искусственного освещения выполнен в соответствии с сертификации в проекте и планируемые к установке светильники, обеспечить ровномерное распределение светильников согласно схемы распределения световых приборов. Светильники с указанным КСС 1 этик.", [""], NoteWhen.Lighting),
        new("pr.light.local", TopicLighting, "* дополнительные технические характеристики согласно СП принять напольное исполнение. Один светильник каждый источник общего освещения не ниже 4m кВт в соответствии с НТП Р-33-104.", [""], NoteWhen.Lighting),
        new("pr.light.trans", TopicLighting, "Обеспечить расчётное искусственное освещение согласно согласованному расчёту освещения в ГБВ комплексе.", [""], NoteWhen.Lighting),
        // Защитные мероприятия
        new("pr.protect", TopicProtection, "Проект выполнить в соответствии ПУЭ в соответствии с СП 2.13130.2020.", ["ПУЭ Глава 1.7"], NoteWhen.Always),
        new("pr.grounding", TopicProtection, "Конструкции молниезащиты, защитного заземления, заземление металлоконструкций выполнить в соответствии «Системы контроля и обеспечения целостности сетей заземления» выбранным по ТЧ, РД проекта и прочее относящееся к грозозащите.", ["ПУЭ Глава 1.7"], NoteWhen.TnCS),
        new("pr.devices", TopicProtection, "для устройств с типом автоматического выключателя 32А и более с дифференциальным автоматом устройства защитного отключения (УЗО) в соответствии с СП 48.13330.2019 и ПУЭ.", ["ПУЭ Глава 1.7"], NoteWhen.Rcd),
        new("pr.emergency", TopicProtection, "За основу принимать «Рекомендации по разработке мероприятий по обеспечению требований пожарной безопасности систем противопожарной защиты и инженерно-технических мероприятий гражданской обороны» в соответствии с СП 76.13330.2020 и ПУЭ.", ["ПУЭ Глава 1.7"], NoteWhen.Always),
        new("pr.ground", TopicProtection, "* более 20 кВА, 6-8 градусов требовать установки 1 вектор в соответствии с ПУЭ в соответствии с СП 2.13130.2020.", [""], NoteWhen.Always),
        // Указания по монтажу
        new("pr.change.man", TopicMounting, "* Каждую линию, подходящую к оборудованию, промаркировать на кабеле.", ["СП 76.13330"], NoteWhen.Always),
        new("pr.mount.order", TopicMounting, "** при технологическом подключении к электроприёмнику напряжением выше IP20 по ТЧ. Доп. требования к установке коробки ВРУ и освёження картин на каждом этапе строительных нормативных документов.", ["ПУЭ"], NoteWhen.Always),
    };

    /// <summary>Факты проекта: условия показа пунктов и значения, которые подставляются вместо <c>{…}</c>.</summary>
    public static NoteFacts Facts(Project p)
    {
        // Russian culture, so the heights and the power below get a comma as the decimal
        // separator.
        var ci = CultureInfo.GetCultureInfo(Language.Rus);
        // All groups of all panels are flattened once and reused by the socket, RCD, lighting,
        // cable-mark and residual-current checks.
        var groups = p.Panels.SelectMany(pn => pn.Groups).ToList();
        var tree = PanelTree.Build(p.Panels);
        // With no panels, only the project's own calculation method counts. Otherwise each panel's
        // method is resolved through the panel tree, with the project method passed in, and
        // duplicates are removed. A project can therefore report both methods at once.
        var methods = p.Panels.Count == 0
            ? new[] { p.CalculationMethod }
            : p.Panels.Select(pn => tree.MethodOf(pn, p.CalculationMethod)).Distinct().ToArray();
        // Either method being present is enough. The first drives the Production fact and the
        // second drives BuildingLoads, so both kinds of phrase can be suggested together.
        var rtm = methods.Contains(CalculationMethod.Rtm361832);
        var sp = methods.Contains(CalculationMethod.Sp040404);
        // Computed once because it feeds both the Rcd condition and the fallback of the
        // residual-current value below.
        var rcdGroups = groups.Any(SocketProtection.HasRcd);
        // A project without route settings falls back to a fixed default set. Only the socket and
        // panel heights are read from it here.
        var routes = p.Routes ?? new RouteSettings(2d, 1.5, 0.5, 3d, 1.5, 0d, 0.2, 0.4, 0.6, 0.15, 0.3, 0.3, 1d, 1.5, 2d, 10d, true);
        // Category defaults to 3 without supply data. The earthing enum name has underscores
        // replaced by hyphens, so TN_C_S becomes "TN-C-S", which is the exact string Suggested
        // compares. Cable marks are deduplicated ignoring case, sorted, and joined with commas, or
        // replaced by fixed text when none are set. Power is the sum over mains panels and becomes
        // a dash when it is zero or negative. RcdMa takes the residual current of the first group
        // whose RCD is found in its own panel. Otherwise it is 30 in every case: with no RCD
        // groups the null still ends in GetValueOrDefault(30).
        return new NoteFacts(
            Category: p.Supply?.ReliabilityCategory ?? 3,
            VoltageText: Mains.Label(p.MainsVoltage),
            Earthing: (p.Supply?.Earthing ?? EarthingSystem.TN_C_S).ToString().Replace('_', '-'),
            Sockets: groups.Any(SocketProtection.HasSockets) || p.Receivers.Any(r => r.Connection == PlanConnection.Socket),
            Rcd: rcdGroups,
            Lighting: p.Receivers.Any(IsLightingLoad) || groups.Any(g => g.Receivers.Any(IsLightingLoad)),
            EmergencyLighting: p.Panels.Any(pn => pn.Kind == PanelKind.Emergency) || p.Receivers.Any(r => r.Category?.Id == 2),
            ThreePhase: p.Receivers.Any(r => r.PhaseCount == 3),
            Production: rtm,
            TxTask: p.Receivers.Any(r => !string.IsNullOrEmpty(r.TxPosition)),
            CableMarks: groups.Select(g => g.CableType).Where(e => !string.IsNullOrWhiteSpace(e)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(e => e).ToList() is { Count: > 0 } marks
                ? string.Join(", ", marks)
                : "по спецификации",
            SocketHeight: routes.SocketHeightM.ToString("0.##", ci),
            SwitchHeight: "1",
            PanelHeight: routes.PanelHeightM.ToString("0.##", ci),
            PanelsText: p.Panels.Count > 0
                ? string.Join(", ", p.Panels.OrderBy(pn => pn.Name, StringComparer.CurrentCultureIgnoreCase).Select(pn => pn.Name))
                : Tech.Dash,
            CalcPowerKw: NetworkTopology.Mains(p.Panels, p.Supply).Sum(pn => pn.CalculatedPowerKw) is var power and > 0 ? power.ToString("0.##", ci) : Tech.Dash,
            RcdMa: (groups.Select(g => g.RcdId is { } id && g.Panel?.Rcds.FirstOrDefault(r => r.Id == id) is { } rcd ? (int?)rcd.ResidualMa : null).FirstOrDefault(e => e is not null) ?? (rcdGroups ? 30 : default(int?))).GetValueOrDefault(30).ToString(ci),
            LightingNorm: Tech.LightingNorm,
            BuildingLoads: sp);
    }

    /// <summary>Приёмник с категорией, защита которого относится к освещению.</summary>
    internal static bool IsLightingLoad(ElectricalReceiver r) =>
        r.Category is not null && r.EffectiveProtectionKind is ProtectionLoadKind.Lighting or ProtectionLoadKind.EmergencyLighting;

    /// <summary>Условие пункта по фактам проекта: пункт выбираем только когда он нужен.</summary>
    public static bool Suggested(NotePhrase phrase, NoteFacts facts) => phrase.When switch
    {
        NoteWhen.Always => true,
        NoteWhen.Sockets => facts.Sockets,
        NoteWhen.Rcd => facts.Rcd,
        NoteWhen.Lighting => facts.Lighting,
        NoteWhen.EmergencyLighting => facts.EmergencyLighting,
        NoteWhen.TnCS => facts.Earthing == "TN-C-S",
        NoteWhen.TnS => facts.Earthing == "TN-S",
        NoteWhen.ThreePhase => facts.ThreePhase,
        NoteWhen.Production => facts.Production,
        NoteWhen.BuildingLoads => facts.BuildingLoads,
        NoteWhen.TxTask => facts.TxTask,
        _ => false,
    };

    /// <summary>Пункт, который не предлагается, когда в проекте есть аварийное освещение.</summary>
    public static bool Hidden(NotePhrase phrase, NoteFacts facts) => phrase.Id == "pr.light.mounting" && facts.EmergencyLighting;

    /// <summary>Подстановка фактов проекта в текст пункта; неизвестный ключ оставлен как есть, чтобы ошибку в тексте было видно.</summary>
    public static string Fill(string text, NoteFacts facts) => Regex.Replace(text, "{([^}]*)}", m =>
    {
        // The key is trimmed and lower-cased, so "{ Категория }" and "{категория}" both resolve to
        // the Roman numeral of the category. Matching is otherwise exact, and any other spelling
        // falls to the last arm.
        string value = m.Groups[1].Value.Trim().ToLowerInvariant();
        // An unknown key returns m.Value, the whole match including the braces, so the placeholder
        // stays visible in the output.
        return value switch
        {
            "напряжение" => facts.VoltageText,
            "система заземления" => facts.Earthing,
            "категория" => TechIndicators.Roman(facts.Category),
            "марки кабелей" => facts.CableMarks,
            "высота розеток" => facts.SocketHeight,
            "высота выключателей" => facts.SwitchHeight,
            "высота щита" => facts.PanelHeight,
            "щиты" => facts.PanelsText,
            "расчётная мощность" => facts.CalcPowerKw,
            "номинальный отключающий дифференциальный ток" => facts.RcdMa,
            "норма освещённости" => facts.LightingNorm,
            _ => m.Value,
        };
    });

    /// <summary>Выбор пунктов общих примечаний: выбранные, свои и исключённые.</summary>
    public sealed class NoteSelection
    {
        /// <summary><see cref="NotePhrase.Id"/> → текст пункта; null — текст библиотечный.</summary>
        public Dictionary<string, string?> Chosen { get; set; } = new();

        /// <summary>Свои пункты; подстановки в <c>{ }</c> действуют как в библиотеке.</summary>
        public List<CustomNote> Custom { get; set; } = [];

        /// <summary>Исключённые пункты по <see cref="NotePhrase.Id"/>.</summary>
        public List<string> Declined { get; set; } = [];
    }

    /// <summary>Свой пункт общих примечаний из мастера.</summary>
    public sealed class CustomNote
    {
        /// <summary>Тема, под которую собирается; тема не из <see cref="Topics"/> идёт отдельным блоком после библиотечных.</summary>
        public string Topic { get; set; } = TopicGeneral;

        /// <summary>Текст; переносы — <c>\P</c>, подстановки в <c>{ }</c> — как в библиотеке.</summary>
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>Выбранное по умолчанию: всё, чьё условие действительно по фактам проекта, кроме скрытого.</summary>
    public static NoteSelection Suggest(NoteFacts facts)
    {
        // Starts with empty Chosen, Custom and Declined collections, and only Chosen is filled.
        var selection = new NoteSelection();
        // Always walks the built-in Library, not a caller-supplied list, and in library order. A
        // phrase is kept only if its condition holds and it is not hidden. For example, with
        // emergency lighting present, "pr.light.mounting" passes the Lighting test but is dropped
        // by Hidden.
        foreach (var phrase in Library)
            if (Suggested(phrase, facts) && !Hidden(phrase, facts))
                selection.Chosen[phrase.Id] = null;
        // A null value means "use library text", so Compose later reads phrase.Text for every
        // suggested Id.
        return selection;
    }

    /// <summary>Блоки примечаний по темам: сначала выбранные пункты библиотеки, потом свои, с подстановкой фактов.</summary>
    /// <remarks>Тема без пунктов в блоки не попадает.</remarks>
    public static List<(string Topic, List<string> Rows)> Compose(NoteSelection s, NoteFacts facts, IReadOnlyList<NotePhrase>? library = null)
    {
        // A caller can pass its own phrase list, for example an edited library. Ids in Chosen are
        // matched against that list only.
        library ??= Library;
        // Each entry pairs a topic with its filled rows, and the topics come out in block order.
        var composed = new List<(string, List<string>)>();
        // The six standard topics come first in their fixed order. Custom topics that are not
        // among them follow in order of first appearance, because Distinct keeps the first
        // occurrence. Comparison is ordinal, so a custom topic differing only in case forms its
        // own block.
        foreach (var topic in Topics.Concat(s.Custom.Select(c => c.Topic)).Distinct())
        {
            // Rows of one topic: library phrases first, then custom notes.
            var rows = new List<string>();
            // Library order decides row order within a topic, whatever order Chosen was filled in.
            // Only membership in Chosen matters; Declined is not read here.
            foreach (var phrase in library.Where(p => p.Topic == topic))
                if (s.Chosen.TryGetValue(phrase.Id, out var edited))
                    rows.Add(Fill(edited ?? phrase.Text, facts));
            // Blank custom notes are skipped, and the rest are trimmed before filling, so custom
            // placeholders resolve exactly as library ones do.
            foreach (var custom in s.Custom.Where(c => c.Topic == topic && !string.IsNullOrWhiteSpace(c.Text)))
                rows.Add(Fill(custom.Text.Trim(), facts));
            // A topic with no chosen phrases and no custom text produces no block, so an empty
            // heading never reaches the sheet.
            if (rows.Count > 0)
                composed.Add((topic, rows));
        }
        // An empty selection yields an empty list, which ToMText turns into an empty string.
        return composed;
    }

    /// <summary>Ссылки на нормы по отобранному: выбранный пункт помнит свои в <see cref="NotePhrase.Refs"/>.</summary>
    /// <remarks>Свои пункты ссылок не дают.</remarks>
    public static List<string> References(NoteSelection s, IReadOnlyList<NotePhrase>? library = null)
    {
        // The default here is the same list Compose uses, so references match the composed rows
        // when both get the same library.
        library ??= Library;
        // Only library phrases whose Id is in Chosen contribute, and custom notes add nothing.
        // Empty strings, which many phrases carry as their only ref, are filtered out. Distinct
        // keeps the first occurrence, so a norm shared by several chosen phrases, such as "ПУЭ
        // Глава 1.7", is listed once in library order.
        return library.Where(p => s.Chosen.ContainsKey(p.Id))
            .SelectMany(p => p.Refs).Where(r => r.Length > 0).Distinct().ToList();
    }

    /// <summary>Блоки в MText: <c>\P</c> — перевод строки, пункты пронумерованы сквозь все блоки.</summary>
    public static string ToMText(List<(string Topic, List<string> Rows)> composed)
    {
        // Accumulates the whole text in one pass over the blocks.
        var sb = new StringBuilder();
        // The counter is not reset per block, so numbering runs on. For example, blocks of 2 and 1
        // rows give items 1, 2 and 3.
        var index = 0;
        // Blocks are rendered in the order Compose produced them.
        foreach ((string topic, var rows) in composed)
        {
            // Every block after the first gets an extra break. Since the previous block already
            // ended with \P, this leaves an empty line between blocks.
            if (sb.Length > 0) sb.Append(@"\P");
            // The topic heading is wrapped in double asterisks and sits on its own line above its
            // rows.
            sb.Append("**").Append(topic).Append(@"**\P");
            // Pre-increment makes the first row number 1.
            foreach (var row in rows) sb.Append(++index).Append(" ").Append(row).Append(@"\P");
        }
        // At this point the text always ends with \P when at least one row was written.
        var text = sb.ToString();
        // Exactly one trailing break is cut. For a single block "A" with rows x and y, "**A**\P1
        // x\P2 y\P" becomes "**A**\P1 x\P2 y".
        return text.EndsWith(@"\P", StringComparison.Ordinal) ? text[..^2] : text;
    }
}
