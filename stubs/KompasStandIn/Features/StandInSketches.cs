// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Что операции берут из эскиза: профиль
// замкнутых контуров в системе координат эскиза, полосу тонкой стенки вокруг контура, тело вращения из
// призм, ломаную траектории в осях детали.
using KompasStandIn.Model;

namespace KompasStandIn;

internal static class StandInSketches
{
    /// <summary>Система координат и профиль замкнутых контуров эскиза; null — эскиза нет или контуров нет.</summary>
    public static (Frame Frame, Profile Profile)? Profile(StandInSketch? sketch)
    {
        if (sketch?.Frame is not { } frame) return null;
        var loops = sketch.Contours();
        if (loops.Count == 0) return null;
        try
        {
            return (frame, new Profile(loops.Select(ToLoop)));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Петля эскиза — контур ядра геометрии (концы звеньев сомкнуты по предыдущему звену).</summary>
    private static Loop ToLoop(SketchLoop loop)
    {
        var segments = new List<Segment2>(loop.Curves.Count);
        foreach (var c in loop.Curves)
        {
            if (c.IsArc)
                segments.Add(new Arc2(new Vec2(c.Center.X, c.Center.Y), c.Radius, c.StartDeg * Math.PI / 180, c.SweepDeg * Math.PI / 180));
            else
                segments.Add(new Line2(segments.Count > 0 ? segments[^1].End : new Vec2(c.A.X, c.A.Y), new Vec2(c.B.X, c.B.Y)));
        }
        // Последний отрезок доводится точно до начала первого звена.
        if (segments.Count > 1 && segments[^1] is Line2 last) segments[^1] = last with { B = segments[0].Start };
        return new Loop(segments);
    }

    /// <summary>
    /// Полоса тонкой стенки: между контуром, отодвинутым наружу на <paramref name="outward"/>, и отодвинутым
    /// внутрь на <paramref name="inward"/>; null — толщины нет или контур вырождается.
    /// </summary>
    public static Profile? ThinBand(Profile profile, double outward, double inward)
    {
        if (!(outward >= 0 && inward >= 0 && outward + inward > 0)) return null;
        var loops = new List<Loop>();
        foreach (var loop in profile.Loops)
        {
            // У дырки «наружу» — внутрь дырки: материал слева от обхода у всех контуров.
            var outer = Offset(loop, outward);
            var inner = Offset(loop, -inward);
            if (outer is null || inner is null) return null;
            loops.Add(outer);
            loops.Add(inner);
        }
        return new Profile(loops);
    }

    /// <summary>Профиль, все контуры которого отодвинуты от материала на <paramref name="distance"/> (&lt; 0 — в материал); null — вырождается.</summary>
    public static Profile? OffsetProfile(Profile profile, double distance)
    {
        var loops = profile.Loops.Select(l => Offset(l, distance)).ToList();
        return loops.Any(l => l is null) ? null : new Profile(loops!);
    }

    /// <summary>Контур, отодвинутый вправо от обхода (наружу от материала) на <paramref name="distance"/>.</summary>
    private static Loop? Offset(Loop loop, double distance)
    {
        if (Math.Abs(distance) < 1e-12) return loop;
        if (loop.Segments is [Arc2 { IsFullCircle: true } circle])
        {
            // Обход против часовой стрелки — наружу значит больше радиус.
            var radius = circle.Radius + (circle.Sweep > 0 ? distance : -distance);
            return radius > 1e-9 ? new Loop([circle with { Radius = radius }]) : null;
        }
        var points = loop.Polygon();
        var n = points.Count;
        var shifted = new List<Vec2>(n);
        for (var i = 0; i < n; i++)
        {
            var (prev, at, next) = (points[(i + n - 1) % n], points[i], points[(i + 1) % n]);
            var d1 = (at - prev).Normalized();
            var d2 = (next - at).Normalized();
            var n1 = new Vec2(d1.Y, -d1.X);
            var n2 = new Vec2(d2.Y, -d2.X);
            var bisector = n1 + n2;
            var cos = Math.Max(0.2, (bisector.Length / 2));
            shifted.Add(at + bisector.Normalized() * (distance / cos));
        }
        var result = Loop.Polygon(shifted);
        return Math.Sign(result.Moments.Area) == Math.Sign(loop.Moments.Area) ? result : null;
    }

    /// <summary>
    /// Тело вращения профиля вокруг прямой эскиза (точка <paramref name="start"/>, единичное направление
    /// <paramref name="along"/>) на <paramref name="degrees"/> (с <paramref name="reverse"/> — в обратную сторону): призмы
    /// вдоль оси — кольцо или кольцевой сектор на каждую полосу профиля между соседними вершинами по оси;
    /// null — профиль пересекает ось.
    /// </summary>
    public static List<Prism>? Revolved(Frame frame, Profile profile, Vec2 start, Vec2 along, double degrees, bool reverse)
    {
        var normal = new Vec2(-along.Y, along.X);
        var points = profile.Loops.SelectMany(l => l.Polygon()).ToList();
        var distances = points.Select(p => normal.Dot(p - start)).ToList();
        if (distances.Min() < -1e-9 && distances.Max() > 1e-9) return null;
        var side = distances.Sum() >= 0 ? 1 : -1;
        // Ось призм — ось вращения; ось X призм — от оси к профилю.
        var axisOrigin = frame.ToWorld(start);
        var axisDirection = frame.DirectionToWorld(new Vec3(along.X, along.Y, 0));
        var radial = frame.DirectionToWorld(new Vec3(normal.X * side, normal.Y * side, 0));
        var sweep = degrees * Math.PI / 180;
        var prismFrame = Frame.Create(axisOrigin, axisDirection, radial).Rotated(axisOrigin, axisDirection, reverse ? -sweep : 0);
        var levels = points.Select(p => along.Dot(p - start)).Distinct().Order().ToList();
        var cuts = new List<double>();
        for (var i = 0; i < levels.Count; i++)
            if (i == 0 || levels[i] - cuts[^1] > 1e-6) cuts.Add(levels[i]);
        var result = new List<Prism>();
        for (var i = 0; i + 1 < cuts.Count; i++)
        {
            // Радиусы полосы — по пересечениям профиля с прямой посередине полосы.
            var middle = start + along * ((cuts[i] + cuts[i + 1]) / 2);
            var crossings = profile.Loops.SelectMany(l =>
            {
                var poly = l.Polygon();
                return poly.Select((p, k) => (A: p, B: poly[(k + 1) % poly.Count]));
            }).Select(e =>
            {
                var (ta, tb) = (along.Dot(e.A - middle), along.Dot(e.B - middle));
                if ((ta < 0) == (tb < 0) || Math.Abs(tb - ta) < 1e-15) return (double?)null;
                var p = e.A + (e.B - e.A) * (ta / (ta - tb));
                return Math.Abs(normal.Dot(p - start));
            }).OfType<double>().Order().ToList();
            for (var k = 0; k + 1 < crossings.Count; k += 2)
            {
                var (r0, r1) = (crossings[k], crossings[k + 1]);
                if (r1 - r0 < 1e-9) continue;
                result.Add(new Prism(prismFrame, Ring(r0, r1, sweep), cuts[i], cuts[i + 1]));
            }
        }
        return result.Count == 0 ? null : result;
    }

    /// <summary>Кольцо (или круг при r0 = 0) либо его сектор от оси X на угол <paramref name="sweep"/>.</summary>
    private static Profile Ring(double r0, double r1, double sweep)
    {
        if (sweep >= 2 * Math.PI - 1e-9)
            return r0 < 1e-9
                ? Model.Profile.Circle(default, r1)
                : new Profile([Loop.Circle(default, r1), Loop.Circle(default, r0).Reversed()]);
        var outer = new Arc2(default, r1, 0, sweep);
        if (r0 < 1e-9)
            return new Profile([new Loop([new Line2(default, outer.Start), outer, new Line2(outer.End, default)])]);
        var inner = new Arc2(default, r0, sweep, -sweep);
        return new Profile([new Loop([new Line2(inner.End, outer.Start), outer, new Line2(outer.End, inner.Start), inner])]);
    }

    /// <summary>Ломаная траектории по основным отрезкам, дугам и открытым ломаным эскиза — в осях детали.</summary>
    public static IEnumerable<Vec3> PathPoints(StandInSketch sketch)
    {
        if (sketch.Frame is not { } frame) return [];
        var pieces = new List<List<(double X, double Y)>>();
        foreach (var item in sketch.Drawing.Items.Where(i => i.LineStyle == SketchItem.MainStyle))
        {
            switch (item)
            {
                case SketchLine l:
                    pieces.Add([(l.X1, l.Y1), (l.X2, l.Y2)]);
                    break;
                case SketchArc a:
                    var steps = Math.Max(2, (int)Math.Ceiling(a.Sweep / 10));
                    pieces.Add([.. Enumerable.Range(0, steps + 1).Select(k =>
                    {
                        var angle = (a.Start + (a.Ccw ? 1 : -1) * a.Sweep * k / steps) * Math.PI / 180;
                        return (a.Xc + a.Radius * Math.Cos(angle), a.Yc + a.Radius * Math.Sin(angle));
                    })]);
                    break;
                case SketchPolyCurve { Closed: false } p:
                    pieces.Add([.. p.Points]);
                    break;
            }
        }
        if (pieces.Count == 0) return [];
        static bool Near((double X, double Y) a, (double X, double Y) b) =>
            Math.Abs(a.X - b.X) <= StandInSketch.JoinTolerance && Math.Abs(a.Y - b.Y) <= StandInSketch.JoinTolerance;
        // Начало — свободный конец, если он есть; куски сшиваются по совпадающим концам.
        var ends = pieces.SelectMany(p => new[] { p[0], p[^1] }).ToList();
        var first = pieces.FindIndex(p => ends.Count(e => Near(e, p[0])) == 1);
        if (first < 0) first = pieces.FindIndex(p => ends.Count(e => Near(e, p[^1])) == 1) is var j and >= 0 ? Flip(j) : 0;
        int Flip(int index)
        {
            pieces[index].Reverse();
            return index;
        }
        var chain = new List<(double X, double Y)>(pieces[first]);
        pieces.RemoveAt(first);
        while (pieces.Count > 0)
        {
            var k = pieces.FindIndex(p => Near(p[0], chain[^1]) || Near(p[^1], chain[^1]));
            if (k < 0) break;
            if (!Near(pieces[k][0], chain[^1])) pieces[k].Reverse();
            chain.AddRange(pieces[k].Skip(1));
            pieces.RemoveAt(k);
        }
        return chain.Select(p => frame.ToWorld(new Vec2(p.X, p.Y)));
    }
}
