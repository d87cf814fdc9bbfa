namespace Resources;

/// <summary>Texts of the tray and conduit sizing labels.</summary>
internal static class TraySizeTexts
{
    public const string TrayPipeSchedule = "труба Ø";
    public const string TrayDuctGauge = "короб ";
    public const string TrayUncontrolled = "не подобрано";
}
