// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Пересчёт тел по дереву: объекты дерева
// по порядку вкладывают в тела призмы (приклеить, вырезать); копии (массивы, зеркала) повторяют вклад исходных
// операций, пропуская его через перенос, поворот или отражение. Приклеенная призма сливается с телами, которых
// касается её габарит, иначе становится новым телом; вырез вычитается из тел, чей габарит он задевает (из того,
// что в них стояло до него).
// Грань и ребро, на которые опирается операция, запоминаются точкой и направлением и находятся заново.
using System.Text.Json.Nodes;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Преобразование копии: точки, направления и призмы (перенос, поворот, отражение и их цепочки).</summary>
internal sealed class StandInMotion
{
    private readonly Func<Vec3, Vec3> _point;
    private readonly Func<Vec3, Vec3> _direction;
    private readonly Func<Prism, Prism> _prism;

    private StandInMotion(Func<Vec3, Vec3> point, Func<Vec3, Vec3> direction, Func<Prism, Prism> prism) =>
        (_point, _direction, _prism) = (point, direction, prism);

    public static readonly StandInMotion Identity = new(p => p, d => d, p => p);

    public static StandInMotion Translation(Vec3 offset) => new(p => p + offset, d => d, p => p.Translated(offset));

    /// <summary>Поворот вокруг оси через <paramref name="point"/> с единичным направлением <paramref name="axis"/> на угол (рад).</summary>
    public static StandInMotion Rotation(Vec3 point, Vec3 axis, double angle) =>
        new(p => point + (p - point).RotatedAbout(axis, angle), d => d.RotatedAbout(axis, angle), p => p.Rotated(point, axis, angle));

    /// <summary>Отражение в плоскости: у призмы отражённая система левая — ось Z переворачивается вместе с пределами.</summary>
    public static StandInMotion Reflection(Plane3 plane)
    {
        Vec3 Point(Vec3 p) => p - plane.Normal * (2 * plane.SignedDistance(p));
        Vec3 Direction(Vec3 d) => d - plane.Normal * (2 * d.Dot(plane.Normal));
        Prism Map(Prism prism)
        {
            var f = prism.Frame;
            var frame = Frame.Create(Point(f.Origin), -Direction(f.Z), Direction(f.X));
            return new Prism(frame, prism.Profile, -prism.Z1, -prism.Z0);
        }
        return new(Point, Direction, Map);
    }

    public Vec3 Map(Vec3 point) => _point(point);

    public Vec3 MapDirection(Vec3 direction) => _direction(direction);

    public Prism Map(Prism prism) => _prism(prism);

    /// <summary>Сначала <paramref name="inner"/>, потом это преобразование.</summary>
    public StandInMotion After(StandInMotion inner) =>
        new(p => _point(inner._point(p)), d => _direction(inner._direction(d)), p => _prism(inner._prism(p)));
}

/// <summary>Тело на время пересчёта: геометрия и операции, которые его строили.</summary>
internal sealed record StandInBodyState(ModelBody Shape, IReadOnlyList<StandInEntity> Makers);

/// <summary>Пересчёт тел детали по дереву.</summary>
internal sealed class StandInBuild
{
    private const double Touch = 1e-6;

    internal List<StandInBodyState> Bodies { get; } = [];

    /// <summary>Операция, вложившая призму (приклеила или вырезала): по ней грань знает, какая операция её дала.</summary>
    internal Dictionary<Prism, StandInEntity> Origins { get; } = [];

    /// <summary>Объект дерева, чей вклад сейчас считается (у массива — сам массив, не копируемая операция).</summary>
    internal StandInEntity? Current { get; set; }

    /// <summary>Преобразование копии; <see cref="StandInMotion.Identity"/> — вклад самой операции.</summary>
    internal StandInMotion Motion { get; set; } = StandInMotion.Identity;

    /// <summary>Вклад не удался: код ошибки построения у текущего объекта (его вклад отменяется).</summary>
    internal void Fail(int code)
    {
        if (Current is not null && Current.Error == 0) Current.Error = code;
    }

    /// <summary>Приклеить призму: к телам, которых она касается (они сливаются), или новым телом.</summary>
    internal void Add(Prism prism)
    {
        prism = Motion.Map(prism);
        Origins[prism] = Current!;
        var box = prism.Box;
        var touched = Bodies.Where(b => b.Shape.Box.Gap(box) <= Touch).ToList();
        if (touched.Count == 0)
        {
            Bodies.Add(new StandInBodyState(ModelBody.Of(prism), Makers([])));
            return;
        }
        var merged = touched.Skip(1).Aggregate(touched[0].Shape, (shape, other) => shape.Joined(other.Shape)).Add(prism);
        var at = Bodies.IndexOf(touched[0]);
        Bodies[at] = new StandInBodyState(merged, Makers(touched.SelectMany(b => b.Makers)));
        foreach (var other in touched.Skip(1)) Bodies.Remove(other);
    }

    /// <summary>Вырезать призму из тел, чей габарит она задевает; false — не задела ни одного.</summary>
    internal bool Cut(Prism prism)
    {
        prism = Motion.Map(prism);
        Origins[prism] = Current!;
        var box = prism.Box;
        var any = false;
        for (var i = 0; i < Bodies.Count; i++)
        {
            var body = Bodies[i];
            if (body.Shape.Box.Intersect(box) is var common && (common.IsEmpty || common.Volume <= 0)) continue;
            Bodies[i] = new StandInBodyState(body.Shape.Cut(prism), Makers(body.Makers));
            any = true;
        }
        return any;
    }

    /// <summary>Вырезать призму (<paramref name="cut"/>) или приклеить её.</summary>
    internal void Put(Prism prism, bool cut)
    {
        if (cut) Cut(prism);
        else Add(prism);
    }

    /// <summary>Заменить геометрию тела (зеркало тела, правки граней и тел).</summary>
    internal void Replace(int index, ModelBody shape) =>
        Bodies[index] = new StandInBodyState(shape, Makers(Bodies[index].Makers));

    private IReadOnlyList<StandInEntity> Makers(IEnumerable<StandInEntity> before) =>
        [.. before.Append(Current).OfType<StandInEntity>().Distinct()];

    /// <summary>Размах тел вдоль <paramref name="direction"/> от точки <paramref name="origin"/>; (0, 0) — тел нет.</summary>
    internal (double Min, double Max) Extent(Vec3 direction, Vec3 origin)
    {
        var all = Bodies.SelectMany(b => b.Shape.Positives).Select(p => p.Extent(direction)).ToList();
        if (all.Count == 0) return (0, 0);
        var o = direction.Dot(origin);
        return (all.Min(e => e.Min) - o, all.Max(e => e.Max) - o);
    }

    /// <summary>Грань нынешних тел, на которой лежит точка ключа; null — такой нет.</summary>
    internal ModelFace? Face(StandInFaceKey key) =>
        Bodies.SelectMany(b => b.Shape.Faces).Select(f => (Face: f, Distance: key.Distance(f)))
            .Where(c => c.Distance <= StandInFaceKey.Tolerance).OrderBy(c => c.Distance).Select(c => c.Face).FirstOrDefault();

    /// <summary>Ребро нынешних тел по ключу и его тело; null — такого нет.</summary>
    internal (int Body, ModelEdge Edge)? Edge(StandInEdgeKey key)
    {
        var found = Bodies.SelectMany((b, i) => b.Shape.Edges.Select(e => (Body: i, Edge: e, Distance: key.Distance(e))))
            .Where(c => c.Distance <= StandInEdgeKey.Tolerance).OrderBy(c => c.Distance).Take(1).ToList();
        return found.Count == 0 ? null : (found[0].Body, found[0].Edge);
    }
}

/// <summary>Грань, запомненная точкой на ней и нормалью в этой точке.</summary>
internal sealed record StandInFaceKey(Vec3 Point, Vec3 Normal)
{
    public const double Tolerance = 1e-4;

    public static StandInFaceKey? Of(object? face) =>
        face is StandInFace f ? new StandInFaceKey(f.Geometry.Point, f.Geometry.Normal) : null;

    /// <summary>Расстояние от точки до грани; у плоской грани с другой нормалью — бесконечность.</summary>
    public double Distance(ModelFace face)
    {
        if (face.Kind == FaceKind.Planar && face.Normal.Dot(Normal) < 1 - 1e-6) return double.PositiveInfinity;
        return Measure.Distance(Point, face).Distance;
    }

    public JsonNode Store() => new JsonArray(Point.X, Point.Y, Point.Z, Normal.X, Normal.Y, Normal.Z);

    public static StandInFaceKey? Load(JsonNode? data) =>
        data is JsonArray { Count: 6 } a && a.Select(n => (double?)n ?? double.NaN).ToArray() is var v
            ? new StandInFaceKey(new Vec3(v[0], v[1], v[2]), new Vec3(v[3], v[4], v[5]))
            : null;
}

/// <summary>Ребро, запомненное серединой и точками на концах.</summary>
internal sealed record StandInEdgeKey(Vec3 Start, Vec3 Middle, Vec3 End)
{
    public const double Tolerance = 1e-4;

    public static StandInEdgeKey? Of(object? edge) =>
        edge is StandInEdge e ? new StandInEdgeKey(e.Geometry.Start, e.Geometry.Mid, e.Geometry.End) : null;

    /// <summary>Наибольшее из расстояний от трёх точек ключа до ломаной ребра.</summary>
    public double Distance(ModelEdge edge) => new[] { Start, Middle, End }.Max(p => Measure.Distance(p, edge).Distance);

    public JsonNode Store() => new JsonArray(Start.X, Start.Y, Start.Z, Middle.X, Middle.Y, Middle.Z, End.X, End.Y, End.Z);

    public static StandInEdgeKey? Load(JsonNode? data) =>
        data is JsonArray { Count: 9 } a && a.Select(n => (double?)n ?? double.NaN).ToArray() is var v
            ? new StandInEdgeKey(new Vec3(v[0], v[1], v[2]), new Vec3(v[3], v[4], v[5]), new Vec3(v[6], v[7], v[8]))
            : null;
}
