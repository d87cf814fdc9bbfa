/*
 * Holds one candidate rectangular luminaire layout with its computed lighting result, and renders
 * every value, the derived count included, as readable text.
 */
using System.Text;

namespace Elrotia.Domain.Lighting;

/// <summary>Jedna wariantowa propozycja rozkładu opraw (prostokątna siatka).</summary>
public sealed record LayoutOption(
    int Rows,
    int PerRow,
    double StepX,
    double StepY,
    IReadOnlyList<LuminairePlace> Places,
    LightResult Result)
{
    /// <summary>
    /// Comes from the Places list itself rather than Rows × PerRow, so it reports what was actually
    /// placed.
    /// </summary>
    public int Count => Places.Count;

    public override string ToString()
    {
        var b = new StringBuilder();
        b.Append(nameof(LayoutOption)).Append(" { ");
        if (PrintMembers(b)) b.Append(' ');
        b.Append('}');
        return b.ToString();
    }

    /// <summary>
    /// Places and Result go through StringBuilder.Append(object), so each prints whatever its own
    /// ToString returns.
    /// </summary>
    private bool PrintMembers(StringBuilder b) { b.Append("Rows = ").Append(Rows); b.Append(", PerRow = ").Append(PerRow); b.Append(", StepX = ").Append(StepX); b.Append(", StepY = ").Append(StepY); b.Append(", Places = ").Append(Places); b.Append(", Result = ").Append(Result); b.Append(", Count = ").Append(Count); return true; }
}
