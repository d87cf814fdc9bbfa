/*
 * Pairs a node v with the build state so NotShared can test, as a predicate, whether an edge is
 * unshared.
 */
using Elrotia.Domain.Calculators;

namespace Elrotia.Domain.Plan;

public static partial class RouteGraph
{
    private sealed class SharedFilter
    {
        public int v = new();
        public BuildState state = null!;
        public bool NotShared(int other)
        {
            return !state.g.IsShared(v, other);
        }
    }
}
