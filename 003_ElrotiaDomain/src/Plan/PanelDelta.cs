using Elrotia.Domain.Models;

namespace Elrotia.Domain.Plan;

/// <summary>
/// Phase currents BEFORE vs AFTER redistribution for one panel, plus the
/// imbalance percentages and the main-feeder share (0 unless given).
/// </summary>
public sealed record PanelDelta(
    Panel Panel,
    double L1b, double L2b, double L3b, double ImbBefore,
    double L1a, double L2a, double L3a, double ImbAfter,
    double ShareBefore = 0, double ShareAfter = 0);
