using AcadPropertyBridge;

namespace Elrotia.AcadPlugin;

/// <summary>The XData applications that mark an object as part of the electrical plan.</summary>
internal static class ElrotiaRegApps
{
    /// <summary>Receiver symbols (receiver id and instance).</summary>
    public static string Symbol => Resources.StringTable.nu();
    /// <summary>Panel symbols (panel id).</summary>
    public static string Elrotia => Resources.StringTable.StringAt93();
    /// <summary>Leader labels linked to a symbol.</summary>
    public static string Label => Resources.StringTable.oz();
    /// <summary>Route lines carrying group ids.</summary>
    public static string Prospect => RouteCommands.RegApp;
    /// <summary>Group routes laid by the auto-router.</summary>
    public static string Gct => GroupAutoRouteCommands.RegApp;
}
