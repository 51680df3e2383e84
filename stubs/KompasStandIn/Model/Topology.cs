// Подставной КОМПАС-3D: простая модель геометрии (призмы из контуров), а не САПР и не ядро геометрии.
// Грани, рёбра и сетка тела по его призмам — без общего B-rep: каждая призма даёт свои грани.
namespace KompasStandIn.Model;

/// <summary>
/// Грани, рёбра и треугольники тела. Правила (простые и одни для всех тел):
/// <list type="bullet">
/// <item>положительная призма даёт нижний и верхний торцы и по боковой грани на звено профиля; грани
/// перекрывающихся положительных призм не сливаются и не обрезаются друг другом;</item>
/// <item>вырез, лежащий внутри одной положительной призмы («карман»: оси параллельны, один контур, контур
/// строго внутри материала, не перекрывает другие карманы той же призмы), даёт боковые грани только на
/// общей с ней высоте и дно там, где кончается внутри неё; в торцах призмы, до которых он доходит, — дырка;
/// рёбра по краю дырки выпуклые, по дну кармана — вогнутые;</item>
/// <item>любой другой вырез даёт все свои грани целиком (с нормалями внутрь выреза, все рёбра вогнутые)
/// и в сетку не входит;</item>
/// <item>сетка тела (экспорт) — треугольники граней положительных призм и карманов, отсечённые плоскостями
/// тела (место реза косой плоскостью сеткой не закрывается).</item>
/// </list>
/// Порядок: по призмам (положительные, затем вырезы), в призме — нижний торец, верхний, боковые по звеньям.
/// </summary>
internal sealed class BodyTopology
{
    private const double Tolerance = 1e-7;

    private readonly List<ModelFace> _faces = [];
    private readonly List<ModelEdge> _edges = [];
    private readonly List<Triangle3> _mesh = [];

    public IReadOnlyList<ModelFace> Faces => _faces;
    public IReadOnlyList<ModelEdge> Edges => _edges;
    public IReadOnlyList<Triangle3> Mesh => _mesh;

    /// <summary>Карман: призма-хозяин, общая высота в её координатах и контур выреза в её плоскости XY.</summary>
    private sealed record Pocket(int Host, double Z0, double Z1, Vec2[] Polygon, List<Vec2[]> Pieces, Vec2 Centroid, double Area)
    {
        public bool ReachesBottom(Prism host) => Z0 <= host.Z0 + Tolerance;
        public bool ReachesTop(Prism host) => Z1 >= host.Z1 - Tolerance;
    }

    /// <summary>Конец боковых граней: свой торец (с дырками карманов) или край дырки в торце хозяина.</summary>
    private readonly record struct End(int? HostFace, IReadOnlyList<Pocket> Holes)
    {
        public static End Own(IReadOnlyList<Pocket> holes) => new(null, holes);
        public static End Rim(int hostFace) => new(hostFace, []);
    }

    public static BodyTopology Build(ModelBody body)
    {
        var t = new BodyTopology();
        var pockets = new List<Pocket?>();
        foreach (var cut in body.Cuts) pockets.Add(FindHost(body, cut, pockets));

        var caps = new (int Bottom, int Top)[body.Positives.Count];
        for (var i = 0; i < body.Positives.Count; i++)
        {
            var p = body.Positives[i];
            var mine = pockets.OfType<Pocket>().Where(k => k.Host == i).ToList();
            caps[i] = t.AddSkin(p, p.Z0, p.Z1, inner: false, meshed: true,
                End.Own(mine.Where(k => k.ReachesBottom(p)).ToList()), End.Own(mine.Where(k => k.ReachesTop(p)).ToList()));
        }

        for (var i = 0; i < body.Cuts.Count; i++)
        {
            var cut = body.Cuts[i];
            if (pockets[i] is not { } pocket)
            {
                t.AddSkin(cut, cut.Z0, cut.Z1, inner: true, meshed: false, End.Own([]), End.Own([]));
                continue;
            }
            var host = body.Positives[pocket.Host];
            var lower = pocket.ReachesBottom(host) ? End.Rim(caps[pocket.Host].Bottom) : End.Own([]);
            var upper = pocket.ReachesTop(host) ? End.Rim(caps[pocket.Host].Top) : End.Own([]);
            var a = cut.Frame.ToLocal(host.Frame.ToWorld(new Vec3(0, 0, pocket.Z0))).Z;
            var b = cut.Frame.ToLocal(host.Frame.ToWorld(new Vec3(0, 0, pocket.Z1))).Z;
            if (a < b) t.AddSkin(cut, a, b, inner: true, meshed: true, lower, upper);
            else t.AddSkin(cut, b, a, inner: true, meshed: true, upper, lower);
        }

        for (var i = 0; i < t._faces.Count; i++)
        {
            var index = i;
            t._faces[i] = t._faces[i] with { Edges = t._edges.Where(e => e.FaceA == index || e.FaceB == index).Select(e => e.Index).ToList() };
        }
        foreach (var clip in body.Clips)
        {
            var clipped = t._mesh.SelectMany(tr => ClipTriangle(tr, clip)).ToList();
            t._mesh.Clear();
            t._mesh.AddRange(clipped);
        }
        return t;
    }

    /// <summary>Положительная призма, в которой вырез — карман (см. правила в описании класса); null — не карман.</summary>
    private static Pocket? FindHost(ModelBody body, Prism cut, List<Pocket?> earlier)
    {
        if (cut.Profile.Loops.Count != 1) return null;
        for (var h = 0; h < body.Positives.Count; h++)
        {
            var host = body.Positives[h];
            if (!cut.IsParallelTo(host.Frame)) continue;
            var (a, b) = cut.RangeIn(host.Frame);
            var (z0, z1) = (Math.Max(a, host.Z0), Math.Min(b, host.Z1));
            if (z1 - z0 <= Tolerance) continue;
            var polygon = cut.Profile.Loops[0].Polygon().Select(v => cut.PointIn(host.Frame, v)).ToArray();
            if (!polygon.All(host.Profile.Contains)) continue;
            if (host.Profile.Loops.Any(l => Polygons.Contains(polygon, l.Polygon()[0]))) continue;
            var pieces = cut.PiecesIn(host.Frame);
            if (earlier.OfType<Pocket>().Any(k => k.Host == h && k.Z0 < z1 && z0 < k.Z1 && Polygons.Intersect(k.Pieces, pieces).Count > 0))
                continue;
            var centroid = cut.PointIn(host.Frame, cut.Profile.Moments.Centroid);
            return new Pocket(h, z0, z1, polygon, pieces, centroid, cut.Profile.Area);
        }
        return null;
    }

    /// <summary>Грани и рёбра призмы на высоте [za, zb] её системы; возвращает индексы граней у нижнего и верхнего концов.</summary>
    private (int Bottom, int Top) AddSkin(Prism prism, double za, double zb, bool inner, bool meshed, End lower, End upper)
    {
        var first = _faces.Count;
        var bottom = lower.HostFace ?? AddCap(prism, za, top: false, inner, lower.Holes);
        var top = upper.HostFace ?? AddCap(prism, zb, top: true, inner, upper.Holes);
        var loops = prism.Profile.Loops;
        var sides = loops.Select((loop, li) => loop.Segments.Select((_, si) => AddSide(prism, li, si, za, zb, inner)).ToArray()).ToArray();
        if (meshed) _mesh.AddRange(_faces.Skip(first).SelectMany(f => f.Triangles));

        // Торцевое ребро выпукло у положительной призмы и по краю дырки кармана, вогнуто по дну выреза.
        var lowerConvexity = inner && lower.HostFace is null ? EdgeConvexity.Concave : EdgeConvexity.Convex;
        var upperConvexity = inner && upper.HostFace is null ? EdgeConvexity.Concave : EdgeConvexity.Convex;
        for (var li = 0; li < loops.Count; li++)
            for (var si = 0; si < loops[li].Segments.Count; si++)
                AddEdge(new PlanarCurve(prism.Frame, za, loops[li].Segments[si]), sides[li][si], bottom, lowerConvexity, Math.PI / 2);
        for (var li = 0; li < loops.Count; li++)
            for (var si = 0; si < loops[li].Segments.Count; si++)
                AddEdge(new PlanarCurve(prism.Frame, zb, loops[li].Segments[si]), sides[li][si], top, upperConvexity, Math.PI / 2);

        // Продольные рёбра на стыках звеньев: выпуклость по повороту обхода (материал слева; у выреза — справа).
        for (var li = 0; li < loops.Count; li++)
        {
            var segments = loops[li].Segments;
            if (segments.Count < 2) continue;
            for (var si = 0; si < segments.Count; si++)
            {
                var (s, next) = (segments[si], segments[(si + 1) % segments.Count]);
                var turn = s.TangentAt(1).Cross(next.TangentAt(0));
                var convexity = Math.Abs(turn) <= 1e-9 ? EdgeConvexity.Smooth
                    : (turn > 0) != inner ? EdgeConvexity.Convex : EdgeConvexity.Concave;
                var angle = Math.Acos(Math.Clamp(s.RightNormalAt(1).Dot(next.RightNormalAt(0)), -1, 1));
                var curve = new LineCurve(prism.Frame.ToWorld(s.End, za), prism.Frame.ToWorld(s.End, zb));
                AddEdge(curve, sides[li][si], sides[li][(si + 1) % segments.Count], convexity, angle);
            }
        }
        return (bottom, top);
    }

    private int AddCap(Prism prism, double z, bool top, bool inner, IReadOnlyList<Pocket> holes)
    {
        var f = prism.Frame;
        var m = prism.Profile.Moments;
        var area = m.Area - holes.Sum(h => h.Area);
        var centroid = (m.Centroid * m.Area - holes.Aggregate(default(Vec2), (s, h) => s + h.Centroid * h.Area)) / area;
        var triangles = prism.Profile.Triangulate(holes.Select(h => (IReadOnlyList<Vec2>)h.Polygon));
        var largest = triangles.MaxBy(tr => AreaMoments.OfPolygon(tr).Area)!;
        var outline = prism.Profile.Loops.Where(l => l.IsCounterClockwise).SelectMany(l => l.Segments);
        _faces.Add(new ModelFace
        {
            Index = _faces.Count,
            Kind = FaceKind.Planar,
            Area = area,
            Normal = (top ? f.Z : -f.Z) * (inner ? -1 : 1),
            Centre = f.ToWorld(centroid, z),
            Point = f.ToWorld((largest[0] + largest[1] + largest[2]) / 3, z),
            Box = outline.Aggregate(Box3.Empty, (b, s) => b.Union(new PlanarCurve(f, z, s).Box)),
            Inner = inner,
            Prism = prism,
            Role = top ? FaceRole.Top : FaceRole.Bottom,
            Triangles = triangles.Select(tr =>
            {
                var t3 = new Triangle3(f.ToWorld(tr[0], z), f.ToWorld(tr[1], z), f.ToWorld(tr[2], z));
                return top != inner ? t3 : t3.Flipped();
            }).ToList()
        });
        return _faces.Count - 1;
    }

    private int AddSide(Prism prism, int loop, int segment, double za, double zb, bool inner)
    {
        var f = prism.Frame;
        var s = prism.Profile.Loops[loop].Segments[segment];
        var sign = inner ? -1 : 1;
        var zm = (za + zb) / 2;
        var normal = s.RightNormalAt(0.5) * sign;
        var centre = s.PointAt(0.5);
        if (s is Arc2 arc)
        {
            // Центр тяжести дуги лежит на биссектрисе на расстоянии r·sin(α/2)/(α/2) от центра.
            var half = Math.Abs(arc.Sweep) / 2;
            var k = arc.IsFullCircle ? 0 : Math.Sin(half) / half;
            centre = arc.Centre + Vec2.FromAngle(arc.StartAngle + arc.Sweep / 2) * (arc.Radius * k);
        }
        var n = s.Chords(Loop.CircleChords);
        var points = Enumerable.Range(0, n + 1).Select(i => s.PointAt((double)i / n)).ToArray();
        var triangles = new List<Triangle3>(2 * n);
        for (var i = 0; i < n; i++)
        {
            var (a0, b0) = (f.ToWorld(points[i], za), f.ToWorld(points[i + 1], za));
            var (a1, b1) = (f.ToWorld(points[i], zb), f.ToWorld(points[i + 1], zb));
            triangles.Add(inner ? new(a0, b1, b0) : new(a0, b0, b1));
            triangles.Add(inner ? new(a0, a1, b1) : new(a0, b1, a1));
        }
        _faces.Add(new ModelFace
        {
            Index = _faces.Count,
            Kind = s is Arc2 ? FaceKind.Cylindrical : FaceKind.Planar,
            Area = s.Length * (zb - za),
            Normal = f.DirectionToWorld(new Vec3(normal.X, normal.Y, 0)),
            Centre = f.ToWorld(centre, zm),
            Point = f.ToWorld(s.PointAt(0.5), zm),
            Box = new PlanarCurve(f, za, s).Box.Union(new PlanarCurve(f, zb, s).Box),
            Axis = s is Arc2 a ? new FaceAxis(f.ToWorld(a.Centre, za), f.Z) : null,
            Radius = (s as Arc2)?.Radius ?? 0,
            Inner = inner,
            Prism = prism,
            Role = FaceRole.Side,
            Loop = loop,
            Segment = segment,
            Triangles = triangles
        });
        return _faces.Count - 1;
    }

    private void AddEdge(Curve3 curve, int faceA, int faceB, EdgeConvexity convexity, double facesAngle)
    {
        var arc = (curve as PlanarCurve)?.Segment as Arc2;
        var frame = (curve as PlanarCurve)?.Frame;
        _edges.Add(new ModelEdge
        {
            Index = _edges.Count,
            Kind = arc is null ? EdgeKind.Line : arc.IsFullCircle ? EdgeKind.Circle : EdgeKind.Arc,
            Curve = curve,
            Centre = arc is null ? null : frame!.ToWorld(arc.Centre, ((PlanarCurve)curve).Z),
            Radius = arc?.Radius ?? 0,
            Axis = arc is null ? null : frame!.Z,
            FaceA = faceA,
            FaceB = faceB,
            Convexity = convexity,
            FacesAngle = facesAngle
        });
    }

    /// <summary>Часть треугольника под плоскостью (веером, если отсечение дало четырёхугольник).</summary>
    private static IEnumerable<Triangle3> ClipTriangle(Triangle3 t, Plane3 plane)
    {
        Vec3[] v = [t.A, t.B, t.C];
        var kept = new List<Vec3>(4);
        for (var i = 0; i < 3; i++)
        {
            var (s, e) = (v[i], v[(i + 1) % 3]);
            var (ds, de) = (plane.SignedDistance(s), plane.SignedDistance(e));
            if (ds <= 0) kept.Add(s);
            if ((ds < 0 && de > 0) || (ds > 0 && de < 0)) kept.Add(s + (e - s) * (ds / (ds - de)));
        }
        for (var i = 1; i + 1 < kept.Count; i++) yield return new(kept[0], kept[i], kept[i + 1]);
    }
}
