using System.Collections.Generic;
using Elrotia.Domain.Models;

namespace AcadPropertyBridge;

/// <summary>
/// Handoff one-shot des groupes de tableaux entre une commande (sync, UI)
/// et la vue qui les consomme : un champ statique avec deux méthodes
/// <c>SetPending</c> / <c>TakePending</c>.
/// </summary>
internal sealed record PanelGroupSnapshot(IReadOnlyList<PanelGroup> Groups)
{
    private static PanelGroupSnapshot? _pending;

    /// <summary>Stocke un contexte à consommer par le prochain appel à <see cref="TakePending"/>.</summary>
    public static void SetPending(PanelGroupSnapshot ctx) => _pending = ctx;

    /// <summary>
    /// Récupère puis efface le contexte en attente. Retourne null si aucun
    /// contexte n'a été posé.
    /// </summary>
    public static PanelGroupSnapshot? TakePending()
    {
        var result = _pending;
        _pending = null;
        return result;
    }
}
