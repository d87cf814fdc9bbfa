/*
 * Builds, once, a static table of editable fields for three kinds of plan element: receivers,
 * panels and groups. Each field pairs a text getter with a validating text setter, both bound to a
 * PropertyContext and an element id. Lookups filter that table by target token and key, and each
 * field's visibility predicate can hide it for one element. Apply checks the field's canonical
 * form of the new value against the current read-back, writes through the setter, and re-reads so
 * the recorded edit holds what was stored. Replay moves a recorded edit back or forward only while
 * the element exists and still shows the expected starting text. Values always cross as text:
 * numbers through helper formatters, enum choices as display titles, booleans as "1" or "0".
 */
using System.Globalization;
using Elrotia.Domain.Calculators;
using Elrotia.Domain.Models;
using Elrotia.Domain.Reference;

namespace Elrotia.Domain.Plan;

/// <summary>
/// Property editor of the plan explorer: the fields of the model a user works with, each
/// with its title, its section, its editor kind and an accessor that reads and writes the value
/// as text.
/// </summary>
public static class PropertyFields
{
    /// <summary>The element types the tree offers, as the target tokens of the fields.</summary>
    public const string Ep = "ep";
    /// <summary>
    /// Describe and Replay treat any token other than Ep or Panel as a group, so this token is the
    /// fallback branch in both.
    /// </summary>
    public const string Panel = "panel";
    public const string Group = "group";

    /// <summary>Group titles of the editor.</summary>
    public const string General = "Общие";
    public const string Electrical = "Электрические";
    public const string Connection = "Подключение и УГО";
    public const string Construction = "Конструкция";
    public const string Breaker = "Аппарат защиты";
    public const string Cable = "Кабель";

    /// <summary>Russian culture — the source of the decimal separator.</summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>The panel kinds in the order of <see cref="PanelKind"/>.</summary>
    public static readonly string[] PanelKindTitles =
        ["Не задано", "Щит квартиры", "Распределительный щит", "Силовой щит",
        "Групповой щит", "Щит этажа", "Вводно-распределительная панель"];

    /// <summary>The phase counts of a panel's supply, indexed by <see cref="PanelPhases"/>.</summary>
    public static readonly string[] PhaseTitles = ["Однофазный", "Трёхфазный"];

    /// <summary>The standard degrees of protection offered on top of a free answer.</summary>
    public static readonly string[] IpRatings = ["", "IP20", "IP31", "IP54", "IP55"];

    /// <summary>Mounting methods, indexed by <see cref="PanelMounting"/>.</summary>
    public static readonly string[] MountingTitles = ["Наружный", "Встроенный", "На опоре"];

    /// <summary>Enclosure materials, indexed by <see cref="EnclosureMaterial"/>.</summary>
    public static readonly string[] MaterialTitles = ["Металл", "Полимер"];

    /// <summary>Earthing systems, indexed by <see cref="EarthingSystem"/>.</summary>
    public static readonly string[] EarthingTitles = ["TN-S", "TN-C-S", "TT", "IT"];

    /// <summary>Climatic version codes offered on top of a free answer.</summary>
    public static readonly string[] ClimaticVersions = ["", "У", "Т", "УХЛ"];

    /// <summary>Trip curves, indexed by <see cref="TripCurve"/>.</summary>
    public static readonly string[] CurveTitles = ["B", "C", "D"];

    /// <summary>Protection devices of a group, indexed by <see cref="BreakerType"/>.</summary>
    public static readonly string[] ProtectionTitles = ["Авт. выключатель", "Выкл. нагрузки", "Отключение"];

    /// <summary>Receiver operating-mode titles, indexed by <see cref="OperatingMode"/>.</summary>
    public static readonly string[] ModeTitles = ["Постоянный", "Кратковременный", "Повторно-кратковременный"];

    /// <summary>Phase counts of a receiver's supply, indexed by its <c>PhaseCount</c> answer.</summary>
    private static readonly string[] PhaseCounts = ["1", "3"];

    /// <summary>Connections in the order the connection editor presents them.</summary>
    private static readonly PlanConnection[] Connections =
        [PlanConnection.Auto, PlanConnection.Socket, PlanConnection.OwnPanel,
        PlanConnection.TerminalBox, PlanConnection.Direct];

    /// <summary>All fields, receivers first, then panels, then groups.</summary>
    public static IReadOnlyList<PropertyField> All { get; } = Build();

    /// <summary>The field of a key on an element's type (target), or null when there is none.</summary>
    public static PropertyField? Find(string target, string key)
    {
        // Linear scan of the whole table where the first match wins. Matching on the target as
        // well as the key lets the same key belong to fields of different targets.
        return All.FirstOrDefault(f => f.Target == target && f.Key == key);
    }

    /// <summary>The fields of <paramref name="target"/> shown for one element, in order.</summary>
    public static IEnumerable<PropertyField> For(string target, PropertyContext ctx, int id)
    {
        // A field without a Shown predicate is always listed. The order follows the Add calls in
        // Build, so reordering those calls reorders the editor's rows.
        return All.Where(f => f.Target == target && (f.Shown?.Invoke(ctx, id) ?? true));
    }

    /// <summary>A short description of the element an edit targets.</summary>
    public static string Describe(PropertyContext ctx, string target, int id)
    {
        // A missing element yields a "deleted" text instead of throwing, so Replay can build its
        // message prefix even for a removed element. The group text appends the panel name only
        // when the group has a panel.
        return target switch
        {
            Ep => ctx.Receiver(id) is { } r ? $"Эп. {r.Position} · {r.Name}" : "Элемент удалён",
            Panel => ctx.Panel(id) is { } p ? "Панель · " + p.Name : "Панель удалена",
            _ => ctx.Group(id) is { } g
                ? $"Линия {g.GroupNumber}" + (g.Panel is { } gp ? " · " + gp.Name : "")
                : "Группа удалена",
        };
    }

    /// <summary>Reads, validates and writes one field, reporting an exact edit when it changed.
    /// Fails when the key is unknown or the setter refuses the value.</summary>
    public static (PropertyEdit? Edit, string? Error) Apply(
        PropertyContext ctx, string target, int id, string key, object? value)
    {
        PropertyField? field = Find(target, key);
        // An unknown field yields an error and no edit, leaving the model untouched.
        if (field is null) return (null, "Такого поля нет");

        // The current read-back is the "before" text of the edit and the baseline for the no-op
        // check.
        string was = field.Get(ctx, id);
        string canon = field.Canon(value);
        // Equal texts mean nothing to do. Both results are null, so the caller gets neither an
        // edit nor an error.
        if (canon == was) return (null, null);

        // The setter both validates and writes. A non-null result is the refusal text, and it is
        // returned without an edit.
        string? error = field.Set(ctx, id, canon);
        if (error is not null) return (null, error);

        // Re-reads: the read-back is what the setter actually stored.
        canon = field.Get(ctx, id);
        // Setters normalise by trimming, rounding, or mapping zero to empty, so the stored text
        // can equal the old one even after different input. For example, a position typed with
        // surrounding spaces is stored trimmed. Comparing the re-read catches this, and no edit is
        // recorded.
        if (canon == was) return (null, null);
        // Holds the old and the stored texts. Replay uses them as the expected before and after
        // values.
        return (new PropertyEdit(target, id, key, was, canon), null);
    }

    /// <summary>Applies or reverts one exact edit by value — the target's type and id, the key
    /// and the literal values. Null when it went through or the field no longer exists;
    /// otherwise the refusal text.</summary>
    public static string? Replay(PropertyContext ctx, PropertyEdit e, bool undo)
    {
        PropertyField? field = Find(e.Target, e.Field);
        // A key that is no longer in the table counts as success, so a history entry for it is
        // silently passed over.
        if (field is null) return null;

        // Undo swaps direction: the target is Was and the expected current value is Now. Redo is
        // the reverse.
        string to = undo ? e.Was : e.Now;
        string from = undo ? e.Now : e.Was;
        // Built before the existence check. Describe already copes with a deleted element, so the
        // prefix is available for every refusal below.
        string prefix = $"{field.Label} «{Describe(ctx, e.Target, e.Id)}»: ";

        // Uses the same target dispatch as Describe: any unrecognised token is looked up as a
        // group.
        bool exists = e.Target switch
        {
            Ep => ctx.Receiver(e.Id) != null,
            Panel => ctx.Panel(e.Id) != null,
            _ => ctx.Group(e.Id) != null,
        };
        if (!exists) return prefix + (undo ? "отменить" : "повторить") + " нельзя — элемент удалён";
        // The current read-back must still equal the expected start, or the replay would overwrite
        // a change made elsewhere. Example: an edit from "5" to "7", undone while the field reads
        // "9", is refused.
        if (field.Get(ctx, e.Id) != from)
        {
            return prefix + "значение изменилось вне рабочей области — "
                + (undo ? "отменить" : "повторить") + " нельзя";
        }
        // The setter validates again on replay, and its refusal text comes back behind the element
        // prefix.
        return field.Set(ctx, e.Id, to) is { } error ? prefix + error : null;
    }

    /// <summary>Formats a cable section: its shortest digits, decimal comma.</summary>
    public static string SectionText(double? s) => s is { } v
        ? v.ToString("0.##", Ru) : "";

    /// <summary>
    /// An index outside the titles yields an empty string instead of throwing. An enum value with
    /// no title shows as a blank cell.
    /// </summary>
    private static string At(string[] titles, int index) => index >= 0 && index < titles.Length ? titles[index] : "";

    /// <summary>Builds the receiver, panel and group fields.</summary>
    private static List<PropertyField> Build()
    {
        // The build order fixes the order of All: receivers, then panels, then groups, each in the
        // order of its Add calls.
        var all = new List<PropertyField>();
        AddEp(all);
        AddPanel(all);
        AddGroup(all);
        return all;
    }

    /// <summary>
    /// Every receiver field goes through ReceiverField, so getter and setter lambdas only ever see
    /// an existing receiver.
    /// </summary>
    private static void AddEp(List<PropertyField> all)
    {
        all.Add(ReceiverField(
            "Позиция", General, "Обозначение на плане", PropertyKind.Text,
            r => r.Position ?? "",
            (ctx, r, v) =>
            {
                // Position is trimmed and required.
                string text = v.Trim();
                if (text.Length == 0) return "Позиция не может быть пустой";
                // Uniqueness ignores case and skips the receiver itself. Changing only the case of
                // its own position passes, while "a1" is refused when another receiver holds "A1".
                ElectricalReceiver? other = ctx.Receivers.FirstOrDefault(o => o.Id != r.Id
                    && string.Equals(o.Position, text, StringComparison.OrdinalIgnoreCase));
                if (other is not null) return $"Позиция «{text}» уже занята электроприёмником «{other.Name}»";
                r.Position = text;
                return null;
            },
            new PropertyOptions { Single = true, Help = "Обозначение, под которым приёмник ждёт линий на однолинейной схеме" }));
        all.Add(ReceiverField(
            "Наименование", General, "Как приёмник назван на схеме", PropertyKind.Text,
            r => r.Name,
            (_, r, v) =>
            {
                // The name is trimmed and required but, unlike Position, not checked for
                // uniqueness.
                v = v.Trim();
                if (v.Length == 0) return "Наименование не может быть пустым";
                r.Name = v;
                return null;
            },
            new PropertyOptions { Single = true }));
        all.Add(ReceiverField(
            "Мощность", Electrical, "Установленная, кВт", PropertyKind.Number,
            r => PropertyField.Decimal(r.PowerKw), (_, r, v) =>
            {
                // Text that does not parse as a number, zero, and negative values are all refused.
                // There is no upper bound.
                if (PropertyField.Number(v) is not { } w || w <= 0) return "Мощность — положительное число в кВт";
                r.PowerKw = w;
                return null;
            }, new PropertyOptions { Unit = "кВт", Help = "Коэффициент спроса группы считается от суммы установленных — меняя одну позицию считать заново" }));
        all.Add(ReceiverField(
            "Количество", Electrical, "Одинаковых электроприёмников", PropertyKind.Number,
            r => r.Quantity.ToString(CultureInfo.InvariantCulture), (_, r, v) =>
            {
                // Accepts only whole numbers of at least 1, with a 1e-9 tolerance for floating
                // residue. "3" passes, while "2.5" and "0" are refused.
                if (PropertyField.Number(v) is not { } n || n < 1 || Math.Abs(n - Math.Round(n)) > 1e-9)
                    return "Количество — целое число не меньше 1";
                // Rounding before the cast removes residue such as 2.9999999999, which a plain
                // cast would truncate to 2.
                r.Quantity = (int)Math.Round(n);
                return null;
            }, new PropertyOptions { Help = "Одинаковые приёмники позиции считают вместе" }));
        all.Add(ReceiverField(
            "Число фаз питания", Electrical, "Число фаз питающей линии электроприёмника", PropertyKind.Enum,
            r => r.PhaseCount == 3 ? "3" : "1",
            (_, r, v) =>
            {
                // Any text other than "3" becomes one phase, so this setter never refuses. The
                // getter likewise shows "1" for every stored count other than 3.
                r.PhaseCount = v == "3" ? 3 : 1;
                return null;
            }, new PropertyOptions { Options = (_, _) => PhaseCounts }));
        all.Add(ReceiverField(
            "Коэф. мощности", Electrical, "cos φ (0…1), пусто — по категории", PropertyKind.Number,
            r => PropertyField.Decimal(r.PowerFactor),
            (_, r, v) =>
            {
                // Zero means "clear". It is stored as null, and the category's factor then applies
                // through the Fallback shown in the editor.
                double? pf = PropertyField.Number(v);
                if (pf is { } n && n == 0) pf = null;
                // The range is checked after the zero mapping. "0.85" is stored, "0" clears, and
                // "1.2" or "-0.1" is refused.
                if (pf is { } m && (m < 0 || m > 1)) return "Коэффициент мощности — от 0 до 1";
                r.PowerFactor = pf;
                return null;
            }, new PropertyOptions
            {
                Help = "Пусто — коэффициент мощности берут по категории электроприёмника",
                Fallback = (ctx, id) => ctx.Receiver(id)?.Category?.PowerFactorFor(ctx.Receiver(id)!.PowerKw),
            }));
        all.Add(ReceiverField(
            "Категория", Electrical, "Общепромышленные, Лифт…", PropertyKind.Enum,
            r => r.Category?.Name ?? "",
            (_, r, v) =>
            {
                // The name must match a catalog entry exactly. Both the object and its id are set
                // so they stay consistent.
                ReceiverCategory? category = ReceiverCatalog.Categories.FirstOrDefault(c => c.Name == v);
                if (category is null) return "Неизвестная категория электроприёмников";
                r.Category = category;
                r.CategoryId = category.Id;
                return null;
            }, new PropertyOptions
            {
                Shown = IsSpReceiver,
                Options = (ctx, id) =>
                {
                    // A category the catalog no longer carries stays offered, so the cell still shows it.
                    var offered = ReceiverCatalog.Categories.Select(c => c.Name).ToList();
                    string? held = ctx.Receiver(id)?.Category?.Name;
                    // A held category absent from the catalog is put first in the list, so the
                    // current value still appears among the options.
                    if (!string.IsNullOrEmpty(held) && !offered.Contains(held)) offered.Insert(0, held);
                    return offered.ToArray();
                },
                Help = "Категория задаёт коэффициенты расчёта нагрузки",
            }));
        // Shown only for receivers calculated by the RTM method.
        all.Add(ReceiverField(
            "Коэф. использования Ku", Electrical, "Ку (0…1), пусто — по категории, 1 для единичного", PropertyKind.Number,
            r => PropertyField.Decimal(r.UtilizationFactor),
            (_, r, v) =>
            {
                double? ku = PropertyField.Number(v);
                // Same zero-clears rule and 0…1 range as the power factor.
                if (ku is { } n && n == 0) ku = null;
                if (ku is { } m && (m < 0 || m > 1)) return "Коэффициент использования — от 0 до 1";
                r.UtilizationFactor = ku;
                return null;
            }, new PropertyOptions { Shown = IsRtmReceiver, Help = "Пусто — коэффициент использования берут по категории" }));
        // The getter indexes the titles by the enum's integer value, so ModeTitles must follow the
        // declaration order of OperatingMode.
        all.Add(ReceiverField(
            "Режим работы", Electrical, "Длительный / ПКР — для ручного инструмента", PropertyKind.Enum,
            r => ModeTitles[(int)r.OperatingMode],
            (_, r, v) =>
            {
                // Maps a title back to its position, which is cast to the enum. Unknown text gives
                // -1 and is refused.
                int i = Array.IndexOf(ModeTitles, v);
                if (i < 0) return "Неизвестный режим работы электроприёмника";
                r.OperatingMode = (OperatingMode)i;
                return null;
            }, new PropertyOptions { Shown = IsRtmReceiver, Options = (_, _) => ModeTitles }));
        // Shown only for RTM receivers whose operating mode is intermittent duty.
        all.Add(ReceiverField(
            "ПВ, %", Electrical, "Паспортная продолжительность включения 15/25/40/60", PropertyKind.Number,
            r => r.DutyCyclePercent?.ToString(CultureInfo.InvariantCulture) ?? "",
            (_, r, v) =>
            {
                double? pv = PropertyField.Number(v);
                // Zero clears the duty cycle. Values from 0 to 100 are accepted and then rounded
                // to a whole percent, so 37.6 is stored as 38.
                if (pv is { } n && n == 0) pv = null;
                if (pv is { } m && (m < 0 || m > 100)) return "ПВ — от 0 до 100 процентов";
                r.DutyCyclePercent = pv is { } p ? (int)Math.Round(p) : null;
                return null;
            }, new PropertyOptions
            {
                Unit = "%",
                Shown = (ctx, id) => IsRtmReceiver(ctx, id) && ctx.Receiver(id)?.OperatingMode == OperatingMode.IntermittentDuty,
                Help = "Нагрузку ПКР приводят к ПВ=100% делением на √ПВ — от неё считают линию, удлинители, коробку и гибкую подводку. Юридически значим только СП 06; графическим изданиям мощность ПКР к 100% не приводят",
            }));
        // The Fallback shows the receiver's effective multiplier when none is set.
        all.Add(ReceiverField(
            "Кратность пуска", Electrical, "Iп/Iн (1…12) — пусто: 5,5 / 1,2 / 1,0", PropertyKind.Number,
            r => PropertyField.Decimal(r.StartMultiplier),
            (_, r, v) =>
            {
                double? sm = PropertyField.Number(v);
                // Zero clears the multiplier. Set values must lie from 1 to 12, so 0.5 and 15 are
                // refused.
                if (sm is { } n && n == 0) sm = null;
                if (sm is { } m && (m < 1 || m > 12)) return "Кратность пуска — от 1 до 12";
                r.StartMultiplier = sm;
                return null;
            }, new PropertyOptions { Fallback = (ctx, id) => ctx.Receiver(id)?.EffectiveStartMultiplier, Help = "Дугогасительную камеру выбирают по пусковому току — он не бывает меньше номинального" }));
        all.Add(ReceiverField(
            "Длина ответвления", Electrical, "Метры · пусто — 3 м силовая / 30 м освещение", PropertyKind.Number,
            r => PropertyField.Decimal(r.BranchLengthM),
            (_, r, v) =>
            {
                // Zero clears the length and lets the default apply. Negative values are refused,
                // and there is no upper bound.
                double? b = PropertyField.Number(v);
                if (b is { } n && n == 0) b = null;
                if (b is { } m && m < 0) return "Длина ответвления не может быть отрицательной";
                r.BranchLengthM = b;
                return null;
            }, new PropertyOptions { Unit = "м", Help = "Пусто — длину берут по умолчанию для вида нагрузки" }));
        all.Add(ReceiverField(
            "Как подключён", Connection, "У розетки / на своём щите / РОЩ…", PropertyKind.Enum,
            r => PlanLinker.Text(r.Connection),
            (_, r, v) =>
            {
                // FirstOrDefault on an enum array returns the enum's default value when nothing
                // matches. Comparing its text again tells a real match from that default.
                PlanConnection item = Connections.FirstOrDefault(c => PlanLinker.Text(c) == v);
                if (PlanLinker.Text(item) != v) return "Неизвестный тип подключения";
                r.Connection = item;
                return null;
            }, new PropertyOptions
            {
                Options = (_, _) => Connections.Select(PlanLinker.Text).ToArray(),
                Help = "Как электроприёмник подключён к линии",
            }));
    }

    /// <summary>
    /// Every panel field goes through one of the PanelField overloads.
    /// </summary>
    private static void AddPanel(List<PropertyField> all)
    {
        all.Add(PanelField(
            "Наименование", General, "Имя щита в дереве и на схеме", PropertyKind.Text,
            p => p.Name, (ctx, p, v) =>
            {
                // The name is trimmed, required, and unique among panels ignoring case, excluding
                // the panel itself.
                v = v.Trim();
                if (v.Length == 0) return "Наименование не может быть пустым";
                if (ctx.Panels.Any(q => q.Id != p.Id && string.Equals(q.Name, v, StringComparison.OrdinalIgnoreCase)))
                    return $"Панель «{v}» уже есть на плане";
                p.Name = v;
                return null;
            }, new PropertyOptions { Single = true, Help = "ГРЩ — главный, панели групп — подчинённые; имя уникально по плану" }));
        // Enum overload: the chosen title's index is written as the PanelKind value, and the
        // trailing argument is the help text.
        all.Add(PanelField("Тип щита", General, "Квартиры / силовой / групповой / этажный / ВРУ", PanelKindTitles,
            p => (int)p.Kind, (p, v) => p.Kind = (PanelKind)v, ""));
        all.Add(PanelField(
            "Расположение", General, "Где установлен щит — на схеме подписывают это место", PropertyKind.Text,
            p => p.Location ?? "", (_, p, v) =>
            {
                // Blank input is stored as null, and the getter shows null as an empty string.
                p.Location = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
                return null;
            }));
        all.Add(PanelField("Число фаз питания", Construction, "Однофазный / трёхфазный — сечения и схема питания", PhaseTitles,
            p => (int)p.Phases, (p, v) => p.Phases = (PanelPhases)v, ""));
        all.Add(PanelField("Исполнение", Construction, "Наружный / встроенный / на опоре", MountingTitles,
            p => (int)p.Mounting, (p, v) => p.Mounting = (PanelMounting)v, ""));
        all.Add(PanelField("Материал", Construction, "Металл / полимер — на выбор корпуса", MaterialTitles,
            p => (int)p.Material, (p, v) => p.Material = (EnclosureMaterial)v, ""));
        // Free text is written as given, including empty. AddedChoice keeps a non-standard current
        // rating among the options.
        all.Add(PanelField("Степень защиты", Construction, "IP20 сухое / IP54-55 пыле-влагозащищённое", PropertyKind.Enum,
            p => p.IpRating, (_, p, v) => { p.IpRating = v; return null; },
            new PropertyOptions { Options = (ctx, id) => AddedChoice(IpRatings, ctx.Panel(id)?.IpRating) }));
        // Free text, same as the protection rating. The options come from the climatic list plus
        // any current value outside it.
        all.Add(PanelField("Климатическое исполнение", Construction, "Климатическое исполнение — например УХЛ3", PropertyKind.Enum,
            p => p.ClimaticVersion, (_, p, v) => { p.ClimaticVersion = v; return null; },
            new PropertyOptions { Options = (ctx, id) => AddedChoice(ClimaticVersions, ctx.Panel(id)?.ClimaticVersion) }));
        all.Add(PanelField("Заземляющее устройство", Construction, "TN-S / TN-C-S / TT / IT — как защищает человека", EarthingTitles,
            p => (int)p.Earthing, (p, v) => p.Earthing = (EarthingSystem)v, ""));
        // Any text other than "1" turns automatic selection off.
        all.Add(PanelField(
            "Автомат ввода", Breaker, "Ручной номинал или подбор под группы и ПРА", PropertyKind.Bool,
            p => p.IncomingBreakerAuto ? "1" : "0",
            (_, p, v) => { p.IncomingBreakerAuto = v == "1"; return null; },
            new PropertyOptions { Help = "Номинал автомата ввода подбирают по нагрузке групп" }));
        // Manual rating of the incoming breaker. The options come from the standard currents plus
        // any current value outside them.
        all.Add(PanelField(
            "Номинал автомата", Breaker, "Ростовская шкала МЭК 898 — стандартная ближайшая сверху к сумме групп", PropertyKind.Enum,
            p => p.IncomingBreakerCurrentA?.ToString(CultureInfo.InvariantCulture) ?? "",
            (_, p, v) =>
            {
                // Parsed as an integer in the invariant culture. "16" passes, while "16.5", "0"
                // and "-10" are refused.
                if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n <= 0)
                    return "Номинал защиты — натуральное число, А";
                p.IncomingBreakerCurrentA = n;
                // A manual rating also switches automatic selection off. Locked reports the field
                // as locked while automatic selection is on.
                p.IncomingBreakerAuto = false;
                return null;
            }, new PropertyOptions
            {
                Unit = "А",
                Options = (ctx, id) => AddedChoice(ProtectionSelector.GetStandardCurrents()
                    .Select(c => c.ToString(CultureInfo.InvariantCulture)).ToArray(),
                    ctx.Panel(id)?.IncomingBreakerCurrentA?.ToString(CultureInfo.InvariantCulture)),
                Locked = (ctx, id) => ctx.Panel(id)?.IncomingBreakerAuto ?? false,
                Help = "Номинал задают вручную, когда подбор автомата ввода выключен",
            }));
        // The getter shows any pole count other than 1 as the three-pole title.
        all.Add(PanelField("Число полюсов автомата", Breaker,
            "Однополюсный при автомате ввода меньше 25 А — электромеханический счётчик включают одной фазой", PropertyKind.Enum,
            p => p.IncomingBreakerPoles == 1 ? "Однополюсный" : "Трёхполюсный",
            (_, p, v) =>
            {
                // Any text other than the one-pole title stores 3 poles, so this setter never
                // refuses.
                p.IncomingBreakerPoles = v == "Однополюсный" ? 1 : 3;
                return null;
            }, new PropertyOptions { Options = (_, _) => new[] { "Однополюсный", "Трёхполюсный" } }));
        // The curve titles are shared with the group curve field, and the chosen index becomes the
        // TripCurve value.
        all.Add(PanelField("Гибкий ввод — автомат", Breaker, "Предохранители и автомат в начале гибкого ввода", CurveTitles,
            p => (int)p.IncomingBreakerCurve, (p, v) => p.IncomingBreakerCurve = (TripCurve)v, ""));
        // Stored as a flag: only "1" turns metering on.
        all.Add(PanelField(
            "Учёт энергии", Breaker, "Счётчик ввода — шкаф с заводским клеймом, мощности панели считают его владельцем", PropertyKind.Bool,
            p => p.HasMetering ? "1" : "0",
            (_, p, v) => { p.HasMetering = v == "1"; return null; }));
        // Shown when a factor is already set or the context reports the panel as mixed. A stored
        // value therefore stays visible and can be cleared.
        all.Add(PanelField("Коэф. участия Ки", Electrical,
            "Еп диапазона цеха считают с их мощностью, а щит цеха его уже не содержит: ставят Ки группы вводом", PropertyKind.Number,
            p => PropertyField.Decimal(p.CoincidenceFactor), (_, p, v) =>
            {
                double? ki = PropertyField.Number(v);
                // Zero clears the factor, and set values must lie from 0 to 1.
                if (ki is { } n && n == 0) ki = null;
                if (ki is { } m && (m < 0 || m > 1)) return "Коэффициент участия — от 0 до 1";
                p.CoincidenceFactor = ki;
                return null;
            }, new PropertyOptions
            {
                Shown = (ctx, id) => ctx.Panel(id) is { } p && (p.CoincidenceFactor.HasValue || ctx.IsMixed(p)),
                Help = "Пусто — коэффициент участия не применяют",
            }));
    }

    /// <summary>
    /// Every group field goes through GroupField, bound to the group of the given id.
    /// </summary>
    private static void AddGroup(List<PropertyField> all)
    {
        all.Add(GroupField("Наименование", General, "Что питает линия", PropertyKind.Text,
            g => g.Description ?? "", (_, g, v) =>
            {
                // Blank input is stored as null, otherwise the trimmed text. Empty input is
                // allowed here, unlike receiver and panel names.
                g.Description = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
                return null;
            }, new PropertyOptions { Single = true, Help = "Освещение, розетки холла, вытяжка — что ляжет подписью линии" }));
        // Shown only when no common residual-current device covers the group.
        all.Add(GroupField("Тип защиты", Breaker, "Автомат / выключатель нагрузки / отключение без защиты", PropertyKind.Enum,
            g => ProtectionTitles[(int)g.BreakerType],
            (_, g, v) =>
            {
                // Title position maps to the BreakerType value, so ProtectionTitles must follow
                // the enum's order.
                int i = Array.IndexOf(ProtectionTitles, v);
                if (i < 0) return "Неизвестный тип защиты";
                g.BreakerType = (BreakerType)i;
                return null;
            }, new PropertyOptions
            {
                Shown = HasNoCommonRcd,
                Options = (_, _) => ProtectionTitles,
                Help = "Аппарат, которым защищена линия группы",
            }));
        all.Add(GroupField("Характеристика", Breaker, "По нагреву и пуску длительно работающей нагрузки", PropertyKind.Enum,
            g => CurveTitles[(int)g.BreakerCurve], (_, g, v) =>
            {
                // Same title-to-index mapping as the protection type, using the shared curve
                // titles.
                int i = Array.IndexOf(CurveTitles, v);
                if (i < 0) return "Неизвестная характеристика защиты";
                g.BreakerCurve = (TripCurve)i;
                return null;
            }, new PropertyOptions { Options = (_, _) => CurveTitles }));
        all.Add(GroupField(
            "Номинал, А", Breaker, "Ростовская шкала МЭК 898 — берут ближайшую стандартную сверху, кию", PropertyKind.Enum,
            g => g.BreakerCurrentA?.ToString(CultureInfo.InvariantCulture) ?? "",
            (_, g, v) =>
            {
                // Same integer rule as the panel rating. Unlike it, writing a rating changes no
                // auto flag.
                if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n <= 0)
                    return "Номинал защиты — натуральное число, А";
                g.BreakerCurrentA = n;
                return null;
            }, new PropertyOptions
            {
                Unit = "А",
                Options = (ctx, id) => AddedChoice(ProtectionSelector.GetStandardCurrents()
                    .Select(c => c.ToString(CultureInfo.InvariantCulture)).ToArray(),
                    ctx.Group(id)?.BreakerCurrentA?.ToString(CultureInfo.InvariantCulture)),
                Help = "Номинальный ток аппарата защиты линии",
            }));
        all.Add(GroupField(
            "Тип кабеля", Cable, "Из каталога о видах прокладки — допустимый ток по двойному условию", PropertyKind.Enum,
            g => g.CableType, (_, g, v) =>
            {
                // Only blank text is refused. The type is not checked against the catalog, so a
                // non-catalog name is stored as typed.
                if (string.IsNullOrWhiteSpace(v)) return "Не задан тип кабеля";
                g.CableType = v;
                return null;
            }, new PropertyOptions { Options = (ctx, id) => AddedChoice(CableCatalog.Names().ToArray(), ctx.Group(id)?.CableType) }));
        all.Add(GroupField(
            "Сечение, мм²", Cable, "Кнопки-подсказки — стандартные от выбранного типа; ручное задание берут как есть", PropertyKind.Enum,
            g => SectionText(g.CableSectionMm2), (_, g, v) =>
            {
                // A comma is turned into a dot before the invariant parse, so "2,5" becomes 2.5,
                // and SectionText writes it back as "2,5". Zero and negative values are refused.
                if (!double.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double s) || s <= 0)
                    return "Сечение — положительное число, мм²";
                g.CableSectionMm2 = s;
                // A manually set section turns automatic sizing off.
                g.CableSectionAuto = false;
                return null;
            }, new PropertyOptions
            {
                Unit = "мм²",
                Options = (ctx, id) => ctx.Group(id) is { } group
                    ? AddedChoice(CableSelector.GetAvailableSections(group.CableType).Select(v => SectionText(v)).ToArray(), SectionText(group.CableSectionMm2))
                    : Array.Empty<string>(),
                Help = "Заданное вручную сечение отключает его подбор",
            }));
        all.Add(GroupField(
            "Автоподбор сечения", Cable, "Отметьте, чтобы сечение снова подобрали под длину и падение напряжения", PropertyKind.Bool,
            g => g.CableSectionAuto ? "1" : "0",
            (_, g, v) =>
            {
                // Only "1" turns automatic sizing back on.
                g.CableSectionAuto = v == "1";
                return null;
            }, new PropertyOptions { Help = "Сечение подбирают по току, длине и падению напряжения" }));
        all.Add(GroupField(
            "Число жил", Cable, "Жилы линии параллельно — в кабелях 1 кВ сечением от 240 мм² каталога не бывает", PropertyKind.Number,
            g => g.CableParallel.ToString(CultureInfo.InvariantCulture), (_, g, v) =>
            {
                // Same whole-number rule as Quantity: at least 1, with a 1e-9 tolerance.
                if (PropertyField.Number(v) is not { } n || n < 1 || Math.Abs(n - Math.Round(n)) > 1e-9)
                    return "Число жил линии — целое, не меньше 1";
                g.CableParallel = (int)Math.Round(n);
                // Changing the parallel count also turns automatic section sizing off.
                g.CableSectionAuto = false;
                return null;
            }));
    }

    /// <summary>A field of a receiver, reading and writing the receiver of the given id.</summary>
    internal static PropertyField ReceiverField(
        string label, string group, string help, string kind,
        Func<ElectricalReceiver, string> get,
        Func<PropertyContext, ElectricalReceiver, string, string?> set,
        PropertyOptions? o = null)
    {
        // A missing receiver reads as empty. The write returns the deletion text, which Apply and
        // Replay pass on as the refusal.
        return new PropertyField(PropertyFields.Ep, label, group, help, kind,
            (ctx, id) => ctx.Receiver(id) is { } r ? get(r) : "",
            (ctx, id, v) => ctx.Receiver(id) is { } r ? set(ctx, r, v) : "Элемент удалён",
            o);
    }

    /// <summary>True when the receiver is calculated by the SP method.</summary>
    internal static bool IsSpReceiver(PropertyContext ctx, int id)
    {
        // A missing receiver gives false and hides the field. Otherwise the context decides the
        // receiver's calculation method.
        ElectricalReceiver? r = ctx.Receiver(id);
        return r is not null && ctx.MethodOf(r) == CalculationMethod.Sp040404;
    }

    /// <summary>True when the receiver is calculated by the RTM method.</summary>
    internal static bool IsRtmReceiver(PropertyContext ctx, int id)
    {
        // Same lookup as IsSpReceiver, matched against the RTM method instead.
        ElectricalReceiver? r = ctx.Receiver(id);
        return r is not null && ctx.MethodOf(r) == CalculationMethod.Rtm361832;
    }

    /// <summary>A panel field, reading and writing the panel of the given id.</summary>
    internal static PropertyField PanelField(
        string label, string group, string help, string kind,
        Func<Models.Panel, string> get,
        Func<PropertyContext, Models.Panel, string, string?> set,
        PropertyOptions? o = null)
    {
        // Same binding as ReceiverField, with the panel deletion text on a failed write.
        return new PropertyField(PropertyFields.Panel, label, group, help, kind,
            (ctx, id) => ctx.Panel(id) is { } p ? get(p) : "",
            (ctx, id, v) => ctx.Panel(id) is { } p ? set(ctx, p, v) : "Панель удалена",
            o);
    }

    /// <summary>An enum field of a panel, writing the index of the chosen title into the panel.</summary>
    internal static PropertyField PanelField(
        string label, string group, string help,
        string[] titles,
        Func<Models.Panel, int> index,
        Action<Models.Panel, int> write,
        string help2 = "")
    {
        // The titles array serves getter, setter and options alike, so all three agree on the
        // order.
        return PanelField(label, group, help, PropertyKind.Enum,
            p => At(titles, index(p)),
            (_, p, v) =>
            {
                // Titles outside the array are refused. The index written must correspond to the
                // enum's integer values in the same order.
                int i = Array.IndexOf(titles, v);
                if (i < 0) return "Неизвестное значение поля";
                write(p, i);
                return null;
            }, new PropertyOptions { Options = (_, _) => titles, Help = help2 });
    }

    /// <summary>A group field, reading and writing the group of the given id.</summary>
    internal static PropertyField GroupField(
        string label, string group, string help, string kind,
        Func<PanelGroup, string> get,
        Func<PropertyContext, PanelGroup, string, string?> set,
        PropertyOptions? o = null)
    {
        // Same binding as ReceiverField, with the group deletion text on a failed write.
        return new PropertyField(PropertyFields.Group, label, group, help, kind,
            (ctx, id) => ctx.Group(id) is { } g ? get(g) : "",
            (ctx, id, v) => ctx.Group(id) is { } g ? set(ctx, g, v) : "Группа удалена",
            o);
    }

    /// <summary>True for a group that no common residual-current device covers.</summary>
    internal static bool HasNoCommonRcd(PropertyContext ctx, int id)
    {
        PanelGroup? g = ctx.Group(id);
        // A missing group gives false, which hides the protection-type field.
        return g is not null && Elrotia.Domain.Calculators.CommonRcd.Of(g) is null;
    }

    /// <summary>The standard choices, with the current value put first when it is not among
    /// them, so an answer outside the list never blanks the cell.</summary>
    private static string[] AddedChoice(string[] standard, string? current)
    {
        // A null, empty or listed current value returns the list unchanged. Otherwise the current
        // value goes first: "IP65" with the protection list gives "IP65", "", "IP20", and so on.
        return !string.IsNullOrEmpty(current) && !standard.Contains(current)
            ? new[] { current }.Concat(standard).ToArray() : standard;
    }
}
