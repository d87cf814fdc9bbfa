namespace Elrotia.AcadPlugin;

internal sealed record CombOptions(double A, double B, double C, double D, double E, double F, double G, double H) { public double MaxSlide { get; init; } public CombOptions Scaled(double k) => this; }
