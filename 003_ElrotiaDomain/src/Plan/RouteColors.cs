/*
 * Maps circuit group numbers to AutoCAD colour indices for cable routes. ForGroup cycles through a
 * fixed twelve-entry palette, and ForLine picks between "by layer", the group's own colour and a
 * neutral corridor colour from the set of groups carried by a route segment.
 */
namespace Elrotia.Domain.Plan;

/// <summary>
/// Цвета трасс по группам: каждая группа получает цвет AutoCAD (ACI) из палитры по кругу.
/// Участок одной группы окрашивается её цветом, участок без групп — «по слою», участок
/// с разными группами — нейтральным цветом.
/// </summary>
public static class RouteColors
{
    // ACI индекс «по слою» — берёт цвет от установленного на объекте слоя, не перетирая сам слой
    public const short ByLayer = 256;

    // Палитра групп: номер группы идёт в эти цвета по кругу.
    public static readonly (short ColorIndex, string Name, byte R, byte G, byte B)[] Palette =
    [
        (1,   "Красный",   0xFF, 0x00, 0x00),
        (5,   "Синий",     0x00, 0x00, 0xFF),
        (3,   "Зелёный",   0x00, 0xFF, 0x00),
        (6,   "Фуксия",    0xFF, 0x00, 0xFF),
        (30,  "Оранжевый", 0xFF, 0x7F, 0x00),
        (4,   "Бирюзовый", 0x00, 0xFF, 0xFF),
        (2,   "Жёлтый",    0xFF, 0xFF, 0x00),
        (140, "Лазурный",  0x00, 0x7F, 0xFF),
        (200, "Фиолетовый", 0x7F, 0x00, 0xFF),
        (40,  "Янтарный",  0xFF, 0xBF, 0x00),
        (90,  "Изумрудный", 0x00, 0xFF, 0x3F),
        (230, "Маджента",  0xFF, 0x00, 0x7F),
    ];

    /// <summary>
    /// Group numbers below 1 are treated as 1. The palette wraps, so group 5 gets index 4 (ACI 30),
    /// and group 13 gives (13 − 1) % 12 = 0 and shares the first colour with group 1.
    /// </summary>
    public static (short ColorIndex, string LayerName, byte R, byte G, byte B) ForGroup(int groupNumber)
        => Palette[(Math.Max(1, groupNumber) - 1) % Palette.Length];

    /// <summary>
    /// ACI цвет линии, когда группы на участке разные.
    /// </summary>
    public const short Corridor = 7;

    /// <summary>
    /// Duplicates are ignored, so {3, 3} still counts as one group and gets group 3's colour, while
    /// {3, 4} gets Corridor.
    /// </summary>
    public static short ForLine(IReadOnlyCollection<int> groupNumbers) =>
        groupNumbers.Distinct().Count() switch
        {
            0 => ByLayer,
            1 => ForGroup(groupNumbers.First()).ColorIndex,
            _ => Corridor,
        };

}
