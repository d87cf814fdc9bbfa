namespace Elrotia.Domain.Scene3D;
/// <summary>One room outline. All meters, top-down. <see cref="Z0"/>/<see cref="Z1"/> are this
/// room's floor and ceiling.</summary>
public sealed record SceneRoom(
    long Handle,
    string Number,
    string Name,
    int Floor,          // storey (SceneFloor) it stands on
    double[] Contour,   // 2D closed polygon [x0,y0,x1,y1,...]
    int[] Triangles,    // flat triangle indices
    double Z0,          // floor elevation (m)
    double Z1,          // ceiling height (m)
    double AreaM2);     // room area (m²)
