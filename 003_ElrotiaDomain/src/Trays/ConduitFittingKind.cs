namespace Elrotia.Domain.Trays;

/// <summary>Fittings of pipes and ducts: turn and tee on a run, corner and tee where a drop leaves it.</summary>
public enum ConduitFittingKind { Turn, Tee, DropCorner, DropTee }
