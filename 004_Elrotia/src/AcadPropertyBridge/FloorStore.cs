namespace AcadPropertyBridge;

internal static class FloorStore { }
