namespace Elrotia.Domain.Scene3D;

/// <summary>Kind of a plan item in the 3D scene.</summary>
public enum SceneKind { Socket, Switch, Box, Lamp, StreetLamp, Panel, Label, Sensor }
