/*
 * Carries the illuminance outcome for one working plane: average, minimum and maximum, the
 * indirect part, the sampling step and margin, and the sampled points, plus an optional regular
 * grid of values in LightField. Both records print their members as text, derived ones included.
 */
using System.Text;

namespace Elrotia.Domain.Lighting;

/// <summary>E-wynik dla wybranej płaszczyzny roboczej.</summary>
public sealed record LightResult(
    double EAvg, double EMin, double EMax, double IndirectLx,
    double StepM, double MarginM,
    IReadOnlyList<(double X, double Y, double E)> Points)
{
    /// <summary>
    /// Uniformity ratio: EMin 300 with EAvg 500 gives 0.6. When EAvg is zero or negative it returns
    /// 0 instead of dividing.
    /// </summary>
    public double U0 => EAvg > 0 ? EMin / EAvg : 0;

    /// <summary>
    /// Not part of the positional constructor, so it stays null unless an object initializer sets
    /// it.
    /// </summary>
    public LightField? Field { get; init; }

    public override string ToString()
    {
        var b = new StringBuilder();
        b.Append(nameof(LightResult)).Append(" { ");
        if (PrintMembers(b)) b.Append(' ');
        b.Append('}');
        return b.ToString();
    }

    private bool PrintMembers(StringBuilder b) { b.Append("EAvg = ").Append(EAvg); b.Append(", EMin = ").Append(EMin); b.Append(", EMax = ").Append(EMax); b.Append(", IndirectLx = ").Append(IndirectLx); b.Append(", StepM = ").Append(StepM); b.Append(", MarginM = ").Append(MarginM); b.Append(", Points = ").Append(Points); b.Append(", U0 = ").Append(U0); b.Append(", Field = ").Append(Field); return true; }
}

public sealed record LightField(double X0, double Y0, double Sx, double Sy, double[,] E)
{
    /// <summary>
    /// Nx is the size of the array's first dimension and Ny the size of its second, so E is indexed
    /// as E[x, y].
    /// </summary>
    public int Nx => E.GetLength(0);
    public int Ny => E.GetLength(1);

    public override string ToString()
    {
        var b = new StringBuilder();
        b.Append(nameof(LightField)).Append(" { ");
        if (PrintMembers(b)) b.Append(' ');
        b.Append('}');
        return b.ToString();
    }

    private bool PrintMembers(StringBuilder b) { b.Append("X0 = ").Append(X0); b.Append(", Y0 = ").Append(Y0); b.Append(", Sx = ").Append(Sx); b.Append(", Sy = ").Append(Sy); b.Append(", E = ").Append(E); b.Append(", Nx = ").Append(Nx); b.Append(", Ny = ").Append(Ny); return true; }
}
