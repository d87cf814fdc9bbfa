using AcadPropertyBridge;
using Autodesk.AutoCAD.DatabaseServices;

namespace Elrotia.AcadPlugin;

/// <summary>Boards (panels) on the plan.</summary>
internal static class BoardHelpers
{
    /// <summary>True for a panel symbol: the block the group lines of its panel start from.</summary>
    public static bool IsHomeBlock(BlockReference br) => PlanReader.ReadIntXData(br) != null;
}
