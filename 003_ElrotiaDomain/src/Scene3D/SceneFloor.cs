namespace Elrotia.Domain.Scene3D;
public sealed record SceneFloor(
    string Name,      // storey name
    double LevelM,    // storey floor elevation (m)
    double CeilingM); // storey ceiling (m)
