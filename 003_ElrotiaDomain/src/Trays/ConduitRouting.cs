using System.Runtime.CompilerServices;
using Elrotia.Domain.Plan;

namespace Elrotia.Domain.Trays;

/// <summary>
/// One physical conduit run: a routed leg or a vertical drop carrying a cable bank, sized with a
/// pipe or a duct, with its fill percentage and any sizing problem.
/// </summary>
public sealed record ConduitRun(
    string Method,
    double LengthM,
    IReadOnlyList<TrayCable> Cables,
    bool Drop,
    PipeSize? Pipe,
    DuctSize? Duct,
    double FillPercent,
    string Problem)
{
    public bool Ok => Problem.Length == 0;

    /// <summary>Total cable count carried by this run (TrayCable.Count over Cables, at least one per entry).</summary>
    public int CableCount => Cables.Sum(b => Math.Max(1, b.Count));

    /// <summary>Readable sizing label for cut lists and UI.</summary>
    public string SizeText => Pipe is not null ? $"{Resources.TraySizeTexts.TrayPipeSchedule}{Pipe.OuterMm}"
                               : Duct is not null ? $"{Resources.TraySizeTexts.TrayDuctGauge}{Duct.Mark}"
                               : Resources.TraySizeTexts.TrayUncontrolled;

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("ConduitRun");
        sb.Append(" { ");
        if (PrintMembers(sb)) sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder sb)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        sb.Append("Method = ");
        sb.Append(Method);
        sb.Append(", ");
        sb.Append("LengthM = ");
        sb.Append(LengthM.ToString());
        sb.Append(", ");
        sb.Append("Cables = ");
        sb.Append(Cables);
        sb.Append(", ");
        sb.Append("Drop = ");
        sb.Append(Drop.ToString());
        sb.Append(", ");
        sb.Append("Pipe = ");
        sb.Append(Pipe);
        sb.Append(", ");
        sb.Append("Duct = ");
        sb.Append(Duct);
        sb.Append(", ");
        sb.Append("FillPercent = ");
        sb.Append(FillPercent.ToString());
        sb.Append(", ");
        sb.Append("Problem = ");
        sb.Append(Problem);
        sb.Append(", ");
        sb.Append("Ok = ");
        sb.Append(Ok.ToString());
        sb.Append(", ");
        sb.Append("CableCount = ");
        sb.Append(CableCount.ToString());
        sb.Append(", ");
        sb.Append("SizeText = ");
        sb.Append(SizeText);
        return true;
    }
}

/// <summary>A conduit fitting realised where two conduit legs meet, with its kind, installation
/// method and the pipe or duct size it joins.</summary>
public sealed record ConduitFitting(
    ConduitFittingKind Kind,
    string Method,
    PipeSize? Pipe,
    DuctSize? Duct);

/// <summary>A user-drawn conduit polyline: its points, the cable groups riding it, the installation
/// method and an optional elevation.</summary>
public sealed record ConduitLine(
    IReadOnlyList<P2> Points,
    IReadOnlyList<int> GroupIds,
    string Method,
    double? ElevationM);
