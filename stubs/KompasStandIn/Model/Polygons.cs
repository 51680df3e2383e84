// Подставной КОМПАС-3D: простая модель геометрии (призмы из контуров), а не САПР и не ядро геометрии.
// Многоугольники на плоскости: отсечение полуплоскостью и выпуклым многоугольником, пересечение наборов
// выпуклых кусков, принадлежность точки, триангуляция отсечением «ушей» (дырки — через мостики).
namespace KompasStandIn.Model;

/// <summary>
/// Счёт с многоугольниками (вершины по порядку, без повтора первой). Область как набор кусков — список
/// выпуклых многоугольников против часовой стрелки, не перекрывающих друг друга (треугольники контура).
/// </summary>
internal static class Polygons
{
    /// <summary>Часть многоугольника, где n·p ≤ c (Сазерленд — Ходжмен: у невыпуклого возможны вырожденные перемычки, интегралы верны).</summary>
    public static List<Vec2> ClipHalfPlane(IReadOnlyList<Vec2> poly, Vec2 n, double c)
    {
        var result = new List<Vec2>(poly.Count + 2);
        for (var i = 0; i < poly.Count; i++)
        {
            var s = poly[i];
            var e = poly[(i + 1) % poly.Count];
            var fs = n.Dot(s) - c;
            var fe = n.Dot(e) - c;
            if (fs <= 0) result.Add(s);
            if ((fs < 0 && fe > 0) || (fs > 0 && fe < 0))
                result.Add(s + (e - s) * (fs / (fs - fe)));
        }
        return result;
    }

    /// <summary>Часть многоугольника внутри выпуклого многоугольника <paramref name="convex"/> (против часовой стрелки).</summary>
    public static List<Vec2> ClipConvex(IReadOnlyList<Vec2> poly, IReadOnlyList<Vec2> convex)
    {
        var result = poly as List<Vec2> ?? [.. poly];
        for (var i = 0; i < convex.Count && result.Count >= 3; i++)
        {
            var p = convex[i];
            var d = convex[(i + 1) % convex.Count] - p;
            var n = new Vec2(d.Y, -d.X);
            result = ClipHalfPlane(result, n, n.Dot(p));
        }
        return result;
    }

    /// <summary>Пересечение двух наборов выпуклых кусков — снова набор выпуклых кусков.</summary>
    public static List<Vec2[]> Intersect(IReadOnlyList<Vec2[]> a, IReadOnlyList<Vec2[]> b)
    {
        var boundsB = b.Select(Bounds).ToArray();
        var result = new List<Vec2[]>();
        foreach (var pa in a)
        {
            var ba = Bounds(pa);
            for (var j = 0; j < b.Count; j++)
            {
                var bb = boundsB[j];
                if (ba.Min.X >= bb.Max.X || bb.Min.X >= ba.Max.X || ba.Min.Y >= bb.Max.Y || bb.Min.Y >= ba.Max.Y) continue;
                var r = ClipConvex(pa, b[j]);
                if (r.Count >= 3 && AreaMoments.OfPolygon(r).Area > 1e-12) result.Add([.. r]);
            }
        }
        return result;
    }

    /// <summary>Все куски, отсечённые полуплоскостью n·p ≤ c.</summary>
    public static List<Vec2[]> ClipAll(IEnumerable<Vec2[]> pieces, Vec2 n, double c) =>
        pieces.Select(p => ClipHalfPlane(p, n, c)).Where(p => p.Count >= 3 && AreaMoments.OfPolygon(p).Area > 1e-12)
            .Select(p => p.ToArray()).ToList();

    public static AreaMoments Moments(IEnumerable<Vec2[]> pieces) =>
        pieces.Aggregate(default(AreaMoments), (m, p) => m + AreaMoments.OfPolygon(p));

    public static (Vec2 Min, Vec2 Max) Bounds(IReadOnlyList<Vec2> poly) => (
        new(poly.Min(p => p.X), poly.Min(p => p.Y)), new(poly.Max(p => p.X), poly.Max(p => p.Y)));

    /// <summary>Точка внутри многоугольника (правило чётности луча вдоль +X).</summary>
    public static bool Contains(IReadOnlyList<Vec2> poly, Vec2 p)
    {
        var inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var (a, b) = (poly[i], poly[j]);
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y))
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Треугольники области: внешний контур против часовой стрелки, дырки — по часовой. Дырки сначала
    /// соединяются с контуром мостиком к ближайшей видимой вершине, затем отсекаются «уши».
    /// </summary>
    public static List<Vec2[]> Triangulate(IReadOnlyList<Vec2> outer, IEnumerable<IReadOnlyList<Vec2>> holes)
    {
        var scale = Math.Max(1e-9, outer.Max(p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y))));
        var poly = Clean(outer, scale);
        var pending = holes.Select(h => Clean(h, scale)).Where(h => h.Count >= 3)
            .OrderByDescending(h => h.Max(p => p.X)).ToList();
        while (pending.Count > 0)
        {
            var hole = pending[0];
            pending.RemoveAt(0);
            poly = Bridge(poly, hole, pending);
        }
        return EarClip(poly, scale);
    }

    /// <summary>Без повторов подряд и без вершин на прямой между соседями.</summary>
    private static List<Vec2> Clean(IReadOnlyList<Vec2> poly, double scale)
    {
        var v = new List<Vec2>(poly);
        for (var changed = true; changed && v.Count >= 3;)
        {
            changed = false;
            for (var i = 0; i < v.Count && v.Count >= 3; i++)
            {
                var a = v[(i + v.Count - 1) % v.Count];
                var b = v[i];
                var c = v[(i + 1) % v.Count];
                if ((b - a).Length > 1e-9 * scale && Math.Abs((b - a).Cross(c - b)) > 1e-12 * scale * scale) continue;
                v.RemoveAt(i--);
                changed = true;
            }
        }
        return v;
    }

    private static List<Vec2> Bridge(List<Vec2> poly, List<Vec2> hole, List<List<Vec2>> others)
    {
        var mi = Enumerable.Range(0, hole.Count).MaxBy(i => hole[i].X);
        var m = hole[mi];
        foreach (var vi in Enumerable.Range(0, poly.Count).OrderBy(i => (poly[i] - m).Length))
        {
            var v = poly[vi];
            if (!LocallyInside(poly, vi, m) || Crosses(m, v, poly) || Crosses(m, v, hole) || others.Any(o => Crosses(m, v, o)))
                continue;
            var merged = new List<Vec2>(poly.Count + hole.Count + 2);
            merged.AddRange(poly.Take(vi + 1));
            for (var k = 0; k <= hole.Count; k++) merged.Add(hole[(mi + k) % hole.Count]);
            merged.Add(v);
            merged.AddRange(poly.Skip(vi + 1));
            return merged;
        }
        throw new InvalidOperationException("Подставной КОМПАС: дырка контура не соединяется с внешним контуром.");
    }

    /// <summary>Направление из вершины <paramref name="vi"/> на точку <paramref name="m"/> идёт внутрь многоугольника.</summary>
    private static bool LocallyInside(List<Vec2> poly, int vi, Vec2 m)
    {
        var v = poly[vi];
        var toNext = poly[(vi + 1) % poly.Count] - v;
        var toPrev = poly[(vi + poly.Count - 1) % poly.Count] - v;
        var d = m - v;
        return toPrev.Cross(toNext) < 0 // выпуклая вершина (обход против часовой стрелки)
            ? toNext.Cross(d) > 0 && d.Cross(toPrev) > 0
            : !(toPrev.Cross(d) >= 0 && d.Cross(toNext) >= 0);
    }

    /// <summary>Отрезок m–v собственно пересекает какую-либо сторону контура (стороны с общим концом не в счёт).</summary>
    private static bool Crosses(Vec2 m, Vec2 v, IReadOnlyList<Vec2> loop)
    {
        for (var i = 0; i < loop.Count; i++)
        {
            var a = loop[i];
            var b = loop[(i + 1) % loop.Count];
            if (a == m || a == v || b == m || b == v) continue;
            var o1 = (v - m).Cross(a - m);
            var o2 = (v - m).Cross(b - m);
            var o3 = (b - a).Cross(m - a);
            var o4 = (b - a).Cross(v - a);
            if (o1 * o2 < 0 && o3 * o4 < 0) return true;
        }
        return false;
    }

    private static List<Vec2[]> EarClip(List<Vec2> poly, double scale)
    {
        var eps = 1e-12 * scale * scale;
        var result = new List<Vec2[]>(Math.Max(0, poly.Count - 2));
        var v = new List<Vec2>(poly);
        var i = 0;
        for (var failed = 0; v.Count > 3;)
        {
            i %= v.Count;
            var a = v[(i + v.Count - 1) % v.Count];
            var b = v[i];
            var c = v[(i + 1) % v.Count];
            var turn = (b - a).Cross(c - b);
            if (turn > eps && !AnyInside(v, a, b, c))
            {
                result.Add([a, b, c]);
                v.RemoveAt(i);
                failed = 0;
            }
            else if (Math.Abs(turn) <= eps && failed >= v.Count)
            {
                v.RemoveAt(i); // вырожденная вершина (мостик, шип) площади не несёт
                failed = 0;
            }
            else if (failed >= 2 * v.Count)
            {
                // Ушей не нашлось (неточность на вырожденном контуре): отрезаем самую выпуклую вершину.
                var k = Enumerable.Range(0, v.Count).MaxBy(j =>
                    (v[j] - v[(j + v.Count - 1) % v.Count]).Cross(v[(j + 1) % v.Count] - v[j]));
                result.Add([v[(k + v.Count - 1) % v.Count], v[k], v[(k + 1) % v.Count]]);
                v.RemoveAt(k);
                failed = 0;
            }
            else
            {
                i++;
                failed++;
            }
        }
        if (v.Count == 3 && (v[1] - v[0]).Cross(v[2] - v[1]) > eps) result.Add([v[0], v[1], v[2]]);
        return result;
    }

    /// <summary>Какая-либо другая вершина лежит в треугольнике abc или на его сторонах.</summary>
    private static bool AnyInside(List<Vec2> v, Vec2 a, Vec2 b, Vec2 c)
    {
        foreach (var p in v)
        {
            if (p == a || p == b || p == c) continue;
            if ((b - a).Cross(p - a) >= 0 && (c - b).Cross(p - b) >= 0 && (a - c).Cross(p - c) >= 0) return true;
        }
        return false;
    }
}
