namespace Elrotia.Domain.Trays;

/// <summary>How a tray is fixed: wall console, ceiling studs (pair or one centre stud), rigid hanger post, vertical run.</summary>
public enum TrayMounting { Wall, Studs, CenterStud, Hanger, Vertical, Normal = Wall }

/// <summary>How a cable drop from a tray is fixed; Depends leaves it to the placement.</summary>
public enum TrayDropMounting { Wall, Stand, Depends }
