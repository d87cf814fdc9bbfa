namespace Elrotia.AcadPlugin;

internal static class ElrotiaRegApps { }
