namespace Elrotia.AcadPlugin;

internal static class FirstRunSetup { }
