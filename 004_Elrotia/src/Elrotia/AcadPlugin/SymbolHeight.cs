using AcadPropertyBridge;
using Autodesk.AutoCAD.DatabaseServices;

namespace Elrotia.AcadPlugin;

/// <summary>The mounting height of a plan symbol, kept as its elevation XData (see <see cref="CadEntityHelpers"/>).</summary>
internal static class SymbolHeight
{
    /// <summary>The height in metres; null when none is set.</summary>
    public static double? Read(DBObject obj) => CadEntityHelpers.ReadDoubleXData(obj);

    /// <summary>Whether a block is a plan symbol that carries a mounting height (a receiver or a panel).</summary>
    public static bool IsSymbol(BlockReference br) => PlanReader.ReadPairXData(br) != null || PlanReader.ReadIntXData(br) != null;

    /// <summary>Sets the height (null clears it); the object must be open for write.</summary>
    public static void StoreHeight(Transaction tr, Database db, DBObject obj, double? height) => CadEntityHelpers.WriteDoubleXData(tr, db, obj, height);
}
