namespace Elrotia.Domain.Plan;

/// <summary>How a symbol sits against a wall: free, flush with its back, offset from the face, on the wall axis, on the wall line.</summary>
public enum WallSnapKind { None, Flush, Offset, Axis, Wall }
