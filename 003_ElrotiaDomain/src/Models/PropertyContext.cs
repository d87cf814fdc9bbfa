/*
 * Bundles the panels, receivers and object-wide calculation method that field getters and setters
 * receive. It resolves ids, and each receiver's effective method, through a panel tree built from
 * Panels.
 */
using Elrotia.Domain.Network;

namespace Elrotia.Domain.Models;

/// <summary>
/// Xüsusiyyət xanalarının oxunub yazıldığı kontekst: lövhələr, qəbuledicilər və obyektin hesab metodu.
/// </summary>
public sealed class PropertyContext
{
    public PropertyContext(IReadOnlyList<Panel> panels, IReadOnlyList<ElectricalReceiver> receivers, CalculationMethod objectMethod)
    {
        Panels = panels;
        Receivers = receivers;
        ObjectMethod = objectMethod;
    }

    public IReadOnlyList<Panel> Panels { get; }
    public IReadOnlyList<ElectricalReceiver> Receivers { get; }
    public CalculationMethod ObjectMethod { get; }

    /// <summary>
    /// Linear search that returns the first match or null, so duplicate ids resolve to the earliest
    /// entry.
    /// </summary>
    public ElectricalReceiver? Receiver(int id) => Receivers.FirstOrDefault(r => r.Id == id);

    public Panel? Panel(int id) => Panels.FirstOrDefault(p => p.Id == id);

    public PanelGroup? Group(int id) => Panels.SelectMany(p => p.Groups).FirstOrDefault(g => g.Id == id);

    /// <summary>
    /// Prefers the receiver's own Panel reference and only looks up PanelId when that reference is
    /// null.
    /// </summary>
    public Panel? PanelOf(ElectricalReceiver r) => r.Panel ?? (r.PanelId is int id ? Panel(id) : null);

    public CalculationMethod MethodOf(ElectricalReceiver r)
    {
        var panel = PanelOf(r);
        if (panel is null)
        {
            return ObjectMethod;
        }
        // The tree is rebuilt from Panels on every call rather than cached.
        return PanelTree.Build(Panels).MethodOf(panel, ObjectMethod);
    }

    public bool IsMixed(Panel p) => PanelTree.Build(Panels).MethodsBelow(p, ObjectMethod).Count > 1;
}
