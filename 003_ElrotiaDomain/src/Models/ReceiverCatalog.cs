/*
 * Holds the fixed list of system receiver categories, each made by Item with a default power
 * factor, a demand table and a norm text. ById finds a category by its id. Two id sets mark the
 * categories of table 7.10 and those kept out of working power.
 */
namespace Elrotia.Domain.Models;

/// <summary>Системные категории ЭП общественных зданий (СП 4.04.04-2023, разд. 7).</summary>
public static class ReceiverCatalog
{
    private const string Sp = "СП 4.04.04-2023";

    /// <summary>
    /// Ids are not contiguous (20–24 and 26 are absent), so the lookup searches by Id instead of
    /// indexing. First throws InvalidOperationException for an id not in the list.
    /// </summary>
    public static ReceiverCategory ById(int id) => Categories.First(c => c.Id == id);

    /// <summary>
    /// The list is built once when the type initialises. The ids in SanitaryRefrigeration and
    /// NotWorkingPower below refer to entries here and are not checked against it.
    /// </summary>
    public static IReadOnlyList<ReceiverCategory> Categories { get; } =
    [
        Item(1, "Рабочее освещение", 0.9, DemandTableType.AlwaysOne),
        Item(2, "Аварийное освещение", 0.9, DemandTableType.AlwaysOne),
        Item(3, "Штепсельные розетки", 0.92, DemandTableType.Table712_Sockets, "табл. 7.12"),
        Item(4, "Лифты", 0.65, DemandTableType.Table79_Lifts, "табл. 7.9"),
        Item(5, "Насосы (сантехническое оборудование)", 0.8, DemandTableType.Table710_HVAC, "табл. 7.10"),
        Item(6, "Тепловое оборудование пищеблоков", 0.98, DemandTableType.Table715_CateringHeat, "табл. 7.15"),
        Item(7, "Электроводонагреватели", 1.0, DemandTableType.Table73_WaterHeaters, "табл. 7.3"),
        Item(8, "Электроотопление", 1.0, DemandTableType.Formula710_Heating),
        Item(9, "Электрические плиты", 0.98),
        Item(10, "Электрокаменки саун", 1.0),
        Item(11, "Кабельный электрообогрев", 1.0, DemandTableType.AlwaysOne),
        Item(12, "Холодильное оборудование", 0.75, DemandTableType.Table710_HVAC, "табл. 7.10"),
        Item(13, "Механическое оборудование пищеблоков", 0.65, DemandTableType.Table716_ProcessGroupA, "табл. 7.16"),
        Item(14, "Прочие электроприёмники", 1.0),
        Item(15, "Электрокотлы", 1.0),
        Item(16, "Сушильные шкафы", 1.0),
        Item(17, "Компьютеры и оргтехника", 0.65),
        Item(18, "Кондиционеры", 0.8, DemandTableType.Table710_HVAC, "табл. 7.10"),
        Item(19, "Технологическое оборудование пищеблоков", 0.75, DemandTableType.Table716_ProcessGroupB, "табл. 7.16"),
        Item(25, "Посудомоечные машины", 0.8, DemandTableType.Table714_Dishwashers, "табл. 7.14"),
        Item(27, "Гладильное оборудование прачечных", 1.0),
        Item(28, "Тепловое оборудование буфетов", 0.98, DemandTableType.Table715_CateringHeat, "табл. 7.15"),
        Item(29, "Тепловое оборудование, группа II", 0.98, DemandTableType.Table710_ThermalGroup2, "табл. 7.10"),
        Item(30, "Посудомоечные машины пищеблоков", 0.8, DemandTableType.Table714_Dishwashers, "табл. 7.14"),
        Item(31, "Освещение", 0.9, DemandTableType.AlwaysOne),
        Item(32, "Противопожарные устройства", 0.8, DemandTableType.AlwaysOne),
        Item(33, "Вентиляционное оборудование", 0.8, DemandTableType.Table710_HVAC, "табл. 7.10"),
    ];

    /// <summary>Сантехническое и холодильное оборудование (табл. 7.10).</summary>
    public static IReadOnlySet<int> SanitaryRefrigeration { get; } = new HashSet<int> { 5, 12, 18, 33 };

    /// <summary>Не входят в силовую нагрузку: освещение и противопожарные устройства.</summary>
    public static IReadOnlySet<int> NotWorkingPower { get; } = new HashSet<int> { 1, 2, 31, 32 };

    /// <summary>
    /// Every entry is marked as system, and an entry without a table gets Custom. The norm text is
    /// the code alone or the code plus the table, so id 3 gets «СП 4.04.04-2023, табл. 7.12».
    /// </summary>
    private static ReceiverCategory Item(int id, string name, double cos,
        DemandTableType table = DemandTableType.Custom, string? norm = null) => new()
    {
        Id = id,
        Name = name,
        IsSystem = true,
        DefaultPowerFactor = cos,
        DemandTableType = table,
        Norm = norm is null ? Sp : Sp + ", " + norm,
    };
}
