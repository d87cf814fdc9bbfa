namespace Elrotia.Drawing;

/// <summary>Layer of a scheme item; DxfSchemeRenderer maps each to its own DXF layer.</summary>
public enum SchemeLayer { Bus, Wire, Symbol, Text, Frame, Title }
