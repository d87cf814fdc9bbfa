/*
 * Resets an entity's linetype, linetype scale, color and lineweight to follow its layer.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace AcadPropertyBridge {

internal static class ByLayerStyle {
public static void ResetToByLayer(Entity entity) {
// If one setter throws, the later ones are skipped and the exception is swallowed.
try {
entity.Linetype = Resources.StringTable.CachedString578();
entity.LinetypeScale = 1;
entity.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
entity.LineWeight = LineWeight.ByLayer;
} catch {
}
}
}
}
