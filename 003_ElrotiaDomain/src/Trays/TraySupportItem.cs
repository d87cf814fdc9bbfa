namespace Elrotia.Domain.Trays;

/// <summary>
/// One component of a tray support: its wording, its article code, and how many
/// of it go into one support.
/// </summary>
/// <param name="Group">Which component group the article belongs to.</param>
/// <param name="Series">Which catalogue series the code comes from.</param>
public sealed record TraySupportItem(string Name, string Code, int PerSupport,
    string Series = "B5 Combitech", int Group = 5);

/// <summary>
/// One threaded rod of a support: its thread Ø in mm, its length in metres, and how
/// many go into one support.
/// </summary>
public sealed record TrayStud(int ThreadMm, double LengthM, int PerSupport);

/// <summary>
/// What one span's supports are made of: the mounting way, every component with
/// how many it takes, the rod, the load limit and what sets it, the bending moment
/// against its capacity, and the problems and notes found along the way.
/// </summary>
public sealed record TrayMountKit(TrayMounting Mounting, IReadOnlyList<TraySupportItem> Items, TrayStud? Stud,
    double? LimitKg, string? LimitWhat, (double Nm, double CapNm)? MomentKgM, IReadOnlyList<string>Problems,
    IReadOnlyList<string> Notes)
{
    public string Title { get; init; } = "";
}
