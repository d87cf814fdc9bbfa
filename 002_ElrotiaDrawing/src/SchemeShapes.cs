/*
 * Immutable, value-compared records for schematic drawing elements, each passing its layer to the
 * SchemePrimitive base so every element carries a layer.
 */
using Elrotia.Domain;

namespace Elrotia.Drawing;

public enum TextAnchor { TopLeft, TopCenter, BaselineLeft, BaselineCenter, MiddleLeft, MiddleCenter, MiddleRight }
public enum SymbolKind { GasGun, Gauge, PI, BatteryBank, Inverter, Shore1Ph, Bus, IncomingBreaker, GroupBreaker, Rcbo, Rcd, LoadBox, Ground }
public sealed record SchemeLine(Pt A, Pt B, SchemeLayer Layer) : SchemePrimitive(Layer);
public sealed record SchemeRect(Pt Min, double Width, double Height, SchemeLayer Layer = SchemeLayer.Symbol) : SchemePrimitive(Layer);
public sealed record SchemeCircle(Pt Center, double Radius, SchemeLayer Layer) : SchemePrimitive(Layer);

/// <summary>
/// The anchor defaults to BaselineLeft and the rotation to zero degrees, so plain labels need only
/// position, value and height.
/// </summary>
public sealed record SchemeText(Pt At, string Value, double Height, SchemeLayer Layer,
    TextAnchor Anchor = TextAnchor.BaselineLeft, double RotationDeg = 0)
    : SchemePrimitive(Layer);

/// <summary>
/// Kind picks the equipment symbol; unless set, a symbol has one pole, scale 1.0 and goes on the
/// Symbol layer.
/// </summary>
public sealed record SchemeSymbol(SymbolKind Kind, Pt At, int Poles = 1, double Scale = 1.0, SchemeLayer Layer = SchemeLayer.Symbol)
        : SchemePrimitive(Layer);
