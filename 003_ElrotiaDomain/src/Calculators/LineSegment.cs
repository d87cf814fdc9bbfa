namespace Elrotia.Domain.Calculators;

/// <summary>
/// Ветвь / магистраль сети (физические данные).
/// <para>
/// <b>SI:</b> длина — метров; сечение — мм².
/// </para>
/// </summary>
/// <param name="ParentId">Id родительской ветви (null — от панели).</param>
/// <param name="LengthM">Длина, м (метры).</param>
public sealed record LineSegment(
    int                  Id,
    int?                 ParentId,
    double               LengthM,
    double?              SectionMm2 = null,
    int?                 ReceiverId = null,
    string?              Node       = null,
    int ExtraCores                  = 0);
