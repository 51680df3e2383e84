// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Операции по эскизу: выдавливание и
// вырез выдавливанием (призма замкнутых контуров эскиза: на глубину, до грани, через всё, тонкая стенка —
// полоса вокруг контура; уклон только записывается), вращение и вырез вращением (контур, стороны которого
// вдоль оси и поперёк неё, — призма кольца или кольцевого сектора вдоль оси; иной контур — ступенями),
// кинематическая операция (профиль вдоль звеньев траектории) и операция по сечениям (ступени между сечениями).
using System.Text.Json.Nodes;
using Kompas6API5;
using Kompas6Constants3D;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Выдавливание или вырез выдавливанием.</summary>
internal class StandInExtrusion(StandInPart part, bool cut)
    : StandInOperation(part, cut ? Obj3dType.o3d_cutExtrusion : Obj3dType.o3d_bossExtrusion)
{
    /// <summary>Сторона выдавливания: способ конца, глубина, уклон и грань «до поверхности».</summary>
    private sealed class Side
    {
        public short EndType;
        public double Depth, Draft;
        public bool DraftOutward;
        public StandInFaceKey? Face;
    }

    private readonly Side[] _sides = [new(), new()];
    private StandInSketch? _sketch;
    private (bool On, short Type, double Normal, double Reverse) _thin;

    internal bool Cut { get; } = cut;

    protected override string DefaultName => Cut ? "Вырезать выдавливанием" : "Элемент выдавливания";

    internal override IEnumerable<StandInEntity> Inputs => _sketch is null ? [] : [_sketch];

    public short directionType { get; set; }

    public bool SetSideParam(bool forward, short endType, double depth, double draftValue, bool draftOutward)
    {
        var side = _sides[forward ? 0 : 1];
        (side.EndType, side.Depth, side.Draft, side.DraftOutward) = (endType, depth, draftValue, draftOutward);
        return true;
    }

    public bool GetSideParam(bool forward, out short endType, out double depth, out double draftValue, out bool draftOutward)
    {
        var side = _sides[forward ? 0 : 1];
        (endType, depth, draftValue, draftOutward) =
            (side.EndType, P(forward ? "Расстояние 1" : "Расстояние 2", side.Depth), side.Draft, side.DraftOutward);
        return true;
    }

    public bool SetDepthObject(bool forward, object obj)
    {
        if (StandInFaceKey.Of(obj) is not { } key) return false;
        _sides[forward ? 0 : 1].Face = key;
        return true;
    }

    public bool SetThinParam(bool thin, short thinType, double normalThickness, double reverseThickness)
    {
        _thin = (thin, thinType, normalThickness, reverseThickness);
        return true;
    }

    public bool SetSketch(object sketch)
    {
        if (sketch is not StandInSketch { Built: true } s) return false;
        _sketch = s;
        return true;
    }

    protected override bool Defined => _sketch is not null;

    protected override IEnumerable<(string Note, double Value)> Parameters =>
    [
        ("Расстояние 1", _sides[0].Depth), ("Расстояние 2", _sides[1].Depth),
        ("Толщина стенки 1", _thin.Normal), ("Толщина стенки 2", _thin.Reverse),
    ];

    internal override void Apply(StandInBuild build)
    {
        if (StandInSketches.Profile(_sketch) is not var (frame, profile))
        {
            build.Fail(25);
            return;
        }
        if (_thin.On)
        {
            var thick = StandInSketches.ThinBand(profile, P("Толщина стенки 1", _thin.Normal), P("Толщина стенки 2", _thin.Reverse));
            if (thick is null)
            {
                build.Fail(29);
                return;
            }
            profile = thick;
        }
        if (Range(build, frame) is not var (z0, z1) || !(z1 - z0 > 1e-9))
        {
            build.Fail(28);
            return;
        }
        build.Put(new Prism(frame, profile, z0, z1), Cut);
    }

    /// <summary>Пределы призмы по нормали эскиза.</summary>
    private (double Z0, double Z1)? Range(StandInBuild build, Frame frame)
    {
        double? End(int i)
        {
            var side = _sides[i];
            var sign = i == 0 ? 1 : -1;
            switch ((End_Type)side.EndType)
            {
                case End_Type.etThroughAll:
                    var (min, max) = build.Extent(frame.Z, frame.Origin);
                    return i == 0 ? Math.Max(max, 0) + 1 : Math.Min(min, 0) - 1;
                case End_Type.etUpToSurfaceTo:
                    if (side.Face is not { } key || build.Face(key) is not { } face) return null;
                    return frame.ToLocal(face.Point).Z;
                default:
                    var depth = P(i == 0 ? "Расстояние 1" : "Расстояние 2", side.Depth);
                    return depth > 0 ? sign * depth : null;
            }
        }

        switch ((Direction_Type)directionType)
        {
            case Direction_Type.dtReverse:
                return End(1) is { } r ? (Math.Min(r, 0), Math.Max(r, 0)) : null;
            case Direction_Type.dtBoth:
                return End(0) is { } a && End(1) is { } b ? (Math.Min(a, b), Math.Max(a, b)) : null;
            case Direction_Type.dtMiddlePlane:
                return End(0) is { } m ? (-Math.Abs(m) / 2, Math.Abs(m) / 2) : null;
            default:
                return End(0) is { } f ? (Math.Min(f, 0), Math.Max(f, 0)) : null;
        }
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["sketch"] = refs.Of(_sketch);
        data["direction"] = directionType;
        data["sides"] = new JsonArray(_sides.Select(s => (JsonNode)new JsonObject
        {
            ["end"] = s.EndType, ["depth"] = s.Depth, ["draft"] = s.Draft, ["outward"] = s.DraftOutward,
            ["face"] = s.Face?.Store(),
        }).ToArray());
        data["thin"] = new JsonArray(_thin.On, _thin.Type, _thin.Normal, _thin.Reverse);
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _sketch = refs.Resolve(data["sketch"]) as StandInSketch;
        directionType = (short?)data["direction"] ?? 0;
        if (data["sides"] is JsonArray sides)
            for (var i = 0; i < Math.Min(2, sides.Count); i++)
                if (sides[i] is JsonObject s)
                {
                    SetSideParam(i == 0, (short?)s["end"] ?? 0, (double?)s["depth"] ?? 0, (double?)s["draft"] ?? 0, (bool?)s["outward"] ?? false);
                    _sides[i].Face = StandInFaceKey.Load(s["face"]);
                }
        if (data["thin"] is JsonArray { Count: 4 } t)
            _thin = ((bool?)t[0] ?? false, (short?)t[1] ?? 0, (double?)t[2] ?? 0, (double?)t[3] ?? 0);
        return _sketch is not null;
    }
}

/// <summary>Вращение или вырез вращением вокруг осевой линии эскиза.</summary>
internal sealed class StandInRotation(StandInPart part, bool cut)
    : StandInOperation(part, cut ? Obj3dType.o3d_cutRotated : Obj3dType.o3d_bossRotated),
      ksBossRotatedDefinition, ksCutRotatedDefinition
{
    private readonly double[] _angles = [360, 0];
    private StandInSketch? _sketch;

    internal bool Cut { get; } = cut;

    protected override string DefaultName => Cut ? "Вырезать вращением" : "Элемент вращения";

    internal override IEnumerable<StandInEntity> Inputs => _sketch is null ? [] : [_sketch];

    public short directionType { get; set; }

    public bool toroidShapeType { get; set; }

    /// <summary>Тонкой стенки у вращения подставная модель не строит: принимается только её отсутствие.</summary>
    public bool SetThinParam(bool thin, short thinType, double normalThickness, double reverseThickness) => !thin;

    public bool SetSideParam(bool forward, double angle)
    {
        _angles[forward ? 0 : 1] = angle;
        return true;
    }

    public bool SetSketch(object sketch)
    {
        if (sketch is not StandInSketch { Built: true } s) return false;
        _sketch = s;
        return true;
    }

    protected override bool Defined => _sketch is not null;

    protected override IEnumerable<(string Note, double Value)> Parameters => [("Угол 1", _angles[0]), ("Угол 2", _angles[1])];

    internal override void Apply(StandInBuild build)
    {
        if (StandInSketches.Profile(_sketch) is not var (frame, profile))
        {
            build.Fail(25);
            return;
        }
        if (_sketch!.Axes is not [var axis, ..])
        {
            build.Fail(10);
            return;
        }
        // Сторона по направлению: у прямого — угол 1, у обратного — угол 2, у двух сторон — сумма.
        var angle = (Direction_Type)directionType switch
        {
            Direction_Type.dtReverse => P("Угол 2", _angles[1]),
            Direction_Type.dtBoth => P("Угол 1", _angles[0]) + P("Угол 2", _angles[1]),
            _ => P("Угол 1", _angles[0]),
        };
        if (!(angle > 0 && angle <= 360 + 1e-9))
        {
            build.Fail(28);
            return;
        }
        var start = new Vec2(axis.X1, axis.Y1);
        var along = new Vec2(axis.X2 - axis.X1, axis.Y2 - axis.Y1);
        if (along.Length < 1e-9)
        {
            build.Fail(22);
            return;
        }
        var prisms = StandInSketches.Revolved(frame, profile, start, along.Normalized(), Math.Min(angle, 360),
            directionType == (short)Direction_Type.dtReverse);
        if (prisms is null)
        {
            build.Fail(21);
            return;
        }
        foreach (var prism in prisms) build.Put(prism, Cut);
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["sketch"] = refs.Of(_sketch);
        data["direction"] = directionType;
        data["angles"] = new JsonArray(_angles[0], _angles[1]);
        data["toroid"] = toroidShapeType;
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _sketch = refs.Resolve(data["sketch"]) as StandInSketch;
        directionType = (short?)data["direction"] ?? 0;
        if (data["angles"] is JsonArray { Count: 2 } a) (_angles[0], _angles[1]) = ((double?)a[0] ?? 360, (double?)a[1] ?? 0);
        toroidShapeType = (bool?)data["toroid"] ?? false;
        return _sketch is not null;
    }
}

/// <summary>Кинематическая операция или вырез: профиль вдоль траектории из звеньев эскиза.</summary>
internal sealed class StandInEvolution(StandInPart part, bool cutKind)
    : StandInOperation(part, cutKind ? Obj3dType.o3d_cutEvolution : Obj3dType.o3d_bossEvolution),
      ksBossEvolutionDefinition, ksCutEvolutionDefinition
{
    private readonly StandInEntityList _path = new() { Accepts = o => o is StandInSketch { Built: true } };
    private readonly bool _cutKind = cutKind;
    private StandInSketch? _sketch;

    protected override string DefaultName => _cutKind ? "Вырезать кинематически" : "Кинематический элемент";

    internal override IEnumerable<StandInEntity> Inputs =>
        _path.Items.OfType<StandInEntity>().Concat(_sketch is null ? [] : [_sketch]);

    public bool cut { get; set; } = cutKind;

    /// <summary>
    /// In this stub sketchShiftType is only held. Apply ignores it and always turns the profile to
    /// the direction of each path chord, and StoreDefinition does not save it. In KOMPAS-3D this
    /// value chooses how the section moves along the path.
    /// </summary>
    public short sketchShiftType { get; set; }

    public bool SetSketch(object sketch)
    {
        if (sketch is not StandInSketch { Built: true } s) return false;
        _sketch = s;
        return true;
    }

    public object? PathPartArray() => _path;

    public bool SetThinParam(bool thin, short thinType, double normalThickness, double reverseThickness) => !thin;

    protected override bool Defined => _sketch is not null && _path.GetCount() > 0 && !_path.Items.Contains(_sketch);

    protected override IEnumerable<(string Note, double Value)> Parameters => [];

    internal override void Apply(StandInBuild build)
    {
        if (StandInSketches.Profile(_sketch) is not var (frame, profile))
        {
            build.Fail(25);
            return;
        }
        var path = _path.Items.OfType<StandInSketch>().SelectMany(StandInSketches.PathPoints).ToList();
        // Траектория начинается на плоскости профиля: её первая точка — в плоскости эскиза-профиля.
        if (path.Count < 2 || Math.Abs(frame.ToLocal(path[0]).Z) > 1e-6)
        {
            build.Fail(24);
            return;
        }
        // Профиль идёт по хордам траектории: на каждой — призма профиля, повёрнутого к её направлению.
        var current = frame.WithOrigin(path[0]);
        for (var i = 1; i < path.Count; i++)
        {
            var step = path[i] - path[i - 1];
            if (step.Length < 1e-9) continue;
            var direction = step.Normalized();
            var axis = current.Z.Cross(direction);
            if (axis.Length > 1e-12)
                current = current.Rotated(current.Origin, axis.Normalized(), Math.Acos(Math.Clamp(current.Z.Dot(direction), -1, 1)));
            else if (current.Z.Dot(direction) < 0)
                current = current.Rotated(current.Origin, current.X, Math.PI);
            current = current.WithOrigin(path[i - 1]);
            build.Put(new Prism(current, profile, 0, step.Length), cut);
        }
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["sketch"] = refs.Of(_sketch);
        data["path"] = new JsonArray(_path.Items.Select(refs.Of).ToArray());
        data["cut"] = cut;
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _sketch = refs.Resolve(data["sketch"]) as StandInSketch;
        _path.Replace((data["path"] as JsonArray ?? []).Select(refs.Resolve).OfType<StandInSketch>());
        cut = (bool?)data["cut"] ?? _cutKind;
        return _sketch is not null;
    }
}

/// <summary>Операция или вырез по сечениям: сечения — эскизы по порядку, между соседними — ступень.</summary>
internal sealed class StandInLoft(StandInPart part, bool cutKind)
    : StandInOperation(part, cutKind ? Obj3dType.o3d_cutLoft : Obj3dType.o3d_bossLoft),
      ksBossLoftDefinition, ksCutLoftDefinition
{
    private readonly StandInEntityList _sections = new() { Accepts = o => o is StandInSketch { Built: true } };
    private readonly bool _cutKind = cutKind;
    private bool _closed;

    protected override string DefaultName => _cutKind ? "Вырезать по сечениям" : "Элемент по сечениям";

    internal override IEnumerable<StandInEntity> Inputs => _sections.Items.OfType<StandInEntity>();

    public bool cut { get; set; } = cutKind;

    public object? Sketchs() => _sections;

    public bool SetLoftParam(bool closed, bool flipVertex, bool autoPath)
    {
        _closed = closed;
        return true;
    }

    public bool SetThinParam(bool thin, short thinType, double normalThickness, double reverseThickness) => !thin;

    protected override bool Defined => _sections.GetCount() >= 2;

    protected override IEnumerable<(string Note, double Value)> Parameters => [];

    internal override void Apply(StandInBuild build)
    {
        var sections = _sections.Items.OfType<StandInSketch>().Select(StandInSketches.Profile).ToList();
        // Каждое сечение — один замкнутый контур, и соседние сечения не лежат в одной плоскости.
        if (sections.Any(s => s is null || s.Value.Profile.Loops.Count != 1))
        {
            build.Fail(17);
            return;
        }
        var list = sections.Select(s => s!.Value).ToList();
        if (_closed) list.Add(list[0]);
        for (var i = 0; i + 1 < list.Count; i++)
        {
            var (frame, profile) = list[i];
            var height = frame.ToLocal(list[i + 1].Frame.Origin).Z;
            if (Math.Abs(height) < 1e-9 || Math.Abs(frame.Z.Dot(list[i + 1].Frame.Z)) < 1 - 1e-6)
            {
                build.Fail(30);
                return;
            }
            build.Put(new Prism(frame, profile, Math.Min(0, height), Math.Max(0, height)), cut);
        }
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["sections"] = new JsonArray(_sections.Items.Select(refs.Of).ToArray());
        data["closed"] = _closed;
        data["cut"] = cut;
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _sections.Replace((data["sections"] as JsonArray ?? []).Select(refs.Resolve).OfType<StandInSketch>());
        _closed = (bool?)data["closed"] ?? false;
        cut = (bool?)data["cut"] ?? _cutKind;
        return _sections.GetCount() >= 2;
    }
}

/// <summary>Выдавливание: отвечает только за определение приклеивания.</summary>
internal sealed class StandInBossExtrusion(StandInPart part) : StandInExtrusion(part, cut: false), ksBossExtrusionDefinition;

/// <summary>Вырезание выдавливанием: отвечает только за определение выреза.</summary>
internal sealed class StandInCutExtrusion(StandInPart part) : StandInExtrusion(part, cut: true), ksCutExtrusionDefinition;
