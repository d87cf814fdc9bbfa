using Elrotia.Domain.Models;

namespace Elrotia.Domain.Plan;

/// <summary>Закреплено элементов плана. Единственный «разбор» плана в домене.</summary>
public sealed record PlanCheckResult(
    IReadOnlyDictionary<int, int> Placed,
    IReadOnlyList<PlanIssue> Issues,
    IReadOnlyDictionary<long, string> Relabel)
{
    /// <summary>Помечены не все экземпляры приёмника.</summary>
    public IEnumerable<ElectricalReceiver> Missing(IEnumerable<ElectricalReceiver> receivers)
    {
        return receivers.Where(r => !Placed.TryGetValue(r.Id, out var placed)
                                    || placed < Math.Max(1, r.Quantity));
    }
}
