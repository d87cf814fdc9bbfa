using System.Collections.Generic;
using System.Linq;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// The cable-need table of the wiring project, which shows how many metres of each cable frame are needed.
/// It has a title, a header made of marks, one row per cable frame and a footnote.
/// </summary>
public sealed record CableNeedTable(
    string Title,
    IReadOnlyList<string> Marks,
    IReadOnlyList<CableNeedRow> Rows,
    string Footnote);

/// <summary>
/// One row of the cable-need table: a single cable frame (cores × section).
/// </summary>
public sealed record CableNeedRow(
    int Cores,
    double SectionMm2,
    string CoresText,
    IReadOnlyList<double?> LengthsM)
{
    /// <summary>Total metres of this frame over every column of the row.</summary>
    public double TotalM => LengthsM.Sum(static value => value ?? 0.0);
}
