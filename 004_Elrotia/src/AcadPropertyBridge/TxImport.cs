using Autodesk.AutoCAD.DatabaseServices;

namespace AcadPropertyBridge;

/// <summary>The stamp the transfer of the technologists' task leaves on a task text: the receiver made from it and
/// the print of the text then (<see cref="Elrotia.Domain.Plan.TxTaskMatcher"/>).</summary>
internal static class TxImport
{
    public const string RegApp = "OBVOVIO_TX";

    public static (int EpId, string Print)? ReadStamp(DBObject obj)
    {
        using var rb = obj.GetXDataForApplication(RegApp);
        return rb?.AsArray() is { Length: > 2 } d && d[1].Value is int id && d[2].Value is string print ? (id, print) : null;
    }
}
