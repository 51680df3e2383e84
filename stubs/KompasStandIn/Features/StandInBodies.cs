// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Тела детали и их грани, рёбра и
// вершины — объекты, отвечающие за оба API: грань — ksEntity, ksFaceDefinition и IFace; ребро — ksEntity,
// ksEdgeDefinition (с кривой ksCurve3D) и IEdge; вершина — ksEntity, ksVertexDefinition и IVertex; тело —
// ksBody и IBody7. Геометрия — из ядра (Model/): тело из призм, его грани и рёбра по BodyTopology.
// Объекты пересоздаются при каждом пересчёте дерева; номера — по порядку тел, в теле — по порядку ядра.
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Тело детали.</summary>
internal sealed partial class StandInBody : ksBody, IBody7, Body7
{
    private static int _lastReference = 5_000_000;
    private List<StandInFace>? _faces;
    private List<StandInEdge>? _edges;
    private List<StandInVertex>? _vertices;

    internal StandInBody(StandInPart part, ModelBody shape, IReadOnlyList<StandInEntity> makers, int number,
        IReadOnlyDictionary<Prism, StandInEntity> origins)
    {
        Part = part;
        Shape = shape;
        Makers = makers;
        Origins = origins;
        Name = $"Тело{number}";
    }

    internal StandInPart Part { get; }

    /// <summary>Геометрия тела (ядро).</summary>
    internal ModelBody Shape { get; }

    /// <summary>Операции дерева, построившие или изменившие тело.</summary>
    internal IReadOnlyList<StandInEntity> Makers { get; }

    /// <summary>Операция, вложившая призму (<see cref="StandInBuild.Origins"/> того же пересчёта).</summary>
    internal IReadOnlyDictionary<Prism, StandInEntity> Origins { get; }

    internal IReadOnlyList<StandInFace> Faces =>
        _faces ??= [.. Shape.Faces.Select(f => new StandInFace(this, f))];

    internal IReadOnlyList<StandInEdge> Edges =>
        _edges ??= [.. Shape.Edges.Select(e => new StandInEdge(this, e))];

    /// <summary>Вершины: концы незамкнутых рёбер, совпадающие точки — одна вершина.</summary>
    internal IReadOnlyList<StandInVertex> Vertices
    {
        get
        {
            if (_vertices is not null) return _vertices;
            var points = new List<Vec3>();
            foreach (var e in Shape.Edges.Where(e => e.Kind != EdgeKind.Circle))
                foreach (var p in new[] { e.Start, e.End })
                    if (!points.Any(q => q.DistanceTo(p) < 1e-7)) points.Add(p);
            return _vertices = [.. points.Select(p => new StandInVertex(this, p))];
        }
    }

    internal Box3 Box => Shape.Box;

    public string Name { get; set; }

    public int Reference { get; } = Interlocked.Increment(ref _lastReference);

    public bool Update() => true;

    /// <summary>
    /// Fixed true here; in KOMPAS the call gives false for a surface body, a kind of body this stub
    /// never builds.
    /// </summary>
    public bool IsSolid() => true;

    public bool GetGabarit(out double x1, out double y1, out double z1, out double x2, out double y2, out double z2)
    {
        var b = Box;
        (x1, y1, z1, x2, y2, z2) = (b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z);
        return !b.IsEmpty;
    }

    public object? FaceCollection() => new StandInEntityList().With(Faces);
}

/// <summary>Грань тела.</summary>
internal sealed partial class StandInFace : StandInEntity, ksFaceDefinition, IFace, IModelObject, IStandInPlanar
{
    private static int _lastReference = 6_000_000;

    internal StandInFace(StandInBody body, ModelFace geometry) : base(body.Part, Obj3dType.o3d_face)
    {
        Body = body;
        Geometry = geometry;
        MarkBuilt();
    }

    public StandInBody Body { get; }

    IBody7 IFace.Body => Body;

    /// <summary>Грань в ядре: вид, площадь, нормаль, центр, рёбра.</summary>
    internal ModelFace Geometry { get; }

    /// <summary>Операция, давшая грань (вложившая её призму); null — призма из правки тела.</summary>
    internal StandInEntity? Maker => Body.Origins.GetValueOrDefault(Geometry.Prism);

    protected override bool Build() => false;

    protected override string DefaultName => "Грань";

    public int Reference { get; } = Interlocked.Increment(ref _lastReference);

    public string Name { get => name; set => name = value ?? ""; }

    public ksObj3dTypeEnum ModelObjectType => ksObj3dTypeEnum.o3d_face;

    IPart7? IModelObject.Part => Part;

    object IFace.Part => Part;

    /// <summary>Плоская грань задаёт плоскость эскиза: начало — в центре грани, Z — внешняя нормаль.</summary>
    public Frame? PlaneFrame => Geometry.Kind == FaceKind.Planar ? Frame.FromNormal(Geometry.Centre, Geometry.Normal) : null;

    public bool IsPlanar() => Geometry.Kind == FaceKind.Planar;
    public bool IsCylinder() => Geometry.Kind == FaceKind.Cylindrical;
    /// <summary>
    /// Fixed false for cones, spheres, tori and NURBS surfaces, here and in the IFace properties
    /// below, because kernel faces are only planar or cylindrical; KOMPAS reports the real surface
    /// type of the face.
    /// </summary>
    public bool IsCone() => false;
    public bool IsSphere() => false;
    public bool IsTorus() => false;
    public bool IsNurbsSurface() => false;

    bool IFace.IsPlanar => IsPlanar();
    bool IFace.IsCylinder => IsCylinder();
    bool IFace.IsCone => false;
    bool IFace.IsSphere => false;
    bool IFace.IsTorus => false;
    bool IFace.IsNurbsSurface => false;

    public double Radius => Geometry.Radius;

    /// <summary>
    /// The units argument is ignored and the kernel area is returned as it is; in KOMPAS the
    /// argument selects the length units of the result, and the overload below ignores it the same
    /// way.
    /// </summary>
    public double GetArea(uint units) => Geometry.Area;

    public double GetArea(ksLengthUnitsEnum units) => Geometry.Area;

    public bool normalOrientation => true;

    public object? EdgeCollection() => new StandInEntityList().With(Geometry.Edges.Select(i => Body.Edges[i]));

    public bool GetCylinderParam(out double height, out double radius)
    {
        (height, radius) = (0, 0);
        if (Geometry.Kind != FaceKind.Cylindrical || Geometry.Axis is not { } axis) return false;
        var (min, max) = Geometry.Triangles.SelectMany(t => new[] { t.A, t.B, t.C })
            .Select(p => axis.Direction.Dot(p)).Aggregate((Min: double.PositiveInfinity, Max: double.NegativeInfinity),
                (m, d) => (Math.Min(m.Min, d), Math.Max(m.Max, d)));
        (height, radius) = (max - min, Geometry.Radius);
        return true;
    }
}

/// <summary>Ребро тела; его кривая — <see cref="StandInCurve"/>.</summary>
internal sealed partial class StandInEdge : StandInEntity, ksEdgeDefinition, IEdge, IModelObject, IStandInLinear
{
    private static int _lastReference = 7_000_000;

    internal StandInEdge(StandInBody body, ModelEdge geometry) : base(body.Part, Obj3dType.o3d_edge)
    {
        Body = body;
        Geometry = geometry;
        MarkBuilt();
    }

    internal StandInBody Body { get; }

    internal ModelEdge Geometry { get; }

    protected override bool Build() => false;

    protected override string DefaultName => "Ребро";

    public int Reference { get; } = Interlocked.Increment(ref _lastReference);

    public string Name { get => name; set => name = value ?? ""; }

    public ksObj3dTypeEnum ModelObjectType => ksObj3dTypeEnum.o3d_edge;

    IPart7? IModelObject.Part => Part;

    public (Vec3 Point, Vec3 Direction)? Line =>
        Geometry.Kind == EdgeKind.Line ? (Geometry.Start, (Geometry.End - Geometry.Start).Normalized()) : null;

    public bool IsStraight() => Geometry.Kind == EdgeKind.Line;
    public bool IsLineSeg() => Geometry.Kind == EdgeKind.Line;
    public bool IsCircle() => Geometry.Kind == EdgeKind.Circle;
    public bool IsArc() => Geometry.Kind == EdgeKind.Arc;
    public bool IsEllipseArc() => false;
    public bool IsEllipse() => false;
    public bool IsNurbs() => false;

    /// <summary>
    /// The units argument is ignored and the kernel length is returned unchanged; in KOMPAS the
    /// argument selects the units of the result.
    /// </summary>
    public double GetLength(uint units) => Geometry.Length;

    public object? GetCurve3D() => new StandInCurve(Geometry);

    public object? GetVertex(bool start)
    {
        if (Geometry.Kind == EdgeKind.Circle) return null;
        var p = start ? Geometry.Start : Geometry.End;
        return Body.Vertices.MinBy(v => v.Point.DistanceTo(p));
    }

    public object? GetAdjacentFace(bool first)
    {
        var index = first ? Geometry.FaceA : Geometry.FaceB;
        return index >= 0 && index < Body.Faces.Count ? Body.Faces[index] : null;
    }

    /// <summary>
    /// The parameter t is ignored because the kernel keeps one convexity and one faces angle per
    /// edge, here and in get_FacesAngle; KOMPAS evaluates both at the point of the edge that t
    /// gives.
    /// </summary>
    public ksEdgeAngleTypeEnum get_AngleType(double t) => Geometry.Convexity switch
    {
        EdgeConvexity.Convex => ksEdgeAngleTypeEnum.ksEdgeConvex,
        EdgeConvexity.Concave => ksEdgeAngleTypeEnum.ksEdgeConcave,
        _ => ksEdgeAngleTypeEnum.ksEdgeSmooth,
    };

    public double get_FacesAngle(double t) => Geometry.FacesAngle;
}

/// <summary>Кривая ребра: параметр от 0 до длины ребра.</summary>
internal sealed partial class StandInCurve(ModelEdge edge) : ksCurve3D
{
    internal ModelEdge Edge { get; } = edge;

    public double GetParamMin() => 0;

    public double GetParamMax() => Edge.Length;

    public bool GetPoint(double t, out double x, out double y, out double z)
    {
        var length = Edge.Length;
        var p = Edge.Curve.PointAt(length > 0 ? Math.Clamp(t / length, 0, 1) : 0);
        (x, y, z) = (p.X, p.Y, p.Z);
        return true;
    }
}

/// <summary>Вершина тела.</summary>
internal sealed partial class StandInVertex : StandInEntity, ksVertexDefinition, IVertex, IModelObject, IStandInPointLike
{
    private static int _lastReference = 8_000_000;

    internal StandInVertex(StandInBody body, Vec3 point) : base(body.Part, Obj3dType.o3d_vertex)
    {
        Point = point;
        MarkBuilt();
    }

    public Vec3 Point { get; }

    protected override bool Build() => false;

    protected override string DefaultName => "Вершина";

    public int Reference { get; } = Interlocked.Increment(ref _lastReference);

    public string Name { get => name; set => name = value ?? ""; }

    public ksObj3dTypeEnum ModelObjectType => ksObj3dTypeEnum.o3d_vertex;

    IPart7? IModelObject.Part => Part;

    public bool GetPoint(out double x, out double y, out double z)
    {
        (x, y, z) = (Point.X, Point.Y, Point.Z);
        return true;
    }
}
