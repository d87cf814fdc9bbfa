/*
 * Positional record holding a handle, panel id, X/Y position and rotation.
 */
namespace Elrotia.Domain.Plan;

public sealed record PanelMark(long Handle, int PanelId, double X, double Y, double Rotation);
