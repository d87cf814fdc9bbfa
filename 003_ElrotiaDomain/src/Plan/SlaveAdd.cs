/*
 * Positional record of one addition: copy floor id, panel id, X/Y position and rotation.
 */
namespace Elrotia.Domain.Plan;

public sealed record SlaveAdd(int CopyFloorId, int PanelId, double X, double Y, double Rotation);
