using System.Collections.Generic;

namespace AcadPropertyBridge;

/// <summary>
/// Результат распознавания подосновы: отметки ЭП и подписи щитов.
/// </summary>
internal sealed record PlanContents(
    List<Elrotia.Domain.Plan.PlanMark> Marks,
    List<(long Handle, int Floor, string Text)> Panels)
{
    /// <summary>The receiver marks, as the scheme commands name them.</summary>
    public List<Elrotia.Domain.Plan.PlanMark> Eps => Marks;
}
