/*
 * Immutable value describing a cable's construction: conductor material, insulation, armor and
 * sheath flags.
 */
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Reference;

public sealed record CableDesign(
    ConductorMaterial Material,
    CableInsulation Insulation,
    CableArmor Armor,
    bool PolyethyleneHose,
    bool FireResistant,
    bool LowSmoke = false);
