// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Правки тел: рассечение смещённой плоскостью
// (тело распадается на части под плоскостью и над ней), перенос тела, булевы операции (объединение касающихся
// тел, вычитание пересекающихся, пересечение параллелепипедов вдоль осей) и масштаб тел относительно точки.
// Тела указываются номерами в порядке тел детали — при пересчёте дерева до этого узла порядок тот же.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Kompas6Constants3D;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Смещённая плоскость API7 — та же плоскость дерева, что строит API5 (ksPlaneOffsetDefinition).</summary>
internal sealed class StandInPlane3DByOffset(StandInPart part) : IPlane3DByOffset
{
    internal StandInOffsetPlane Plane { get; } = (StandInOffsetPlane)part.NewEntity((short)Obj3dType.o3d_planeOffset)!;

    private object _base = null!;

    public object BasePlane
    {
        get => _base;
        set
        {
            _base = value;
            Plane.SetPlane(value);
        }
    }

    public double Offset { get => Plane.offset; set => Plane.offset = value; }
    public bool Direction { get => Plane.direction; set => Plane.direction = value; }

    public bool Update() => Plane.Built || Plane.Create();

    public IFeature7? Owner => Plane.GetFeature() as IFeature7;
}

/// <summary>Рассечение тел плоскостью: каждое тело, которое она пересекает, становится двумя.</summary>
internal sealed class StandInSplitSolid(StandInPart part) : StandInEdit(part, StandInEditKinds.SplitSolid), ISplitSolid
{
    private StandInEntity? _plane;

    protected override string DefaultName => "Рассечение";

    /// <summary>Секущий объект: смещённая плоскость API7 или плоский объект дерева.</summary>
    public object CutObjects
    {
        get => _plane!;
        set => _plane = value is StandInPlane3DByOffset offset ? offset.Plane : value as StandInEntity;
    }

    internal override IEnumerable<StandInEntity> Inputs => _plane is null ? [] : [_plane];

    protected override bool Defined => (_plane as IStandInPlanar)?.PlaneFrame is not null;

    internal override void Apply(StandInBuild build)
    {
        var plane = ((IStandInPlanar)_plane!).PlaneFrame!.PlaneXY;
        var split = false;
        for (var i = build.Bodies.Count - 1; i >= 0; i--)
        {
            var body = build.Bodies[i];
            if (body.Shape.Split(plane) is not ({ } below, { } above)) continue;
            build.Replace(i, below);
            build.Bodies.Insert(i + 1, new StandInBodyState(above, build.Bodies[i].Makers));
            split = true;
        }
        if (!split) build.Fail(32);
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs) => data["plane"] = refs.Of(_plane);

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _plane = refs.Resolve(data["plane"]) as StandInEntity;
        return Defined;
    }
}

/// <summary>Положение тела после переноса: сдвиг начала его системы координат от стартовой.</summary>
internal sealed class StandInBodyPosition : ILocalCoordinateSystem
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public ksOrientationTypeEnum OrientationType { get; set; }

    /// <summary>
    /// Any read of the rotation parameters throws here, so a repositioned body can only be shifted
    /// along X, Y and Z; real KOMPAS also lets the new position turn the body.
    /// </summary>
    public object? LocalCSParameters => throw new COMException("Подставной КОМПАС: поворот переносимого тела не поддерживается.");

    public bool SetStartingOrientation()
    {
        (X, Y, Z) = (0, 0, 0);
        return true;
    }
}

/// <summary>Перенос тела: тело сдвигается на (X, Y, Z) своего положения.</summary>
internal sealed class StandInBodyReposition(StandInPart part) : StandInEdit(part, StandInEditKinds.BodyReposition), BodyReposition
{
    private int _body = -1;
    private readonly StandInBodyPosition _position = new();

    protected override string DefaultName => "Перемещение тела";

    public IKompasAPIObject RepositionBody
    {
        get => Part.Bodies[_body];
        set => _body = BodyIndex(value);
    }

    public ILocalCoordinateSystem Position => _position;

    protected override bool Defined => _body >= 0;

    internal override void Apply(StandInBuild build)
    {
        if (_body >= build.Bodies.Count)
        {
            build.Fail(185);
            return;
        }
        build.Replace(_body, build.Bodies[_body].Shape.Translated(new Vec3(_position.X, _position.Y, _position.Z)));
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["body"] = _body;
        data["offset"] = Store(new Vec3(_position.X, _position.Y, _position.Z));
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _body = (int?)data["body"] ?? -1;
        (_position.X, _position.Y, _position.Z) = Vector(data["offset"]) is var v ? (v.X, v.Y, v.Z) : default;
        return Defined;
    }
}

/// <summary>
/// Булева операция: база и тела-инструменты сливаются в базу. Объединение — только касающихся (по габаритам) тел,
/// вычитание — пересекающихся; пересечение — у параллелепипедов вдоль осей (общий габарит). Иначе — ошибка 32.
/// </summary>
internal sealed class StandInBooleanOperation(StandInPart part) : StandInEdit(part, StandInEditKinds.Boolean), IBoolean
{
    private const double Touch = 1e-6;
    private int _base = -1;
    private List<int> _tools = [];

    protected override string DefaultName => "Булева операция";

    public IKompasAPIObject BaseObject
    {
        get => Part.Bodies[_base];
        set => _base = BodyIndex(value);
    }

    public object ModifyObjects
    {
        get => _tools.Select(i => (object)Part.Bodies[i]).ToArray();
        set => _tools = [.. (value as object[] ?? []).Select(BodyIndex)];
    }

    public ksBooleanType BooleanType { get; set; }

    protected override bool Defined => _base >= 0 && _tools.Count > 0 && _tools.All(i => i >= 0 && i != _base);

    public new bool Update()
    {
        // Before the first build, an intersection whose base or tools are not single axis-aligned
        // blocks is refused with a COMException here, whereas KOMPAS intersects solids of any
        // shape.
        if (!Built && BooleanType == ksBooleanType.TYPE_INTERSECTION && Defined
            && !_tools.Append(_base).All(i => IsBlock(Part.Bodies[i].Shape)))
            throw Unsupported("пересечение тел, кроме параллелепипедов вдоль осей,");
        return base.Update();
    }

    internal override void Apply(StandInBuild build)
    {
        var all = _tools.Prepend(_base).ToList();
        if (all.Any(i => i >= build.Bodies.Count))
        {
            build.Fail(185);
            return;
        }
        var shape = build.Bodies[_base].Shape;
        foreach (var tool in _tools.Select(i => build.Bodies[i].Shape))
        {
            ModelBody? next = BooleanType switch
            {
                ksBooleanType.TYPE_DIFFERENCE => Overlap(shape.Box, tool.Box) ? shape.Subtract(tool) : null,
                ksBooleanType.TYPE_INTERSECTION => Overlap(shape.Box, tool.Box)
                    ? ModelBody.Of(Prism.Block(shape.Box.Intersect(tool.Box).Min, shape.Box.Intersect(tool.Box).Max))
                    : null,
                _ => shape.Box.Gap(tool.Box) <= Touch ? shape.Union(tool) : null,
            };
            if (next is null)
            {
                build.Fail(32);
                return;
            }
            shape = next;
        }
        var makers = all.SelectMany(i => build.Bodies[i].Makers).Append(this).Distinct().ToList();
        build.Bodies[_base] = new StandInBodyState(shape, makers);
        foreach (var i in _tools.OrderDescending()) build.Bodies.RemoveAt(i);
    }

    private static bool Overlap(Box3 a, Box3 b) => a.Intersect(b) is { IsEmpty: false } common && common.Volume > 0;

    /// <summary>Тело — одна призма-параллелепипед вдоль осей (объём равен объёму габарита).</summary>
    private static bool IsBlock(ModelBody body) =>
        body is { Positives.Count: 1, Cuts.Count: 0, Clips.Count: 0 } && Math.Abs(body.Volume - body.Box.Volume) <= 1e-9 * body.Box.Volume;

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["base"] = _base;
        data["tools"] = new JsonArray([.. _tools.Select(i => (JsonNode)i)]);
        data["type"] = (int)BooleanType;
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _base = (int?)data["base"] ?? -1;
        _tools = [.. (data["tools"] as JsonArray ?? []).Select(n => (int?)n ?? -1)];
        BooleanType = (ksBooleanType)((int?)data["type"] ?? 0);
        return Defined;
    }
}

/// <summary>Масштаб тел относительно точки центра или объекта (начала координат): один коэффициент или по осям.</summary>
internal sealed class StandInScaling(StandInPart part) : StandInEdit(part, StandInEditKinds.Scaling), IScaling3D
{
    private List<int> _bodies = [];
    private Vec3? _centre;

    protected override string DefaultName => "Масштабирование";

    public object ScalingObjects
    {
        get => _bodies.Select(i => (object)Part.Bodies[i]).ToArray();
        set => _bodies = [.. (value as object[] ?? []).Select(BodyIndex)];
    }

    public ksScalingTypeEnum ScalingType { get; set; }
    public double Scale { get; set; } = 1;
    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;
    public double ScaleZ { get; set; } = 1;

    public bool SetCentrePoint(double x, double y, double z)
    {
        _centre = new Vec3(x, y, z);
        return double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z);
    }

    /// <summary>Центр — точечный объект модели (начало координат детали).</summary>
    public IModelObject BasePoint
    {
        get => (IModelObject)Part.GetDefaultEntity((short)Obj3dType.o3d_pointCS)!;
        set => _centre = (value as IStandInPointLike)?.Point;
    }

    private Vec3 Factors => ScalingType == ksScalingTypeEnum.SCALING_TYPE_BY_SCALE_FACTOR
        ? new Vec3(Scale, Scale, Scale)
        : new Vec3(ScaleX, ScaleY, ScaleZ);

    protected override bool Defined => _bodies.Count > 0 && _bodies.All(i => i >= 0) && _centre is not null;

    internal override void Apply(StandInBuild build)
    {
        if (_bodies.Any(i => i >= build.Bodies.Count))
        {
            build.Fail(185);
            return;
        }
        foreach (var i in _bodies.Distinct())
            build.Replace(i, build.Bodies[i].Shape.Scaled(_centre!.Value, Factors));
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["bodies"] = new JsonArray([.. _bodies.Select(i => (JsonNode)i)]);
        data["centre"] = Store(_centre ?? Vec3.Zero);
        data["factors"] = Store(Factors);
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _bodies = [.. (data["bodies"] as JsonArray ?? []).Select(n => (int?)n ?? -1)];
        _centre = Vector(data["centre"]);
        (ScaleX, ScaleY, ScaleZ) = Vector(data["factors"]) is var f ? (f.X, f.Y, f.Z) : (1, 1, 1);
        ScalingType = ksScalingTypeEnum.SCALING_TYPE_BY_SCALE_FACTORS;
        return Defined;
    }
}
