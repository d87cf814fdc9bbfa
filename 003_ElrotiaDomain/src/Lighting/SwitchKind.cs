namespace Elrotia.Domain.Lighting;

/// <summary>Switch types: key switch of 1..3 keys, two- and three-pole, two-way, night light switch.</summary>
public enum SwitchKind { Keys, TwoPole, ThreePole, TwoWay, Night }
