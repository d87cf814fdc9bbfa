/*
 * Defines options for splitting receivers into groups automatically, with count and current limits
 * and category and three-phase separation, plus the resulting receivers-and-phase record.
 */
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators;

public class AutoDistributeOptions
{
    public int MaxReceiversPerGroup { get; set; } = 4;
    public double MaxGroupCurrentA { get; set; } = 16;
    public bool SeparateByCategory { get; set; } = true;
    public bool ThreePhaseSeparate { get; set; } = true;
}

public sealed record DistributedGroup(List<ElectricalReceiver> Receivers, PhaseLeg Phase);
