// Подставной КОМПАС-3D: простая модель геометрии (призмы из контуров), а не САПР и не ядро геометрии.
// Сечение тела плоскостью: площадь, центр и моменты инерции фигуры сечения.
using System.Runtime.InteropServices;

namespace KompasStandIn.Model;

/// <summary>
/// Сечение тела плоскостью XY системы <see cref="Plane"/>, в её координатах x, y. Фигура — набор выпуклых
/// кусков со знаком (<see cref="Pieces"/>): сечения призм и их пересечений по формуле включений-исключений,
/// как у объёма; сумма со знаками и есть сечение. Счёт точный по ломаным профилей (дуги — хордами);
/// при сечении поперёк оси — точный и по дугам, пока фигура пересечения совпадает с сечением одной призмы
/// (одиночная призма, вырез целиком внутри).
/// </summary>
internal sealed class PlaneSection
{
    private PlaneSection(Frame plane, AreaMoments moments, List<(Vec2[] Polygon, int Sign)> pieces) =>
        (Plane, Moments, Pieces) = (plane, moments, pieces);

    public Frame Plane { get; }

    /// <summary>Интегралы фигуры в координатах плоскости.</summary>
    public AreaMoments Moments { get; }

    /// <summary>Выпуклые куски против часовой стрелки со знаком +1 или −1.</summary>
    public IReadOnlyList<(Vec2[] Polygon, int Sign)> Pieces { get; }

    public double Area => Moments.Area;
    public Vec2 Centroid => Moments.Centroid;
    public Vec3 CentroidWorld => Plane.ToWorld(Centroid);

    /// <summary>Момент инерции относительно центральной оси, параллельной x плоскости, мм⁴.</summary>
    public double InertiaAboutX => Moments.CentralAboutX;

    /// <summary>Момент инерции относительно центральной оси, параллельной y плоскости, мм⁴.</summary>
    public double InertiaAboutY => Moments.CentralAboutY;

    /// <summary>Центробежный момент относительно центральных осей, мм⁴.</summary>
    public double Product => Moments.CentralProduct;

    /// <summary>Пределы фигуры по x и y — по сечениям положительных призм (вырезы пределы не сужают).</summary>
    public (Vec2 Min, Vec2 Max) Bounds
    {
        get
        {
            var points = Pieces.Where(p => p.Sign > 0).SelectMany(p => p.Polygon).ToList();
            return (new(points.Min(p => p.X), points.Min(p => p.Y)), new(points.Max(p => p.X), points.Max(p => p.Y)));
        }
    }

    /// <summary>Сечение тела; null — плоскость тело не задевает.</summary>
    public static PlaneSection? Of(ModelBody body, Frame plane)
    {
        var halfPlanes = new List<(Vec2 N, double C)>();
        foreach (var clip in body.Clips)
        {
            var n = new Vec2(clip.Normal.Dot(plane.X), clip.Normal.Dot(plane.Y));
            var c = -clip.SignedDistance(plane.Origin);
            if (n.Length > 1e-9) halfPlanes.Add((n, c));
            else if (c < 0) return null; // плоскость сечения целиком в отсечённой части
        }
        var items = body.Positives.Select(p => (Cut: CutPrism(p, plane), Positive: true))
            .Concat(body.Cuts.Select(p => (Cut: CutPrism(p, plane), Positive: false)))
            .Where(x => x.Cut.Pieces.Count > 0).ToList();

        var moments = default(AreaMoments);
        var pieces = new List<(Vec2[] Polygon, int Sign)>();
        var terms = 0;
        // Точные интегралы (по дугам) держатся, пока общая фигура совпадает с сечением одной из призм.
        void Visit(int from, List<Vec2[]>? common, AreaMoments? commonExact, int count)
        {
            for (var i = from; i < items.Count; i++)
            {
                if (count == 0 && !items[i].Positive) break;
                var (own, ownExact) = items[i].Cut;
                var next = common is null ? own : Polygons.Intersect(common, own);
                if (next.Count == 0) continue;
                if (++terms > BodyIntegrals.MaxTerms)
                    throw new COMException("Подставной КОМПАС: сечение слишком сложного тела не считается.");
                var area = Polygons.Moments(next).Area;
                bool Same(List<Vec2[]> p) => Math.Abs(Polygons.Moments(p).Area - area) <= 1e-9 * area;
                var exact = common is null ? ownExact : Same(common) ? commonExact : Same(own) ? ownExact : null;
                var sign = count % 2 == 0 ? 1 : -1;
                var clipped = halfPlanes.Aggregate(next, (ps, h) => Polygons.ClipAll(ps, h.N, h.C));
                moments += (halfPlanes.Count == 0 && exact is { } e ? e : Polygons.Moments(clipped)) * sign;
                pieces.AddRange(clipped.Select(p => (p, sign)));
                Visit(i + 1, next, exact, count + 1);
            }
        }
        Visit(0, null, null, 0);
        return moments.Area > 1e-9 ? new PlaneSection(plane, moments, pieces) : null;
    }

    /// <summary>Сечение одной призмы: выпуклые куски в координатах плоскости и, у сечения поперёк оси, точные интегралы.</summary>
    private static (List<Vec2[]> Pieces, AreaMoments? Exact) CutPrism(Prism prism, Frame plane)
    {
        var f = prism.Frame;
        var w = plane.Z;
        Vec2 ToPlane(Vec3 world)
        {
            var l = plane.ToLocal(world);
            return new(l.X, l.Y);
        }
        List<Vec2[]> Oriented(IEnumerable<Vec2[]> polygons) => polygons
            .Select(p => AreaMoments.OfPolygon(p).Area < 0 ? Enumerable.Reverse(p).ToArray() : p)
            .Where(p => AreaMoments.OfPolygon(p).Area > 1e-12).ToList();

        var wz = w.Dot(f.Z);
        if (Math.Abs(wz) > 1e-9)
        {
            // Плоскость пересекает ось: высота точки профиля на плоскости z = α + β·x + γ·y.
            var alpha = w.Dot(plane.Origin - f.Origin) / wz;
            var beta = -w.Dot(f.X) / wz;
            var gamma = -w.Dot(f.Y) / wz;
            if (Math.Abs(beta) <= 1e-12 && Math.Abs(gamma) <= 1e-12)
            {
                if (alpha < prism.Z0 || alpha > prism.Z1) return ([], null);
                var origin = ToPlane(f.ToWorld(default(Vec2), alpha));
                var exact = prism.Profile.Moments.Mapped(origin,
                    new(plane.X.Dot(f.X), plane.Y.Dot(f.X)), new(plane.X.Dot(f.Y), plane.Y.Dot(f.Y)));
                return (Oriented(prism.Profile.Triangles.Select(t => t.Select(v => ToPlane(f.ToWorld(v, alpha))).ToArray())), exact);
            }
            var slab = Polygons.ClipAll(Polygons.ClipAll(prism.Profile.Triangles, new(-beta, -gamma), alpha - prism.Z0),
                new(beta, gamma), prism.Z1 - alpha);
            return (Oriented(slab.Select(t => t.Select(v => ToPlane(f.ToWorld(v, alpha + beta * v.X + gamma * v.Y))).ToArray())), null);
        }

        // Плоскость вдоль оси: прямая n·p = c на плоскости профиля, отрезки внутри профиля × высота призмы.
        var n = new Vec2(w.Dot(f.X), w.Dot(f.Y));
        var c = w.Dot(plane.Origin - f.Origin);
        var d = new Vec2(-n.Y, n.X);
        var crossings = new List<double>();
        foreach (var loop in prism.Profile.Loops)
        {
            var poly = loop.Polygon();
            for (var i = 0; i < poly.Count; i++)
            {
                var (a, b) = (poly[i], poly[(i + 1) % poly.Count]);
                var (fa, fb) = (n.Dot(a) - c, n.Dot(b) - c);
                if ((fa > 0) != (fb > 0)) crossings.Add(d.Dot(a + (b - a) * (fa / (fa - fb))));
            }
        }
        crossings.Sort();
        var rectangles = new List<Vec2[]>();
        for (var i = 0; i + 1 < crossings.Count; i += 2)
        {
            var (p0, p1) = (n * c + d * crossings[i], n * c + d * crossings[i + 1]);
            rectangles.Add([ToPlane(f.ToWorld(p0, prism.Z0)), ToPlane(f.ToWorld(p1, prism.Z0)),
                ToPlane(f.ToWorld(p1, prism.Z1)), ToPlane(f.ToWorld(p0, prism.Z1))]);
        }
        return (Oriented(rectangles), null);
    }
}
