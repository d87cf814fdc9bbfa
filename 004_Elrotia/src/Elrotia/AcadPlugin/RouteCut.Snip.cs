using AcadPropertyBridge;
using Autodesk.AutoCAD.DatabaseServices;
using Resources;

namespace Elrotia.AcadPlugin
{
    public partial class RouteCut
    {
        private sealed partial class CutSession
        {
            /// <summary>Cut at a receiver: the end segments of the group's lines at its symbol leave the group.</summary>
            internal string Snip(Transaction t, CutHit e)
                => RouteTrimmer.Trim(t, db, group.Id, new[] { e.At }, snap, numberOf) > 0
                    ? $"{StringTable.aUk()}{PositionLabel(e.Rid)}"
                    : $"{StringTable.tJ()}{StringTable.aUK()}{PositionLabel(e.Rid)}";
        }
    }
}
