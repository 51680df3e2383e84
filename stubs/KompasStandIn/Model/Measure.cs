// Подставной КОМПАС-3D: простая модель геометрии (призмы из контуров), а не САПР и не ядро геометрии.
// Расстояния между точками, гранями и рёбрами (по их треугольникам и ломаным).
namespace KompasStandIn.Model;

/// <summary>Кратчайшее расстояние и пара ближайших точек (на первом и втором объекте).</summary>
internal readonly record struct Closest(double Distance, Vec3 A, Vec3 B);

/// <summary>
/// Измерения по сетке: грани — их треугольниками, рёбра — ломаными (дуги хордами, <see cref="Loop.CircleChords"/>
/// на окружность), так что у кривых расстояние верно с точностью до прогиба хорды.
/// </summary>
internal static class Measure
{
    public static Closest Distance(Vec3 point, ModelFace face) => Between(point, face.Triangles);

    public static Closest Distance(ModelFace a, ModelFace b) => Between(a.Triangles, b.Triangles);

    public static Closest Distance(Vec3 point, ModelEdge edge)
    {
        var line = edge.Curve.Polyline();
        var best = new Closest(double.PositiveInfinity, point, point);
        for (var i = 0; i + 1 < line.Count; i++)
        {
            var (q, _) = ClosestOnSegments(line[i], line[i + 1], point, point);
            if (q.DistanceTo(point) < best.Distance) best = new(q.DistanceTo(point), point, q);
        }
        return best;
    }

    private static Closest Between(Vec3 point, IReadOnlyList<Triangle3> triangles)
    {
        var best = new Closest(double.PositiveInfinity, point, point);
        foreach (var t in triangles)
        {
            var q = ClosestOnTriangle(point, t);
            if (q.DistanceTo(point) < best.Distance) best = new(q.DistanceTo(point), point, q);
        }
        return best;
    }

    /// <summary>Ближайшие точки двух сеток: у каждой пары треугольников — вершины к треугольникам и стороны к сторонам.</summary>
    private static Closest Between(IReadOnlyList<Triangle3> a, IReadOnlyList<Triangle3> b)
    {
        var boxesB = b.Select(t => Box3.Of([t.A, t.B, t.C])).ToArray();
        var best = new Closest(double.PositiveInfinity, default, default);
        foreach (var ta in a)
        {
            var boxA = Box3.Of([ta.A, ta.B, ta.C]);
            for (var j = 0; j < b.Count; j++)
            {
                if (boxA.Gap(boxesB[j]) >= best.Distance) continue;
                var tb = b[j];
                foreach (var p in new[] { ta.A, ta.B, ta.C })
                {
                    var q = ClosestOnTriangle(p, tb);
                    if (p.DistanceTo(q) < best.Distance) best = new(p.DistanceTo(q), p, q);
                }
                foreach (var q in new[] { tb.A, tb.B, tb.C })
                {
                    var p = ClosestOnTriangle(q, ta);
                    if (p.DistanceTo(q) < best.Distance) best = new(p.DistanceTo(q), p, q);
                }
                Vec3[] va = [ta.A, ta.B, ta.C], vb = [tb.A, tb.B, tb.C];
                for (var i = 0; i < 3; i++)
                    for (var k = 0; k < 3; k++)
                    {
                        var (p, q) = ClosestOnSegments(va[i], va[(i + 1) % 3], vb[k], vb[(k + 1) % 3]);
                        if (p.DistanceTo(q) < best.Distance) best = new(p.DistanceTo(q), p, q);
                    }
            }
        }
        return best;
    }

    /// <summary>Ближайшая к <paramref name="p"/> точка треугольника (по областям Вороного вершин и сторон).</summary>
    private static Vec3 ClosestOnTriangle(Vec3 p, Triangle3 t)
    {
        var (a, b, c) = (t.A, t.B, t.C);
        var (ab, ac, ap) = (b - a, c - a, p - a);
        double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
        if (d1 <= 0 && d2 <= 0) return a;
        var bp = p - b;
        double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
        if (d3 >= 0 && d4 <= d3) return b;
        var vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        var cp = p - c;
        double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
        if (d6 >= 0 && d5 <= d6) return c;
        var vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        var va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
        var denom = 1 / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    /// <summary>Ближайшие точки отрезков p1–q1 и p2–q2.</summary>
    private static (Vec3, Vec3) ClosestOnSegments(Vec3 p1, Vec3 q1, Vec3 p2, Vec3 q2)
    {
        const double eps = 1e-18;
        var (d1, d2, r) = (q1 - p1, q2 - p2, p1 - p2);
        double a = d1.Dot(d1), e = d2.Dot(d2), f = d2.Dot(r);
        double s, t;
        if (a <= eps && e <= eps) return (p1, p2);
        if (a <= eps) (s, t) = (0, Math.Clamp(f / e, 0, 1));
        else
        {
            var c = d1.Dot(r);
            if (e <= eps) (s, t) = (Math.Clamp(-c / a, 0, 1), 0);
            else
            {
                var b = d1.Dot(d2);
                var denom = a * e - b * b;
                s = denom > eps ? Math.Clamp((b * f - c * e) / denom, 0, 1) : 0;
                t = (b * s + f) / e;
                if (t < 0) (s, t) = (Math.Clamp(-c / a, 0, 1), 0);
                else if (t > 1) (s, t) = (Math.Clamp((b - c) / a, 0, 1), 1);
            }
        }
        return (p1 + d1 * s, p2 + d2 * t);
    }
}
