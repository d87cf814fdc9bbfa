namespace AcadPropertyBridge;

internal static class DocumentWatcher { }
