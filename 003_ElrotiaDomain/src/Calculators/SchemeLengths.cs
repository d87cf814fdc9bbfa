namespace Elrotia.Domain.Calculators;

/// <summary>
/// Длины физических участков линии схемы.
/// Все длины хранятся в <b>метрах (SI)</b>.
/// <para>
/// Trunk — от панели до первого ответвления;
/// Branches[receiverId] = отдельный физический участок до конкретного приёмника.
/// </para>
/// </summary>
public sealed record SchemeLengths(
    double?                                  Trunk,
    IReadOnlyDictionary<int, double?>        Branches);
