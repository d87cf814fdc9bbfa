using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Scene3D;

/// <summary>Вход для сцены: уровень/этаж.</summary>
public sealed record SceneFloorIn(string Name, double LevelM, double CeilingM,
                                  double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>Точка в границах этажа (для назначения выключателя).</summary>
    public bool Contains(P2 p) => p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;
}

/// <summary>Вход для сцены: контур помещения.</summary>
public sealed record SceneRoomIn(long Handle, string Number, string Name,
                                 IReadOnlyList<P2> Contour, double? HeightM);

/// <summary>Вход для сцены: штучная фурнитура.
/// GroupNumber — номер группы, если задан.
/// PanelName — имя щита, если задано.</summary>
public sealed record SceneItemIn(long Handle, SceneKind Kind, string Label,
                                 P2 At, double RotationRad, double InstallHeightM,
                                 int? GroupNumber = null, string Info = "",
                                 string PanelName = null);

/// <summary>Вход для сцены: проводящая линия. Editable=false — линию
/// нельзя править. ElevationM — высота линии, если задана.</summary>
public sealed record SceneRouteIn(long Handle, IReadOnlyList<P2> Points,
                                  IReadOnlyList<int> GroupNumbers,
                                  double? ElevationM = null,
                                  bool Editable = true);

/// <summary>Кабель на лотке в 3D: смещение OffsetM и участок от FromM до ToM.</summary>
public sealed record SceneTrayCable(int? GroupNumber, double OffsetM, double FromM, double ToM);
