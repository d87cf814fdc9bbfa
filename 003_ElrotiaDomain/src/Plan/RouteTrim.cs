/*
 * Shortens a route polyline when the symbol at one of its ends is erased. Cut walks inward from
 * that end until the isNode callback accepts a vertex, keeps the part beyond it, and reports
 * through Kind whether the caller must rebuild, delete or leave the line.
 */
namespace Elrotia.Domain.Plan;

/// <summary>
/// Обрезка трассы при стирании символа на её конце: трасса укорачивается до ближайшего
/// узла, либо удаляется целиком, если узла на ней нет.
/// </summary>
public static class RouteTrim
{
    public enum Kind
    {
        /// <summary>Линия удаляется целиком.</summary>
        Erase,
        /// <summary>Остаток — <c>PtsS</c>, линия перестраивается без символа.</summary>
        Trim,
        /// <summary>Вершина символа не на конце линии: линия не меняется.</summary>
        Middle,
        /// <summary>Индекс вершины символа вне линии.</summary>
        NotOnLine,
    }

    /// <summary>
    /// <paramref name="isNode"/> — является ли вершина с данным индексом узлом трассы.
    /// От конца линии с символом идём внутрь до первого узла; линия обрезается по нему.
    /// </summary>
    public static (Kind Kind, IReadOnlyList<P2> PtsS) Cut(IReadOnlyList<P2> points, int epVertex, Func<int, bool> isNode)
    {
        if (epVertex < 0 || epVertex >= points.Count)
            return (Kind.NotOnLine, points);

        var front = epVertex == 0;
        var back = epVertex == points.Count - 1;
        // Only the first or last vertex can be cut from; a one-point line counts as both and is
        // walked backwards.
        if (!front && !back) return (Kind.Middle, points);

        var step = back ? -1 : 1;
        var j = epVertex + step;
        while (j >= 0 && j < points.Count)
        {
            // junction marks the opposite end of the line. The walk stops there, so a vertex that
            // is not a node means the whole line is erased.
            var junction = j == 0 || j == points.Count - 1;
            if (isNode(j))
            {
                var pts = back ? points.Take(j + 1).ToList() : points.Skip(j).ToList();
                // The node itself is kept. With points 0..4 and the symbol at 4, a node at 2
                // leaves points 0..2. A remainder of one point, as on a two-point line whose other
                // end is a node, becomes an erase.
                return pts.Count >= 2 ? (Kind.Trim, pts) : (Kind.Erase, Array.Empty<P2>());
            }

            if (junction) break;
            j += step;
        }

        return (Kind.Erase, Array.Empty<P2>());
    }
}
