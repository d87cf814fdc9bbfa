namespace Elrotia.Domain.Scene3D;
public sealed record SceneOptions(
    double DefaultHeightM = 3.0,
    double RouteBelowSlabM = 0.15,
    double SnapM = 0.4,          // user snap from plan to an object (m)
    double WallCaptureM = 0.35); // how close a device must be to a wall to join it (m)
