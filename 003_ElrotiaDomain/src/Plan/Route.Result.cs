using System.Collections.Generic;
using Elrotia.Domain.Calculators;

namespace Elrotia.Domain.Plan;

/// <summary>
/// Результат трассировки одной группы. План — двумерный план; «выкл.» — стречовая коробка группы в
/// магистрали, продолжение цепи — магистраль. Поля собираются в TЭП: «<see cref="LmaxM"/> = ΣT + ΣT_cal».
/// Факт проверяемый относится к маршруту: до того как добирёт разводка на §12 (§12.4), итоги плана не
/// показываются как состояние обеспеченности.
/// </summary>
public sealed partial record GroupRouteResult(
    int GroupId,
    IReadOnlyList<LineSegment> Tree,
    double LmaxM,
    int? FarthestReceiverId,
    int FarthestInstance,
    IReadOnlyList<P2> FarthestPath,
    double PlanLengthM,
    double TotalCableM,
    bool PanelReached,
    IReadOnlyList<(int RoomId, int Instance)> Unreached,
    int DanglingEnds,
    string Formula)
{
    /// <summary>Число коробок цепи (стречовая выкл. б.п. — это тоже коробка).</summary>
    public int Boxes { get; init; }

    /// <summary>Коробки в пути от самой дальней — ими нумеруется группа (§6.8); первым идет как звенящий
    /// приёмник, так и выкл. б.п. — чтобы самый гибкий участок цепи получил первый номер.</summary>
    public IReadOnlyList<(int Id, int Instance)> BoxOrder { get; init; }
        = System.Array.Empty<(int, int)>();

    /// <summary>Приёмники, неожиданно оказавшиеся в цепи этой группы, с номером группы-хозяина (null — не определить).</summary>
    public IReadOnlyList<(int RoomId, int Instance, int? Group)> Foreign { get; init; }
        = System.Array.Empty<(int, int, int?)>();

    /// <summary>Коробки, места которых нет в плане (вне зоны построения каркаса): длина до них и стречи добавлены, участок близ выхода на план — нет.</summary>
    public IReadOnlyList<P2> MissingBoxes { get; init; } = System.Array.Empty<P2>();

    /// <summary>Стречовые коробки — первая стречовая у выкл. б.п. (§3.1) и затем у каждого ответвления (Г ИЛИ ТЕ §3.2), в порядке обхода пути.</summary>
    public IReadOnlyList<int> BranchBoxes { get; init; } = System.Array.Empty<int>();

    /// <summary>Для непроложенных приёмников — длина хвоста, недостающего до L_max (§15.12.4: «добавить 6 м → ΔУЗО 30 мА»).</summary>
    public IReadOnlyDictionary<(int RoomId, int Instance), double> UnreachedGapM { get; init; }
        = new Dictionary<(int, int), double>();

    /// <summary>Если группа оборвалась в не достигнутой зоне щита — остаток хвоста до него.</summary>
    public double? PanelGapM { get; init; }

    /// <summary>Сколько приёмников группе положено по нормам (0 — нормы не считались).</summary>
    public int OnPlan { get; init; }

    /// <summary>Сколько из них уже в маршруте (план строится полностью — совпадает с числом приёмников в маршруте).</summary>
    public int ConnectedCount => System.Math.Max(0, OnPlan - Unreached.Count);

    /// <summary>false — по §15.12.7 «составить полный маршрут по предоставленным приёмникам невозможно»:
    /// данные восстановлены не полностью (§13.10, счетчик идентификаторов); II–IV при этом — обычные
    /// группы, проверяются по приёмникам плана (<see cref="GroupRouter.HandableOn"/>).</summary>
    public bool HasRoute { get; init; }

    public bool HasLength => PanelReached && LmaxM > 0;

    /// <summary>Группа собрана полностью и её счетчик включает весь план: к ней относятся полные числовые
    /// требования групп I и II и граничное состояние сечения.</summary>
    public bool Complete => HasLength && OnPlan > 0 && Unreached.Count == 0;

    // ──────────────────────────── laying along routes (§13.3, §15.17) ────────────────────────────

    /// <summary>Путь по сегментам, по которому провели кабель (для построения геометрии с учетом лотка).</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<P2>> SegmentPaths { get; init; }
        = new Dictionary<int, IReadOnlyList<P2>>();

    /// <summary>Сплошные лоток-отрезки (§13.3.1).</summary>
    public IReadOnlyList<TrayRun> TrayRuns { get; init; } = System.Array.Empty<TrayRun>();

    /// <summary>Прокладка резонаторов в лотке (§13.3.3).</summary>
    public IReadOnlyList<LayingRun> Laying { get; init; } = System.Array.Empty<LayingRun>();

    /// <summary>Перед коробками происходит резонаторный (§13.3.3) — длина тригер-кабеля (§3.2, §11.14.1).</summary>
    public IReadOnlyList<LayingDrop> LayingDrops { get; init; } = System.Array.Empty<LayingDrop>();
}
