// Подставной КОМПАС-3D: простая модель геометрии (призмы из контуров), а не САПР и не ядро геометрии.
// Замкнутый контур из отрезков и дуг и профиль из контуров (внешние и дырки) на плоскости эскиза.
namespace KompasStandIn.Model;

/// <summary>Замкнутый контур: звенья друг за другом, конец последнего — начало первого.</summary>
internal sealed class Loop
{
    /// <summary>Хорд на полную окружность при разбиении дуг (сетка, пересечения профилей).</summary>
    public const int CircleChords = 96;

    private AreaMoments? _moments;
    private Vec2[]? _polygon;
    private (Vec2 Min, Vec2 Max)? _bounds;

    public Loop(IEnumerable<Segment2> segments)
    {
        Segments = [.. segments];
        if (Segments.Count == 0) throw new ArgumentException("Пустой контур.");
        var tolerance = 1e-6 * Math.Max(1, Segments.Max(s => Math.Max(s.Start.Length, s.End.Length)));
        for (var i = 0; i < Segments.Count; i++)
            if ((Segments[i].End - Segments[(i + 1) % Segments.Count].Start).Length > tolerance)
                throw new ArgumentException($"Контур не замкнут: звено {i} не доходит до начала следующего.");
    }

    public IReadOnlyList<Segment2> Segments { get; }

    /// <summary>Прямоугольник по двум углам, обход против часовой стрелки.</summary>
    public static Loop Rectangle(Vec2 min, Vec2 max) => Polygon([min, new(max.X, min.Y), max, new(min.X, max.Y)]);

    public static Loop Circle(Vec2 centre, double radius) => new([Arc2.Circle(centre, radius)]);

    /// <summary>Многоугольник по вершинам (без повтора первой).</summary>
    public static Loop Polygon(IReadOnlyList<Vec2> points) =>
        new(points.Select((p, i) => (Segment2)new Line2(p, points[(i + 1) % points.Count])));

    /// <summary>Интегралы области, обойдённой контуром (против часовой стрелки — со знаком плюс).</summary>
    public AreaMoments Moments => _moments ??= Segments.Aggregate(default(AreaMoments), (m, s) => m + s.Moments());

    public bool IsCounterClockwise => Moments.Area > 0;

    public Loop Reversed() => new(Segments.Reverse().Select(s => s.Reversed()));

    /// <summary>Вершины ломаной: дуги разбиты хордами (<see cref="CircleChords"/> на окружность).</summary>
    public IReadOnlyList<Vec2> Polygon() => _polygon ??= Segments.SelectMany(s =>
    {
        var n = s.Chords(CircleChords);
        return Enumerable.Range(0, n).Select(k => s.PointAt((double)k / n));
    }).ToArray();

    public Loop Scaled(double sx, double sy) => new(Segments.Select(s => s.Scaled(sx, sy)));

    /// <summary>Точка внутри ломаной контура (с отсевом по её габариту).</summary>
    public bool Encloses(Vec2 p)
    {
        var (min, max) = _bounds ??= Polygons.Bounds(Polygon());
        return p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y && Polygons.Contains(Polygon(), p);
    }
}

/// <summary>
/// Профиль — область на плоскости эскиза, ограниченная контурами: внешние обходятся против часовой
/// стрелки, дырки — по часовой (материал всегда слева от обхода). Направление задаёт вложенность.
/// </summary>
internal sealed class Profile
{
    private AreaMoments? _moments;
    private List<Vec2[]>? _triangles;

    public Profile(IEnumerable<Loop> loops)
    {
        var list = loops.ToList();
        if (list.Count == 0) throw new ArgumentException("Профиль без контуров.");
        Loops = list.Select((loop, i) =>
        {
            var probe = loop.Polygon()[0];
            var depth = list.Where((other, j) => j != i && Polygons.Contains(other.Polygon(), probe)).Count();
            return loop.IsCounterClockwise == (depth % 2 == 0) ? loop : loop.Reversed();
        }).ToList();
    }

    public IReadOnlyList<Loop> Loops { get; }

    public static Profile Rectangle(Vec2 min, Vec2 max) => new([Loop.Rectangle(min, max)]);

    public static Profile Circle(Vec2 centre, double radius) => new([Loop.Circle(centre, radius)]);

    public AreaMoments Moments => _moments ??= Loops.Aggregate(default(AreaMoments), (m, l) => m + l.Moments);

    public double Area => Moments.Area;

    /// <summary>Точка внутри профиля (по ломаным контуров, правило чётности).</summary>
    public bool Contains(Vec2 p)
    {
        var inside = false;
        foreach (var loop in Loops)
            if (loop.Encloses(p)) inside = !inside;
        return inside;
    }

    /// <summary>Треугольники профиля (против часовой стрелки) — они же выпуклые куски для пересечений.</summary>
    public IReadOnlyList<Vec2[]> Triangles => _triangles ??= Triangulate([]);

    /// <summary>Треугольники профиля с дополнительными дырками (многоугольники строго внутри материала).</summary>
    public List<Vec2[]> Triangulate(IEnumerable<IReadOnlyList<Vec2>> extraHoles)
    {
        var outers = Loops.Where(l => l.IsCounterClockwise).Select(l => l.Polygon()).ToList();
        var holes = Loops.Where(l => !l.IsCounterClockwise).Select(l => l.Polygon())
            .Concat(extraHoles.Select(h => AreaMoments.OfPolygon(h).Area > 0 ? h.Reverse().ToArray() : h)).ToList();
        var owned = outers.ToDictionary(o => o, _ => new List<IReadOnlyList<Vec2>>());
        foreach (var hole in holes)
        {
            var owner = outers.Where(o => Polygons.Contains(o, hole[0]))
                .MinBy(o => AreaMoments.OfPolygon(o).Area);
            if (owner is not null) owned[owner].Add(hole);
        }
        return outers.SelectMany(o => Polygons.Triangulate(o, owned[o])).ToList();
    }

    /// <summary>
    /// Часть профиля, где n·p ≤ c (дуги режутся точно). Куски контуров, оставшиеся по эту сторону,
    /// соединяются отрезками по линии реза в порядке вдоль неё; null — профиль целиком по другую сторону.
    /// </summary>
    public Profile? ClipByHalfPlane(Vec2 n, double c)
    {
        var length = n.Length;
        (n, c) = (n / length, c / length);
        var kept = new List<Loop>();
        var chains = new List<List<Segment2>>();
        foreach (var loop in Loops)
        {
            var pieces = new List<(Segment2 Part, bool In)>();
            foreach (var s in loop.Segments)
            {
                var from = 0.0;
                foreach (var t in s.Crossings(n, c).Append(1.0))
                {
                    var part = from == 0 && t == 1 ? s : s.Part(from, t);
                    pieces.Add((part, n.Dot(part.PointAt(0.5)) < c));
                    from = t;
                }
            }
            if (pieces.All(p => p.In)) kept.Add(loop);
            if (pieces.All(p => p.In) || !pieces.Any(p => p.In)) continue;
            var start = Enumerable.Range(0, pieces.Count).First(i => pieces[i].In && !pieces[(i + pieces.Count - 1) % pieces.Count].In);
            List<Segment2>? chain = null;
            for (var k = 0; k < pieces.Count; k++)
            {
                var (part, inside) = pieces[(start + k) % pieces.Count];
                if (inside) (chain ??= []).Add(part);
                else if (chain is not null) { chains.Add(chain); chain = null; }
            }
            if (chain is not null) chains.Add(chain);
        }

        // Вдоль линии реза в направлении d материал слева: каждый выход на линию соединяется с ближайшим
        // по d входом.
        var d = new Vec2(-n.Y, n.X);
        var next = new int[chains.Count];
        var taken = new bool[chains.Count];
        foreach (var i in Enumerable.Range(0, chains.Count).OrderBy(i => d.Dot(chains[i][^1].End)))
        {
            var exit = d.Dot(chains[i][^1].End);
            var free = Enumerable.Range(0, chains.Count).Where(j => !taken[j]).ToList();
            var j = free.Where(j => d.Dot(chains[j][0].Start) >= exit - 1e-9).DefaultIfEmpty(free[0])
                .MinBy(j => d.Dot(chains[j][0].Start));
            (next[i], taken[j]) = (j, true);
        }
        var visited = new bool[chains.Count];
        for (var i = 0; i < chains.Count; i++)
        {
            if (visited[i]) continue;
            var segments = new List<Segment2>();
            for (var j = i; !visited[j]; j = next[j])
            {
                visited[j] = true;
                segments.AddRange(chains[j]);
                var (from, to) = (chains[j][^1].End, chains[next[j]][0].Start);
                if ((to - from).Length > 1e-12) segments.Add(new Line2(from, to));
            }
            kept.Add(new Loop(Merge(segments)));
        }
        return kept.Count == 0 ? null : new Profile(kept);
    }

    /// <summary>Соседние куски одной окружности или одной прямой снова становятся одним звеном.</summary>
    private static List<Segment2> Merge(List<Segment2> segments)
    {
        var result = new List<Segment2>();
        foreach (var s in segments)
            if (result.Count > 0 && Join(result[^1], s) is { } joined) result[^1] = joined;
            else result.Add(s);
        while (result.Count > 1 && Join(result[^1], result[0]) is { } wrapped)
        {
            result[0] = wrapped;
            result.RemoveAt(result.Count - 1);
        }
        return result;
    }

    private static Segment2? Join(Segment2 a, Segment2 b) => (a, b) switch
    {
        (Arc2 x, Arc2 y) when (x.Centre - y.Centre).Length <= 1e-9 && Math.Abs(x.Radius - y.Radius) <= 1e-9 &&
            Math.Sign(x.Sweep) == Math.Sign(y.Sweep) => new Arc2(x.Centre, x.Radius, x.StartAngle, x.Sweep + y.Sweep),
        (Line2 x, Line2 y) when Math.Abs((x.B - x.A).Normalized().Cross((y.B - y.A).Normalized())) <= 1e-12 &&
            (x.B - x.A).Dot(y.B - y.A) > 0 => new Line2(x.A, y.B),
        _ => null
    };

    /// <summary>Масштаб от начала координат эскиза (дуги — только при одинаковом масштабе по осям).</summary>
    public Profile Scaled(double sx, double sy) => new(Loops.Select(l => l.Scaled(sx, sy)));
}
