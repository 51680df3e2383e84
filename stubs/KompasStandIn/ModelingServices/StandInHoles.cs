// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Точки модели и отверстия (API7): точка —
// узел дерева, отверстие — узел с параметрами («Диаметр отверстия», «Глубина выреза», цековка, зенковка, конус),
// опирающийся на точку и грань. Вклад отверстия в тела — вырез: цилиндр по оси через точку вдоль нормали грани
// (Direction — в материал, иначе наружу); цековка — второй цилиндр сверху, зенковка и конус — ступени с точным
// объёмом усечённого конуса (ядро знает только призмы).
using System.Text.Json.Nodes;
using Kompas6Constants3D;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Виды узлов отверстий, точек, элементарных тел и резьб в дереве подставной детали (свои номера).</summary>
internal static class StandInServiceKinds
{
    public const Obj3dType Point3D = (Obj3dType)1301;
    public const Obj3dType Hole = (Obj3dType)1302;
    public const Obj3dType Thread = (Obj3dType)1303;

    /// <summary>Фабрики узлов — для чтения дерева из файла детали.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        var f = StandInPart.FeatureFactories;
        f[Point3D] = p => new StandInPoint3D(p);
        f[Hole] = p => new StandInHole(p);
        f[Thread] = p => new StandInThread(p);
        f[Obj3dType.o3d_primitiveBlock] = p => new StandInBlock(p);
        f[Obj3dType.o3d_primitiveCylinder] = p => new StandInCylinder(p);
        f[Obj3dType.o3d_primitiveSphere] = p => new StandInSphere(p);
        f[Obj3dType.o3d_primitiveCone] = p => new StandInCone(p);
    }
}

internal sealed partial class StandInPart
{
    public Points3D? Points3D => new StandInServiceSet(this);
    public Holes3D? Holes3D => new StandInServiceSet(this);
}

/// <summary>Коллекции точек и отверстий детали: каждая Add() — новый, ещё не построенный объект.</summary>
internal sealed class StandInServiceSet(StandInPart part) : Points3D, Holes3D
{
    public IPoint3D? Add() => new StandInPoint3D(part);

    IHole3D? Holes3D.Add() => new StandInHole(part);
}

/// <summary>Точка модели: свободная точка с координатами; в тела ничего не вкладывает.</summary>
internal sealed class StandInPoint3D(StandInPart part) : StandInEdit(part, StandInServiceKinds.Point3D), IPoint3D
{
    protected override string DefaultName => "Точка";

    public ksPoint3DTypeEnum ParameterType { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    internal Vec3 Point => new(X, Y, Z);

    protected override bool Defined => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs) => data["point"] = Store(Point);

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        (X, Y, Z) = Vector(data["point"]) is var p ? (p.X, p.Y, p.Z) : default;
        return true;
    }
}

/// <summary>Отверстие по точке на грани: простое, с цековкой, с зенковкой или коническое.</summary>
internal sealed class StandInHole(StandInPart part) : StandInEdit(part, StandInServiceKinds.Hole),
    IHole3D, IHoleDisposal, ISpotfacingHoleParameters, ICountersinkHoleParameters, IConicHoleParameters
{
    private const int ConeSteps = 6;

    private StandInFaceKey? _surface;
    private StandInPoint3D? _vertex;

    protected override string DefaultName => HoleType switch
    {
        ksHoleTypeEnum.ksSpotfacingHole => "Отверстие с цековкой",
        ksHoleTypeEnum.ksCounterdrillHole => "Отверстие с зенковкой",
        ksHoleTypeEnum.ksConeHole => "Коническое отверстие",
        _ => "Отверстие",
    };

    public ksHoleTypeEnum HoleType { get; set; }
    public double Diameter { get; set; }
    public ksDepthTypeEnum DepthType { get; set; }
    public double Depth { get; set; }
    public ksEndFaceTypeEnum EndFaceType { get; set; }
    public bool Axis { get; set; }
    public bool ShowThread { get; set; }

    /// <summary>Параметры по типу отверстия — сам объект (цековка, зенковка, конус).</summary>
    public object? HoleParameters => this;

    public double SpotfacingDiameter { get; set; }
    public double SpotfacingDepth { get; set; }
    public ksCountersinkTypeEnum CountersinkType { get; set; }
    public double CountersinkDiameter { get; set; }
    public double CountersinkAngle { get; set; }
    public ksConicTypeEnum ConicType { get; set; }
    public double ConicAngle { get; set; }

    public IModelObject? BaseSurface
    {
        get => null;
        set => _surface = StandInFaceKey.Of(value);
    }

    public bool Perpendicular { get; set; }

    public IModelObject? AssociationVertex
    {
        get => _vertex;
        set => _vertex = value as StandInPoint3D;
    }

    public bool Direction { get; set; }

    internal override IEnumerable<StandInEntity> Inputs => _vertex is null ? [] : [_vertex];

    protected override bool Defined => _surface is not null && _vertex is { Built: true } && Perpendicular;

    protected override IEnumerable<(string Note, double Value)> Parameters => HoleType switch
    {
        ksHoleTypeEnum.ksSpotfacingHole => [.. Common, ("Диаметр цековки", SpotfacingDiameter), ("Глубина цековки", SpotfacingDepth)],
        ksHoleTypeEnum.ksCounterdrillHole => [.. Common, ("Диаметр зенковки", CountersinkDiameter), ("Угол зенковки", CountersinkAngle)],
        ksHoleTypeEnum.ksConeHole => [.. Common, ("Угол конуса", ConicAngle)],
        _ => Common,
    };

    private (string, double)[] Common => [("Диаметр отверстия", Diameter), ("Глубина выреза", Depth)];

    internal override void Apply(StandInBuild build)
    {
        if (_surface is null || _vertex is null || Base(build, _surface, _vertex.Point) is not var (face, at))
        {
            build.Fail(145);
            return;
        }
        _surface = new StandInFaceKey(face.Point, face.Normal);
        var outward = OutOfMaterial(face, at);
        var axis = Direction ? -outward : outward;
        var frame = Frame.FromNormal(at, axis);
        var r = P("Диаметр отверстия", Diameter) / 2;
        var depth = DepthType == ksDepthTypeEnum.ksThroughAll
            ? build.Extent(axis, at).Max + 1
            : P("Глубина выреза", Depth);
        if (!(r > 0) || !(depth > 1e-9))
        {
            build.Fail(28);
            return;
        }
        var cuts = new List<Prism>();
        var from = 0.0;
        switch (HoleType)
        {
            case ksHoleTypeEnum.ksSpotfacingHole:
                var spot = Math.Min(P("Глубина цековки", SpotfacingDepth), depth);
                cuts.Add(new Prism(frame, Profile.Circle(default, P("Диаметр цековки", SpotfacingDiameter) / 2), 0, spot));
                from = spot;
                break;
            case ksHoleTypeEnum.ksCounterdrillHole:
                var sink = P("Диаметр зенковки", CountersinkDiameter) / 2;
                var slope = Math.Tan(P("Угол зенковки", CountersinkAngle) * Math.PI / 360);
                var height = Math.Min((sink - r) / slope, depth);
                cuts.AddRange(StandInRound.Cone(frame, sink, sink - height * slope, 0, height, ConeSteps));
                from = height;
                break;
            case ksHoleTypeEnum.ksConeHole:
                var taper = Math.Tan(P("Угол конуса", ConicAngle) * Math.PI / 360);
                var length = Math.Min(depth, r / taper);
                cuts.AddRange(StandInRound.Cone(frame, r, r - length * taper, 0, length, ConeSteps));
                from = depth;
                break;
        }
        if (depth - from > 1e-9) cuts.Add(new Prism(frame, Profile.Circle(default, r), from, depth));
        var touched = false;
        foreach (var cut in cuts.Where(c => c.Profile.Area > 0)) touched |= build.Cut(cut);
        if (!touched) build.Fail(28);
    }

    /// <summary>
    /// Грань под отверстием и точка на ней: запомненная грань, а если её сдвинули (деталь стала толще) —
    /// ближайшая плоская грань с той же нормалью, на которую проецируется точка.
    /// </summary>
    private static (ModelFace Face, Vec3 At)? Base(StandInBuild build, StandInFaceKey key, Vec3 at)
    {
        if (build.Face(key) is { } face) return (face, at);
        return build.Bodies.SelectMany(b => b.Shape.Faces)
            .Where(f => f.Kind == FaceKind.Planar && f.Normal.Dot(key.Normal) >= 1 - 1e-6)
            .Select(f => (Face: f, At: new Plane3(f.Point, f.Normal).Project(at)))
            .Where(c => Measure.Distance(c.At, c.Face).Distance <= StandInFaceKey.Tolerance)
            .OrderBy(c => c.At.DistanceTo(at)).Select(c => ((ModelFace, Vec3)?)c).FirstOrDefault();
    }

    /// <summary>Направление из материала в точке грани: у плоской — её нормаль, у цилиндрической — по радиусу.</summary>
    internal static Vec3 OutOfMaterial(ModelFace face, Vec3 at)
    {
        if (face.Kind != FaceKind.Cylindrical || face.Axis is not { } axis) return face.Normal;
        var offset = at - axis.Origin;
        var radial = (offset - axis.Direction * offset.Dot(axis.Direction)).Normalized();
        return face.Inner ? -radial : radial;
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["hole"] = new JsonArray((int)HoleType, (int)DepthType, Diameter, Depth, SpotfacingDiameter, SpotfacingDepth,
            CountersinkDiameter, CountersinkAngle, ConicAngle, Direction);
        data["surface"] = _surface?.Store();
        data["vertex"] = refs.Of(_vertex);
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        if (data["hole"] is not JsonArray { Count: 10 } h) return false;
        double D(int i) => (double?)h[i] ?? 0;
        (HoleType, DepthType) = ((ksHoleTypeEnum)(int)D(0), (ksDepthTypeEnum)(int)D(1));
        (Diameter, Depth, SpotfacingDiameter, SpotfacingDepth) = (D(2), D(3), D(4), D(5));
        (CountersinkDiameter, CountersinkAngle, ConicAngle) = (D(6), D(7), D(8));
        Direction = (bool?)h[9] ?? true;
        Perpendicular = true;
        _surface = StandInFaceKey.Load(data["surface"]);
        _vertex = refs.Resolve(data["vertex"]) as StandInPoint3D;
        return Defined;
    }
}

/// <summary>Тела вращения ступенями: у каждой ступени-цилиндра объём равен объёму своего слоя тела.</summary>
internal static class StandInRound
{
    /// <summary>Усечённый конус от радиуса <paramref name="r0"/> на z0 до <paramref name="r1"/> на z1 (r1 ≥ 0).</summary>
    public static IEnumerable<Prism> Cone(Frame frame, double r0, double r1, double z0, double z1, int steps) =>
        Steps(frame, z0, z1, steps, (a, b) =>
        {
            double R(double z) => r0 + (r1 - r0) * (z - z0) / (z1 - z0);
            var (ra, rb) = (R(a), R(b));
            return (ra * ra + ra * rb + rb * rb) / 3;
        });

    /// <summary>Шар радиуса <paramref name="radius"/> с центром в начале системы.</summary>
    public static IEnumerable<Prism> Ball(Frame frame, double radius, int steps) =>
        Steps(frame, -radius, radius, steps, (a, b) => radius * radius - (a * a + a * b + b * b) / 3);

    /// <summary>Ступени по z: радиус каждой — корень из среднего квадрата радиуса на слое.</summary>
    private static IEnumerable<Prism> Steps(Frame frame, double z0, double z1, int steps, Func<double, double, double> meanSquare)
    {
        for (var i = 0; i < steps; i++)
        {
            var (a, b) = (z0 + (z1 - z0) * i / steps, z0 + (z1 - z0) * (i + 1) / steps);
            var r2 = meanSquare(a, b);
            if (r2 > 1e-12) yield return new Prism(frame, Profile.Circle(default, Math.Sqrt(r2)), a, b);
        }
    }
}
