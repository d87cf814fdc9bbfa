namespace AcadPropertyBridge;

internal static class TransientOverlay { }
