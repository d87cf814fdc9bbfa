/*
 * Positional record holding a handle, receiver id, instance, X/Y position and rotation.
 */
namespace Elrotia.Domain.Plan;

public sealed record EpMark(long Handle, int ReceiverId, int Instance, double X, double Y, double Rotation);
