/*
 * Works on a triangulation given as flat arrays: points holds x, y, z triples and indexes holds
 * three point numbers per triangle. LargestFacetCentroid picks the triangle with the greatest area
 * and returns its centroid. OnMesh finds the smallest distance from a point to any triangle and
 * compares it with a tolerance derived from the mean edge length. Both go through Triangle, which
 * decodes one index triple and skips triangles with bad indexes, and neither keeps any state
 * between calls.
 */
namespace Kompas.Mcp.Core.Query;

/// <summary>Чистая геометрия триангуляции грани: центр самого крупного треугольника и принадлежность точки сетке — без COM.
/// Допуск OnMesh относителен размеру треугольников, поэтому терпим к грубой триангуляции.</summary>
public static class FaceMesh
{
    /// <summary>Центр самого крупного по площади треугольника сетки; null при отсутствии корректных треугольников.</summary>
    public static (double X, double Y, double Z)? LargestFacetCentroid(IReadOnlyList<double> points, IReadOnlyList<int> indexes)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(indexes);
        double bestArea = 0;
        (double, double, double)? best = null;
        // The loop steps by three, and one or two trailing indexes are ignored: with 7 indexes,
        // triangles start at t=0 and t=3, and t=6 stops because 8 is not less than 7.
        for (var t = 0; t + 2 < indexes.Count; t += 3)
        {
            if (!Triangle(points, indexes, t, out var a, out var b, out var c)) continue;
            var (ux, uy, uz) = Sub(b, a);
            var (vx, vy, vz) = Sub(c, a);
            var nx = uy * vz - uz * vy;
            var ny = uz * vx - ux * vz;
            var nz = ux * vy - uy * vx;
            // The area is half the length of the cross product. For a=(0,0,0), b=(1,0,0),
            // c=(0,1,0) the cross product is (0,0,1), so the area is 0.5 and the centroid is (1/3,
            // 1/3, 0).
            var area = Math.Sqrt(nx * nx + ny * ny + nz * nz) / 2;
            // bestArea starts at 0 and the comparison is strict. Zero-area triangles are therefore
            // never chosen, and on equal areas the earlier triangle wins. A NaN area is skipped,
            // so a mesh of only degenerate triangles returns null.
            if (!double.IsFinite(area) || area <= bestArea) continue;
            bestArea = area;
            best = ((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
        }
        return best;
    }

    /// <summary>Точка на расстоянии не дальше допуска (5% средней длины сторон треугольников, не меньше 1e-7 м) от ближайшего треугольника сетки (плоскость треугольника с проверкой вхождения, иначе расстояние до ближайшей стороны).
    /// Относительный допуск масштабируется вместе с сеткой.</summary>
    public static bool OnMesh(IReadOnlyList<double> points, IReadOnlyList<int> indexes, (double X, double Y, double Z) p)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(indexes);
        double best = double.PositiveInfinity, edgeSum = 0;
        var triangles = 0;
        for (var t = 0; t + 2 < indexes.Count; t += 3)
        {
            if (!Triangle(points, indexes, t, out var a, out var b, out var c)) continue;
            edgeSum += Length(a, b) + Length(b, c) + Length(c, a);
            triangles++;
            var distance = DistanceToTriangle(p, a, b, c);
            if (distance < best) best = distance;
        }
        // Without any decodable triangle, or with a non-finite best distance (for example from NaN
        // coordinates), the point is not on the mesh.
        if (triangles == 0 || !double.IsFinite(best)) return false;
        // Each triangle adds three edges. For the unit right triangle the edges are 1 + 1 + 1.414,
        // the mean is 1.138, and the tolerance is 0.0569.
        var meanEdge = edgeSum / (3.0 * triangles);
        return best <= Math.Max(1e-7, 0.05 * meanEdge);
    }

    private static bool Triangle(IReadOnlyList<double> points, IReadOnlyList<int> indexes, int t, out (double X, double Y, double Z) a, out (double X, double Y, double Z) b, out (double X, double Y, double Z) c)
    {
        a = b = c = default;
        // Points are stored flat, so a point number times three gives the offset of its X
        // coordinate.
        var ia = indexes[t] * 3;
        var ib = indexes[t + 1] * 3;
        var ic = indexes[t + 2] * 3;
        // Отрицательный индекс или выход за массив точек — треугольник пропускается.
        if (ia < 0 || ib < 0 || ic < 0) return false;
        // The check uses +2 so that the Z coordinate at offset +2 is still inside the points
        // array.
        if (ia + 2 >= points.Count || ib + 2 >= points.Count || ic + 2 >= points.Count) return false;
        a = (points[ia], points[ia + 1], points[ia + 2]);
        b = (points[ib], points[ib + 1], points[ib + 2]);
        c = (points[ic], points[ic + 1], points[ic + 2]);
        return true;
    }

    private static double DistanceToTriangle((double X, double Y, double Z) p, (double X, double Y, double Z) a, (double X, double Y, double Z) b, (double X, double Y, double Z) c)
    {
        var ab = Sub(b, a);
        var ac = Sub(c, a);
        var ap = Sub(p, a);
        var d00 = Dot(ab, ab);
        var d01 = Dot(ab, ac);
        var d11 = Dot(ac, ac);
        var d20 = Dot(ap, ab);
        var d21 = Dot(ap, ac);
        // denom is the Gram determinant of ab and ac. It is close to zero when they are collinear
        // or zero, so such a triangle is measured by its sides instead.
        var denom = d00 * d11 - d01 * d01;
        if (Math.Abs(denom) < 1e-18) return ToSides(p, a, b, c);
        // v and w are the barycentric weights of p's projection onto the triangle's plane. A
        // negative weight, or weights summing above 1, means the projection lies outside the
        // triangle.
        var v = (d11 * d20 - d01 * d21) / denom;
        var w = (d00 * d21 - d01 * d20) / denom;
        if (v < 0 || w < 0 || v + w > 1) return ToSides(p, a, b, c);
        var closest = (a.X + ab.X * v + ac.X * w, a.Y + ab.Y * v + ac.Y * w, a.Z + ab.Z * v + ac.Z * w);
        return Length(p, closest);
    }

    private static double ToSides((double X, double Y, double Z) p, (double X, double Y, double Z) a, (double X, double Y, double Z) b, (double X, double Y, double Z) c)
        => Math.Min(DistanceToSegment(p, a, b), Math.Min(DistanceToSegment(p, b, c), DistanceToSegment(p, a, c)));

    private static double DistanceToSegment((double X, double Y, double Z) p, (double X, double Y, double Z) a, (double X, double Y, double Z) b)
    {
        var ab = Sub(b, a);
        var lengthSquared = Dot(ab, ab);
        // A segment shorter than about 1e-9 is treated as a single point.
        if (lengthSquared < 1e-18) return Length(p, a);
        // u is clamped so that the nearest point stays between a and b rather than on the line
        // beyond them.
        var u = Math.Clamp(Dot(Sub(p, a), ab) / lengthSquared, 0, 1);
        return Length(p, (a.X + ab.X * u, a.Y + ab.Y * u, a.Z + ab.Z * u));
    }

    private static (double X, double Y, double Z) Sub((double X, double Y, double Z) a, (double X, double Y, double Z) b)
        => (a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    private static double Dot((double X, double Y, double Z) a, (double X, double Y, double Z) b)
        => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static double Length((double X, double Y, double Z) a, (double X, double Y, double Z) b)
    {
        var (x, y, z) = Sub(a, b);
        return Math.Sqrt(x * x + y * y + z * z);
    }
}
