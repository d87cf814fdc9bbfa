using Resources;

namespace Elrotia.AcadPlugin;

/// <summary>The layers the route lines are coloured on: the cable lines, and the panel symbols they join.</summary>
internal static class Colors
{
    public static string LineLayer => StringTable.GetString839();
    public static string PanelLayer => StringTable.RenderLayer();
}
