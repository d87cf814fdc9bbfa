namespace Elrotia.Domain.Plan;

/// <summary>
/// Комната (помещение) на этаже плана: номер, название, площадь, высота, этаж, блок, категория.
/// Признак пути эвакуации можно задать явно, иначе он определяется по названию.
/// </summary>
public sealed record Room(
    long Handle,
    string Number,
    string Name,
    double AreaM2,
    double? HeightM,
    string FloorName,
    string? Block = null,
    string? Category = null,
    long? MasterHandle = null,
    bool? Passage = null)
{
    /// <summary>Комната — путь эвакуации (коридор): явный признак или, если он не задан, по названию.</summary>
    public bool IsPassage => Passage ?? Rooms.IsPassageName(Name);
}

/// <summary>
/// Проём между смежными комнатами: две точки и признак ручного задания.
/// </summary>
public sealed record RoomOpening(P2 A, P2 B, bool Manual);
