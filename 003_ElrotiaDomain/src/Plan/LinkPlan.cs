/*
 * Positional record pairing a list of slave moves with a list of slave additions.
 */
using System.Collections.Generic;

namespace Elrotia.Domain.Plan;

public sealed record LinkPlan(List<SlaveMove> Moves, List<SlaveAdd> Adds);
