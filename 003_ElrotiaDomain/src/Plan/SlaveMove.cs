/*
 * Positional record giving a target X/Y position and rotation for a handle.
 */
namespace Elrotia.Domain.Plan;

public sealed record SlaveMove(long Handle, double X, double Y, double Rotation);
