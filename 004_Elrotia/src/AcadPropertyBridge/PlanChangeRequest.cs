using System.Collections.Generic;
using Elrotia.Domain.Models;

namespace AcadPropertyBridge;

/// <summary>
/// One-shot handoff from the insert palette to the plan command it queues: the receivers and the
/// panel the command is to work on (PlanSnapshot.Capture takes it).
/// </summary>
internal sealed record PlanChangeRequest(IReadOnlyList<ElectricalReceiver> Receivers, Panel? Panel)
{
    private static PlanChangeRequest? _pending;

    /// <summary>Stores the request for the next <see cref="TakePending"/>.</summary>
    public static void SetPending(PlanChangeRequest request) => _pending = request;

    /// <summary>Takes the pending request and clears it; null when none was set.</summary>
    public static PlanChangeRequest? TakePending()
    {
        var result = _pending;
        _pending = null;
        return result;
    }
}
