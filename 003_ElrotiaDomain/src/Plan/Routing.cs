using Elrotia.Domain;

namespace Elrotia.Domain.Plan
{
    /// <summary>One route polyline on the route layer, with its group tags.</summary>
    public sealed record RoutePolyline(long Handle, IReadOnlyList<P2> Points, IReadOnlyList<int> GroupIds)
    {
        public int Lane { get; init; }
        public bool LaneBranch { get; init; }
        public double? ElevationM { get; init; }
        public bool Tray { get; init; }
        public string? Laying { get; init; }
        /// <summary>The tray an off-tray branch serves (the H tag).</summary>
        public long? TrayHandle { get; init; }
        public bool OffTray { get; init; }
        /// <summary>Drop-outs off the route, each at a point, with a length.</summary>
        public IReadOnlyList<(P2 At, double M)> Drops { get; init; } = Array.Empty<(P2, double)>();
    }

    /// <summary>A traced tray run — an LD route segment, possibly a fraction of
    /// the ladder (segments butt against each other at a tee).</summary>
    public sealed record TrayRun(long TrayHandle, P2 From, P2 To);

    /// <summary>An LE drop-out endpoint found on the plan, before snapping.</summary>
    public sealed record RouteEp(long Handle, int ReceiverId, int Instance,
        P2 At, double DropM)
    {
        public (P2, P2)? Box { get; init; }
        public int Lane { get; init; }
        public bool Through { get; init; }
        public bool ExtraCore { get; init; }
        public double? HeightM { get; init; }
        public string? DropLaying { get; init; }
    }

    /// <summary>An LLL lighting panel feed found on the plan.</summary>
    public sealed record RoutePanel(long Handle, int PanelId, P2 At,
        double? HeightM = null)
    {
        public (P2, P2)? Box { get; init; }
        public string? DropLaying { get; init; }
    }
}
