// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Скругление и фаска рёбер: у прямого
// выпуклого ребра между плоскими гранями из тела вырезается призма вдоль ребра — уголок без четверти круга
// (скругление) или треугольник (фаска); размер, который не вмещает соседняя грань (поперёк ребра), —
// отказ Create(). Кривые и вогнутые рёбра только записываются: тело не меняется.
using System.Text.Json.Nodes;
using Kompas6API5;
using Kompas6Constants3D;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Общее у скругления и фаски: рёбра (ключами) и вырез вдоль каждого.</summary>
internal abstract class StandInEdgeFeature(StandInPart part, Obj3dType kind) : StandInOperation(part, kind)
{
    protected readonly StandInEntityList Edges = new() { Accepts = o => o is StandInEdge };
    private List<StandInEdgeKey>? _keys;

    public bool tangent { get; set; }

    public object? array() => Edges;

    /// <summary>Рёбра ключами: записанные при чтении файла или снятые с переданных рёбер.</summary>
    protected IReadOnlyList<StandInEdgeKey> Keys => _keys ??= [.. Edges.Items.Select(StandInEdgeKey.Of).OfType<StandInEdgeKey>()];

    protected override bool Defined => Edges.GetCount() > 0;

    /// <summary>Поперечное сечение выреза в осях ребра: t1, t2 — единичные направления в плоскости сечения вдоль
    /// граней от ребра; null — размер не вмещается. Код ошибки — <see cref="TooLarge"/>.</summary>
    protected abstract Loop? Section(Vec2 t1, Vec2 t2, double widthA, double widthB);

    /// <summary>Код ошибки «размер слишком велик».</summary>
    protected abstract int TooLarge { get; }

    internal override void Apply(StandInBuild build)
    {
        foreach (var key in Keys)
        {
            if (build.Edge(key) is not var (bodyIndex, edge))
            {
                build.Fail(35);
                return;
            }
            if (edge.Kind != EdgeKind.Line || edge.Convexity != EdgeConvexity.Convex) continue;
            var faces = build.Bodies[bodyIndex].Shape.Faces;
            var (a, b) = (faces[edge.FaceA], faces[edge.FaceB]);
            if (a.Kind != FaceKind.Planar || b.Kind != FaceKind.Planar) continue;
            var d = (edge.End - edge.Start).Normalized();
            // Вдоль каждой грани от ребра — внутрь грани: поперёк ребра и в сторону от нормали другой грани.
            var t1 = a.Normal.Cross(d).Normalized();
            if (t1.Dot(b.Normal) > 0) t1 = -t1;
            var t2 = b.Normal.Cross(d).Normalized();
            if (t2.Dot(a.Normal) > 0) t2 = -t2;
            double Width(ModelFace face, Vec3 t) =>
                face.Triangles.SelectMany(tr => new[] { tr.A, tr.B, tr.C }).Max(p => t.Dot(p - edge.Start));
            var frame = Frame.Create(edge.Start, d, t1);
            var local = frame.DirectionToLocal(t2);
            var section = Section(new Vec2(1, 0), new Vec2(local.X, local.Y).Normalized(), Width(a, t1), Width(b, t2));
            if (section is null)
            {
                build.Fail(TooLarge);
                return;
            }
            build.Cut(new Prism(frame, new Profile([section]), 0, edge.Length));
        }
    }

    protected void StoreEdges(JsonObject data) => data["edges"] = new JsonArray([.. Keys.Select(k => k.Store())]);

    protected void LoadEdges(JsonObject data) =>
        _keys = [.. (data["edges"] as JsonArray ?? []).Select(StandInEdgeKey.Load).OfType<StandInEdgeKey>()];

    protected override bool Build()
    {
        _keys = null;
        return base.Build();
    }
}

/// <summary>Скругление рёбер.</summary>
internal sealed class StandInFillet(StandInPart part) : StandInEdgeFeature(part, Obj3dType.o3d_fillet), ksFilletDefinition
{
    public double radius { get; set; }

    protected override string DefaultName => "Скругление";

    protected override IEnumerable<(string Note, double Value)> Parameters => [("Радиус", radius)];

    protected override int TooLarge => 44;

    protected override Loop? Section(Vec2 t1, Vec2 t2, double widthA, double widthB)
    {
        var r = P("Радиус", radius);
        var alpha = Math.Acos(Math.Clamp(t1.Dot(t2), -1, 1));
        if (!(r > 0) || alpha < 1e-6 || alpha > Math.PI - 1e-6) return null;
        // Касания на гранях — на расстоянии r·ctg(α/2) от ребра; центр — на биссектрисе.
        var reach = r / Math.Tan(alpha / 2);
        if (reach > widthA + 1e-9 || reach > widthB + 1e-9) return null;
        var (p1, p2) = (t1 * reach, t2 * reach);
        var centre = (t1 + t2).Normalized() * (r / Math.Sin(alpha / 2));
        var (a1, a2) = ((p1 - centre).Angle, (p2 - centre).Angle);
        var sweep = a2 - a1;
        while (sweep > Math.PI) sweep -= 2 * Math.PI;
        while (sweep < -Math.PI) sweep += 2 * Math.PI;
        var arc = new Arc2(centre, r, a1, sweep);
        return new Loop([new Line2(default, p1), arc, new Line2(arc.End, default)]);
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["radius"] = radius;
        data["tangent"] = tangent;
        StoreEdges(data);
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        radius = (double?)data["radius"] ?? 0;
        tangent = (bool?)data["tangent"] ?? false;
        LoadEdges(data);
        return true;
    }
}

/// <summary>Фаска рёбер.</summary>
internal sealed class StandInChamfer(StandInPart part) : StandInEdgeFeature(part, Obj3dType.o3d_chamfer), ksChamferDefinition
{
    private (bool ByTwoSides, double First, double Second) _legs;

    protected override string DefaultName => "Фаска";

    public bool SetChamferParam(bool byTwoSides, double distance1, double distance2)
    {
        _legs = (byTwoSides, distance1, distance2);
        return true;
    }

    public bool GetChamferParam(out bool byTwoSides, out double distance1, out double distance2)
    {
        (byTwoSides, distance1, distance2) = (_legs.ByTwoSides, P("Длина 1", _legs.First), P("Длина 2", _legs.Second));
        return true;
    }

    protected override IEnumerable<(string Note, double Value)> Parameters => [("Длина 1", _legs.First), ("Длина 2", _legs.Second)];

    protected override int TooLarge => 43;

    protected override Loop? Section(Vec2 t1, Vec2 t2, double widthA, double widthB)
    {
        var first = P("Длина 1", _legs.First);
        var second = _legs.ByTwoSides ? P("Длина 2", _legs.Second) : first;
        if (!(first > 0 && second > 0) || first > widthA + 1e-9 || second > widthB + 1e-9) return null;
        return Loop.Polygon([default, t1 * first, t2 * second]);
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["legs"] = new JsonArray(_legs.ByTwoSides, _legs.First, _legs.Second);
        data["tangent"] = tangent;
        StoreEdges(data);
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        if (data["legs"] is JsonArray { Count: 3 } l) _legs = ((bool?)l[0] ?? true, (double?)l[1] ?? 0, (double?)l[2] ?? 0);
        tangent = (bool?)data["tangent"] ?? false;
        LoadEdges(data);
        return true;
    }
}
