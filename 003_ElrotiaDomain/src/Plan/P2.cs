/*
 * Immutable plan point with value equality; DistanceTo gives the Euclidean distance that all plan
 * geometry compares with its tolerances.
 */
namespace Elrotia.Domain.Plan;

/// <summary>
/// Точка на плоскости чертежа.
/// </summary>
public readonly record struct P2(double X, double Y)
{
    public double DistanceTo(P2 other) => Math.Sqrt(
        (X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));

    public void Deconstruct(out double X, out double Y) { X = this.X; Y = this.Y; }
}
