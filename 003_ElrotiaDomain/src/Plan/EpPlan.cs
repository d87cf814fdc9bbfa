/*
 * Positional records describing planned changes: one plan pairs moves with additions, another
 * lists room additions, updates and orphan handles.
 */
using System.Collections.Generic;

namespace Elrotia.Domain.Plan;

public sealed record EpAdd(int CopyFloorId, int ReceiverId, int Instance, double X, double Y, double Rotation);

public sealed record EpLinkPlan(
  List<SlaveMove> Moves,
  List<EpAdd> Adds);

public sealed record RoomMark(long Handle, long? MasterHandle, IReadOnlyList<P2> Contour, string Signature);

public sealed record RoomAdd(
  int CopyFloorId,
  long Master,
  List<P2> Contour);

public sealed record RoomUpdate(long Repeat, long Master, List<P2> Contour, bool Geometry);

/// <summary>
/// Record equality compares these List fields by reference, so two plans with equal contents in
/// separate lists are not equal.
/// </summary>
public sealed record RoomPlan(
  List<RoomAdd> Adds,
  List<RoomUpdate> Updates,
  List<long> Orphans);
