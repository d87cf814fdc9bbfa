using Resources;

namespace Elrotia.AcadPlugin.Layout;

/// <summary>The switch XData: entry 1 the state, entry 2 the handle of its room, entry 3 the keys.</summary>
internal static class XDataSchema
{
    public static string AppName => StringTable.GetString2283();
}
