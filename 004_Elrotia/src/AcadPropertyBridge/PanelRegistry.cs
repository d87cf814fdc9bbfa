namespace AcadPropertyBridge;

internal static class PanelRegistry { }
