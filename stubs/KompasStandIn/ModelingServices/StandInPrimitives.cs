// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Элементарные тела (API7): блок, цилиндр,
// шар и конус — узлы дерева с параметрами («Координата X/Y/Z», «Длина», «Ширина», «Расстояние 1», «Диаметр»,
// «Диаметр основания»). Блок и цилиндр — призмы; шар и конус — ступени-цилиндры, объём каждой равен объёму своего
// слоя (ядро знает только призмы), так что объём тела точный. Новое тело, объединение и вычитание — любого вида;
// пересечение — только с блоком (тела режутся шестью его плоскостями).
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Kompas6Constants3D;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

internal sealed partial class StandInPart
{
    public ElementaryBodies? ElementaryBodies => new StandInElementaryBodies(this);
}

/// <summary>Элементарные тела детали: построенные — из дерева, Add() — новое, ещё не построенное.</summary>
internal sealed class StandInElementaryBodies(StandInPart part) : ElementaryBodies
{
    private List<StandInElementaryBody> Built => [.. part.Tree.OfType<StandInElementaryBody>()];

    public int Count => Built.Count;

    public object? this[int index] => index >= 0 && index < Built.Count ? Built[index] : null;

    public ElementaryBody? Add(ksObj3dTypeEnum type) => type switch
    {
        ksObj3dTypeEnum.ko_E_BLOCK => new StandInBlock(part),
        ksObj3dTypeEnum.ko_E_CYLINDER => new StandInCylinder(part),
        ksObj3dTypeEnum.ko_E_SPHERE => new StandInSphere(part),
        ksObj3dTypeEnum.ko_E_CONE => new StandInCone(part),
        _ => throw new COMException($"Подставной КОМПАС: элементарного тела вида {type} нет."),
    };
}

/// <summary>Положение элементарного тела: начало и направление его оси Z (по умолчанию — ось Z детали).</summary>
internal sealed class StandInPrimitivePosition : ILocalCoordinateSystem, ILocalCSAxesDirectionParam
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public ksOrientationTypeEnum OrientationType { get; set; }
    public object? LocalCSParameters => this;
    public ksObj3dTypeEnum LeadAxis { get; set; }

    /// <summary>Направление оси Z тела.</summary>
    internal Vec3 Axis { get; set; } = Vec3.UnitZ;

    /// <summary>Ось Z тела — по прямой объекта (ось детали, прямолинейное ребро).</summary>
    public bool SetDirectingObject(ksObj3dTypeEnum axis, object directingObject)
    {
        if (axis != ksObj3dTypeEnum.o3d_axisOZ || directingObject is not IStandInLinear { Line: var (_, direction) }) return false;
        Axis = direction.Normalized();
        return true;
    }

    public bool SetStartingOrientation()
    {
        Axis = Vec3.UnitZ;
        return true;
    }
}

/// <summary>Элементарное тело: положение, операция с телами детали и призмы своего вида.</summary>
internal abstract class StandInElementaryBody(StandInPart part, Obj3dType kind) : StandInEdit(part, kind), ElementaryBody
{
    private const int Steps = 12;
    protected readonly double[] Heights = [0, 0];

    public ksOperationResultEnum OperationResult { get; set; }

    public StandInPrimitivePosition Placement { get; } = new();

    public ILocalCoordinateSystem? Position => Placement;

    public bool ForwardDirection { get; set; } = true;

    /// <summary>Высота: в прямом направлении — по параметру «Расстояние 1» (связанное выражение — по пересчёту).</summary>
    public double get_Height(bool forward) => forward ? P("Расстояние 1", Heights[0]) : Heights[1];

    public void set_Height(bool forward, double value) => Heights[forward ? 0 : 1] = value;

    public ksEndTypeEnum get_HeightType(bool forward) => ksEndTypeEnum.etBlind;

    public void set_HeightType(bool forward, ksEndTypeEnum value) { }

    /// <summary>Пересечение подставной КОМПАС считает только с блоком.</summary>
    public new bool Update()
    {
        if (OperationResult == ksOperationResultEnum.ksOpIntersect && this is not StandInBlock)
            throw new COMException("Подставной КОМПАС: пересечение с цилиндром, шаром или конусом не поддерживается — только с блоком.");
        return base.Update();
    }

    protected override bool Defined => Sizes.All(s => s.Value > 0);

    /// <summary>Размеры вида (подпись и записанное значение) — они же параметры узла после координат.</summary>
    protected abstract IEnumerable<(string Note, double Value)> Sizes { get; }

    protected override IEnumerable<(string Note, double Value)> Parameters =>
        [("Координата X", Placement.X), ("Координата Y", Placement.Y), ("Координата Z", Placement.Z), .. Sizes];

    /// <summary>Точка привязки по параметрам.</summary>
    protected Vec3 Origin => new(P("Координата X", Placement.X), P("Координата Y", Placement.Y), P("Координата Z", Placement.Z));

    /// <summary>Направление высоты: ось тела, в обратную сторону — если не прямое.</summary>
    protected Vec3 Up => ForwardDirection ? Placement.Axis : -Placement.Axis;

    /// <summary>Призмы тела при нынешних параметрах.</summary>
    protected abstract IEnumerable<Prism> Prisms(int steps);

    internal override void Apply(StandInBuild build)
    {
        List<Prism> prisms;
        try { prisms = [.. Prisms(Steps)]; }
        catch (ArgumentException) { prisms = []; }
        if (prisms.Count == 0)
        {
            build.Fail(28);
            return;
        }
        switch (OperationResult)
        {
            case ksOperationResultEnum.ksOpUnion:
                var box = prisms.Select(build.Motion.Map).Aggregate(Box3.Empty, (b, p) => b.Union(p.Box));
                if (!build.Bodies.Any(b => b.Shape.Box.Gap(box) <= 1e-6))
                {
                    build.Fail(28);
                    return;
                }
                foreach (var p in prisms) build.Add(p);
                break;
            case ksOperationResultEnum.ksOpSubtract:
                var cut = false;
                foreach (var p in prisms) cut |= build.Cut(p);
                if (!cut) build.Fail(28);
                break;
            case ksOperationResultEnum.ksOpIntersect:
                Intersect(build, prisms[0]);
                break;
            default:
                build.Bodies.Add(new StandInBodyState(new ModelBody(prisms.Select(build.Motion.Map)), [this]));
                break;
        }
    }

    /// <summary>Тела детали, обрезанные шестью плоскостями блока.</summary>
    private void Intersect(StandInBuild build, Prism block)
    {
        var b = block.Box;
        var planes = new[]
        {
            new Plane3(b.Max, Vec3.UnitX), new Plane3(b.Min, -Vec3.UnitX), new Plane3(b.Max, Vec3.UnitY),
            new Plane3(b.Min, -Vec3.UnitY), new Plane3(b.Max, Vec3.UnitZ), new Plane3(b.Min, -Vec3.UnitZ),
        }.Select(p => new Plane3(build.Motion.Map(p.Point), build.Motion.MapDirection(p.Normal))).ToList();
        for (var i = build.Bodies.Count - 1; i >= 0; i--)
        {
            ModelBody? shape = build.Bodies[i].Shape;
            foreach (var plane in planes) shape = shape?.Split(plane).Below;
            if (shape is null) build.Bodies.RemoveAt(i);
            else build.Replace(i, shape);
        }
        if (build.Bodies.Count == 0) build.Fail(28);
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        var a = Placement.Axis;
        data["primitive"] = new JsonArray((int)OperationResult, Placement.X, Placement.Y, Placement.Z, a.X, a.Y, a.Z,
            ForwardDirection, Heights[0], Heights[1]);
        data["sizes"] = new JsonArray([.. StoredSizes.Select(v => (JsonNode?)v)]);
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        if (data["primitive"] is not JsonArray { Count: 10 } p || data["sizes"] is not JsonArray s) return false;
        double D(int i) => (double?)p[i] ?? 0;
        OperationResult = (ksOperationResultEnum)(int)D(0);
        (Placement.X, Placement.Y, Placement.Z) = (D(1), D(2), D(3));
        Placement.Axis = new Vec3(D(4), D(5), D(6));
        ForwardDirection = (bool?)p[7] ?? true;
        (Heights[0], Heights[1]) = (D(8), D(9));
        StoredSizes = [.. s.Select(n => (double?)n ?? 0)];
        return Defined;
    }

    /// <summary>Размеры вида для файла детали (кроме высоты — она в <see cref="Heights"/>).</summary>
    protected abstract double[] StoredSizes { get; set; }
}

/// <summary>Блок по размерам: угол в точке привязки, длина по X, ширина по Y, высота по Z.</summary>
internal sealed class StandInBlock(StandInPart part) : StandInElementaryBody(part, Obj3dType.o3d_primitiveBlock), IBlockBySizes
{
    protected override string DefaultName => "Блок";

    public ksBlockPositionTypeEnum BlockPosition { get; set; }
    private double _length, _width;

    public double Length { get => P("Длина", _length); set => _length = value; }
    public double Width { get => P("Ширина", _width); set => _width = value; }
    public bool LengthDirection { get; set; } = true;
    public bool WidthDirection { get; set; } = true;
    public ksDirectionTypeEnum HeightDirection { get; set; }

    protected override IEnumerable<(string Note, double Value)> Sizes =>
        [("Длина", _length), ("Ширина", _width), ("Расстояние 1", Heights[0])];

    protected override IEnumerable<Prism> Prisms(int steps)
    {
        var o = Origin;
        var (l, w, h) = (Length, Width, get_Height(true));
        var x = LengthDirection ? (o.X, o.X + l) : (o.X - l, o.X);
        var y = WidthDirection ? (o.Y, o.Y + w) : (o.Y - w, o.Y);
        var z = ForwardDirection ? (o.Z, o.Z + h) : (o.Z - h, o.Z);
        yield return Prism.Block(new Vec3(x.Item1, y.Item1, z.Item1), new Vec3(x.Item2, y.Item2, z.Item2));
    }

    protected override double[] StoredSizes
    {
        get => [_length, _width, LengthDirection ? 1 : 0, WidthDirection ? 1 : 0];
        set => (_length, _width, LengthDirection, WidthDirection) = (value[0], value[1], value[2] != 0, value[3] != 0);
    }
}

/// <summary>Цилиндр: центр основания в точке привязки, высота вдоль оси.</summary>
internal sealed class StandInCylinder(StandInPart part) : StandInElementaryBody(part, Obj3dType.o3d_primitiveCylinder), ICylinder
{
    protected override string DefaultName => "Цилиндр";

    private double _diameter;

    public double Diameter { get => P("Диаметр", _diameter); set => _diameter = value; }
    public ksDirectionTypeEnum HeightDirection { get; set; }

    protected override IEnumerable<(string Note, double Value)> Sizes => [("Диаметр", _diameter), ("Расстояние 1", Heights[0])];

    protected override IEnumerable<Prism> Prisms(int steps)
    {
        yield return Prism.Cylinder(Origin, Up, Diameter / 2, get_Height(true));
    }

    protected override double[] StoredSizes { get => [_diameter]; set => _diameter = value[0]; }
}

/// <summary>Шар: центр в точке привязки.</summary>
internal sealed class StandInSphere(StandInPart part) : StandInElementaryBody(part, Obj3dType.o3d_primitiveSphere), ISphere
{
    protected override string DefaultName => "Шар";

    private double _diameter;

    public double Diameter { get => P("Диаметр", _diameter); set => _diameter = value; }

    protected override IEnumerable<(string Note, double Value)> Sizes => [("Диаметр", _diameter)];

    protected override IEnumerable<Prism> Prisms(int steps) =>
        StandInRound.Ball(Frame.FromNormal(Origin, Placement.Axis), Diameter / 2, steps);

    protected override double[] StoredSizes { get => [_diameter]; set => _diameter = value[0]; }
}

/// <summary>Конус по высоте: основание в точке привязки, вершина (или верхнее основание) — на высоте вдоль оси.</summary>
internal sealed class StandInCone(StandInPart part) : StandInElementaryBody(part, Obj3dType.o3d_primitiveCone), IConeByHeight
{
    private readonly double[] _tops = [0, 0];
    private double _base;

    protected override string DefaultName => "Конус";

    public double BaseDiameter { get => P("Диаметр основания", _base); set => _base = value; }
    public double get_Diameter(bool forward) => _tops[forward ? 0 : 1];
    public void set_Diameter(bool forward, double value) => _tops[forward ? 0 : 1] = value;
    public ksDirectionTypeEnum ConeDirection { get; set; }

    protected override IEnumerable<(string Note, double Value)> Sizes =>
        [("Диаметр основания", _base), ("Расстояние 1", Heights[0])];

    protected override IEnumerable<Prism> Prisms(int steps) =>
        StandInRound.Cone(Frame.FromNormal(Origin, Up), BaseDiameter / 2, _tops[0] / 2, 0, get_Height(true), steps);

    protected override double[] StoredSizes
    {
        get => [_base, _tops[0]];
        set => (_base, _tops[0]) = (value[0], value[1]);
    }
}
