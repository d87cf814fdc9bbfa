/*
 * Moves one vertex of an orthogonal route while keeping the directions of its segments. MoveVertex
 * splits the polyline at the moved vertex into one or two chains that each end at it. FollowEnd
 * drags each chain's last point, either sliding the previous vertex or adding an elbow. Simplify
 * then drops duplicate and collinear vertices, but never the one at the target point.
 */
namespace Elrotia.Domain.Plan;

/// <summary>
/// Сопровождение трассы при перемещении её вершины: смежные участки сдвигаются так,
/// чтобы сохранить их направление, при необходимости добавляется излом; после этого
/// совпадающие и лежащие на одной прямой вершины удаляются.
/// </summary>
public static class RouteFollow
{
    /// <summary>
    /// Переносит вершину <paramref name="index"/> в точку <paramref name="to"/>. Если линия
    /// короче двух точек, индекс вне линии или вершина уже в пределах
    /// <paramref name="eps"/> от цели, возвращается копия исходной линии.
    /// </summary>
    public static List<P2> MoveVertex(IReadOnlyList<P2> pts, int index, P2 to, double eps)
    {
        var count = pts.Count;
        if (count < 2 || index < 0 || index >= count || pts[index].DistanceTo(to) < eps)
            return pts.ToList();

        if (index == count - 1)
            return FollowEnd(pts, to, eps);

        if (index == 0)
        {
            // The first vertex is handled by reversing the line so it becomes the last, then
            // restoring the order.
            var reversed = FollowEnd(pts.Reverse().ToList(), to, eps);
            reversed.Reverse();
            return reversed;
        }

        // For an inner vertex, head ends at the vertex and tail, once reversed, also ends at it,
        // so both can be dragged as ends. Skip(1) drops tail's copy of the shared point before
        // joining.
        var head = FollowEnd(pts.Take(index + 1).ToList(), to, eps);
        var tail = FollowEnd(pts.Skip(index).Reverse().ToList(), to, eps);
        tail.Reverse();
        return Simplify(head.Concat(tail.Skip(1)).ToList(), eps, to);
    }

    /// <summary>
    /// Переносит последнюю вершину линии в <paramref name="to"/>. Поперечный сдвиг
    /// последнего участка переносится на предыдущую вершину, если предыдущий участок
    /// идёт вдоль сдвига; иначе добавляется излом на продолжении последнего участка.
    /// </summary>
    private static List<P2> FollowEnd(IReadOnlyList<P2> pts, P2 to, double eps)
    {
        var count = pts.Count;
        var end = pts[count - 1];
        var prev = pts[count - 2];
        var result = pts.Take(count - 1).ToList();

        var len = prev.DistanceTo(end);
        if (len < eps)
        {
            result.Add(to);
            return Simplify(result, eps, to);
        }

        var dir = new P2((end.X - prev.X) / len, (end.Y - prev.Y) / len);
        var shift = new P2(to.X - end.X, to.Y - end.Y);
        var along = shift.X * dir.X + shift.Y * dir.Y;
        var perp = new P2(shift.X - along * dir.X, shift.Y - along * dir.Y);
        var perpLen = Math.Sqrt(perp.X * perp.X + perp.Y * perp.Y);
        // A shift along the last segment only lengthens or shortens it, so the end is simply
        // replaced.
        if (perpLen < eps)
        {
            result.Add(to);
            return Simplify(result, eps, to);
        }

        // When the previous segment runs along the sideways shift, the previous vertex moves by
        // that shift. For (0,0)→(0,100)→(100,100) dragged to (120,130), perp is (0,30) and the
        // result is (0,0)→(0,130)→(120,130).
        if (count >= 3)
        {
            var before = pts[count - 3];
            var prevLen = before.DistanceTo(prev);
            if (prevLen >= eps)
            {
                var prevDir = new P2((prev.X - before.X) / prevLen, (prev.Y - before.Y) / prevLen);
                if (Math.Abs(prevDir.X * perp.X + prevDir.Y * perp.Y) / perpLen > 0.9999)
                {
                    result[^1] = new P2(prev.X + perp.X, prev.Y + perp.Y);
                    result.Add(to);
                    return Simplify(result, eps, to);
                }
            }
        }

        // Otherwise the old end is dropped and an elbow is placed where to projects onto the last
        // segment's line. For (0,0)→(100,0) dragged to (150,40), t is 150 and the result is
        // (0,0)→(150,0)→(150,40).
        var t = (to.X - prev.X) * dir.X + (to.Y - prev.Y) * dir.Y;
        result.Add(new P2(prev.X + t * dir.X, prev.Y + t * dir.Y));
        result.Add(to);
        return Simplify(result, eps, to);
    }

    /// <summary>
    /// Убирает вершины ближе <paramref name="eps"/> к предыдущей и вершины на одной прямой
    /// с соседями, кроме вершины у <paramref name="keep"/>. Если остаётся меньше двух
    /// точек, возвращается исходный список.
    /// </summary>
    private static List<P2> Simplify(List<P2> pts, double eps, P2 keep)
    {
        var result = new List<P2>();
        foreach (var p in pts)
        {
            // The negated >= also drops points whose distance is NaN.
            if (result.Count != 0 && !(result[^1].DistanceTo(p) >= eps)) continue;
            result.Add(p);
        }

        var i = 1;
        while (i < result.Count - 1)
        {
            var a = result[i - 1];
            var b = result[i];
            var c = result[i + 1];
            // |cross| equals |ab|·|bc|·sin θ, and the limit scales with the longest neighbouring
            // segment. A vertex where the route doubles back along the same line also passes this
            // test and is removed.
            var cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            var longest = Math.Max(a.DistanceTo(b), b.DistanceTo(c));
            if (Math.Abs(cross) <= eps * Math.Max(longest, eps) && b.DistanceTo(keep) >= eps)
            {
                result.RemoveAt(i);
                // Removing b can bring its neighbours within eps of each other, so the later one
                // is dropped too, and i steps back to recheck the previous vertex.
                if (result[i - 1].DistanceTo(result[i]) < eps)
                    result.RemoveAt(i);
                if (i > 1) i--;
            }
            else i++;
        }

        // If fewer than two points remain, the input list is returned as it was, before any
        // duplicates were removed.
        return result.Count < 2 ? pts : result;
    }
}
