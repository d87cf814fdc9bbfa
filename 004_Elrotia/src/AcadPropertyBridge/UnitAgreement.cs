namespace AcadPropertyBridge;

internal static class UnitAgreement { }
