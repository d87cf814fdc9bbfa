namespace AcadPropertyBridge;

internal static class DocumentSync2 { }
