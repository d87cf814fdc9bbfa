namespace Elrotia.Domain.Plan;

/// <summary>Part of an architectural plan a drawing group belongs to; Walls..Openings are the architecture kept by the cleaner.</summary>
public enum PlanPartKind
{
    Unknown, Walls, Partitions, Columns, Axes, RoomNumbers, Windows, Doors, Stairs, Openings,
    Dimensions, Texts, Hatch, Floors, Equipment, Engineering, Frame, Marks, Leaders, Solids, TechEquipment
}
