namespace Elrotia.Domain.Trays;

/// <summary>
/// What holds the tray up: one choice in the "how the tray is held" dialogue,
/// with its key, its full name and its short name.
/// </summary>
public sealed record TrayMountingWay(TrayMounting Value, string Key, string Name, string Short);
