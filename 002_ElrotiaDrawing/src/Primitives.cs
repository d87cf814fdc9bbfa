namespace Elrotia.Drawing;

/// <summary>Точка на чертеже.</summary>
public readonly record struct Pt(double X, double Y);

/// <summary>Базовый примитив схемы.</summary>
public abstract record SchemePrimitive(SchemeLayer Layer);
