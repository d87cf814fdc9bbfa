namespace Elrotia.Domain.Trays;

/// <summary>Кабель, проложенный открыто: метка, диаметр, количество
/// и длины по горизонтали и вертикали.</summary>
public sealed record OpenCable(string Label, double DiameterMm, int Count,
    double HorizontalM, double VerticalM);
