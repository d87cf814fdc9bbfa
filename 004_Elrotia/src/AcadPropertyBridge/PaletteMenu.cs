namespace AcadPropertyBridge;

internal static class PaletteMenu { internal sealed record PaletteItem(string Text, string Command, string Icon); }
