// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Сопряжения сборки: тип, две стороны
// (грань компонента — по её номеру в компоненте, или его плоскость, ось, начало координат; либо объект самой
// сборки), ориентация и значение. Решателя нет: совпадение и расстояние двух параллельных плоскостей (или
// плоскости и точки) и соосность двух осей переставляют незафиксированный компонент сдвигом; несовместимые
// стороны (непараллельные плоскости, ось с плоскостью) не налагаются. Прочие типы только записываются.
// Узлы дерева сборки (компонент, сопряжение) удаляют свой объект из сборки.
using System.Text.Json.Nodes;
using Kompas6Constants3D;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Сторона сопряжения: чей объект (компонент или сама сборка), какого типа, номер грани.</summary>
internal sealed record MateEnd(StandInPart Owner, Obj3dType Kind, int Index)
{
    /// <summary>Сторона по объекту модели; null — такой объект сопрягать нельзя.</summary>
    public static MateEnd? Of(object? obj) => obj switch
    {
        StandInDefaultEntity datum => new MateEnd(datum.Part, datum.Kind, -1),
        StandInFace face when face.Part.IndexOfFace(face) is var i and >= 0
            => new MateEnd(face.Part, Obj3dType.o3d_face, i),
        _ => null,
    };

    /// <summary>Компонент сборки, который переставляется (у объекта подсборки — сама подсборка); null — объект самой сборки.</summary>
    public StandInPart? Component => Owner.TopComponent;

    public object? Resolve() => Kind == Obj3dType.o3d_face
        ? Owner.FaceAt(Index)
        : Owner.get_DefaultObject((ksObj3dTypeEnum)(int)Kind);

    /// <summary>Плоскость стороны в осях сборки: точка и единичная нормаль; null — сторона не плоская.</summary>
    public (Vec3 Point, Vec3 Normal)? Plane => (Resolve() as IStandInPlanar)?.PlaneFrame is { } frame
        ? (Owner.ToAssembly(frame.Origin), Owner.DirectionToAssembly(frame.Z).Normalized())
        : null;

    /// <summary>Прямая стороны в осях сборки (ось или ось цилиндрической грани); null — у стороны её нет.</summary>
    public (Vec3 Point, Vec3 Direction)? Line => Resolve() switch
    {
        StandInFace { Geometry.Axis: { } axis } => (Owner.ToAssembly(axis.Origin), Owner.DirectionToAssembly(axis.Direction).Normalized()),
        IStandInLinear { Line: { } line } => (Owner.ToAssembly(line.Point), Owner.DirectionToAssembly(line.Direction).Normalized()),
        _ => null,
    };

    /// <summary>Точка стороны (начало координат) в осях сборки.</summary>
    public Vec3? Point => Resolve() is IStandInPointLike p && Kind == Obj3dType.o3d_pointCS ? Owner.ToAssembly(p.Point) : null;

    /// <summary>Чей объект — путём номеров компонентов от вершины сборки ([] — сама сборка, [1, 0] — компонент 0 подсборки 1).</summary>
    public JsonObject Store() => new()
    {
        ["component"] = new JsonArray([.. Path(Owner).Select(i => (JsonNode)i)]),
        ["kind"] = (int)Kind,
        ["index"] = Index,
    };

    private static IEnumerable<int> Path(StandInPart part) => part.Assembly is { } assembly
        ? [.. Path(assembly), assembly.Components.ToList().IndexOf(part)]
        : [];

    public static MateEnd? Load(StandInPart top, JsonNode? data)
    {
        StandInPart? owner = top;
        foreach (var i in (data?["component"] as JsonArray ?? []).Select(n => (int?)n ?? -1))
            owner = owner is not null && i >= 0 && i < owner.Components.Count ? owner.Components[i] : null;
        return owner is null ? null : new MateEnd(owner, (Obj3dType)((int?)data?["kind"] ?? 0), (int?)data?["index"] ?? -1);
    }
}

/// <summary>Сопряжения сборки.</summary>
internal sealed class StandInMates(StandInPart top) : IMateConstraints3D
{
    private readonly List<StandInMate> _items = [];

    internal IReadOnlyList<StandInMate> Items => _items;

    internal StandInPart Top => top;

    /// <summary>Новое сопряжение: в сборку оно попадает, когда наложится (Update).</summary>
    public IMateConstraint3D? Add(MateConstraintType type) => new StandInMate(this, type);

    public int Count => _items.Count;

    public object? get_MateConstraint3D(int index) => index >= 0 && index < _items.Count ? _items[index] : null;

    internal void Accept(StandInMate mate)
    {
        if (!_items.Contains(mate)) _items.Add(mate);
        top.Touch();
    }

    internal bool Remove(StandInMate mate)
    {
        if (!_items.Remove(mate)) return false;
        top.Touch();
        return true;
    }

    internal void RemoveWhere(Predicate<StandInMate> match) => _items.RemoveAll(match);

    internal void Load(JsonObject data)
    {
        var mate = new StandInMate(this, (MateConstraintType)((int?)data["type"] ?? 0));
        if (mate.Load(data)) _items.Add(mate);
    }
}

/// <summary>Сопряжение: тип, стороны, ориентация, значение.</summary>
internal sealed class StandInMate(StandInMates mates, MateConstraintType type) : IMateConstraint3D
{
    private const double Tolerance = 1e-6;
    private static int _lastReference;
    private MateEnd? _end1, _end2;
    private StandInAssemblyNode? _node;

    public int Reference { get; } = Interlocked.Increment(ref _lastReference);

    public MateConstraintType ConstraintType => type;

    public string Name { get; private set; } = "";

    public bool Valid { get; private set; }

    public IModelObject BaseObject1 { get => (IModelObject)_end1?.Resolve()!; set => _end1 = MateEnd.Of(value); }

    public IModelObject BaseObject2 { get => (IModelObject)_end2?.Resolve()!; set => _end2 = MateEnd.Of(value); }

    public ksMateConstraintAlignmentEnum Alignment { get; set; }

    public double ParamValue { get; set; }

    /// <summary>Узел сопряжения в дереве сборки.</summary>
    public object Owner => _node ??= new StandInAssemblyNode(null, this);

    /// <summary>Сопряжение держит компонент <paramref name="part"/> (его объект или объект внутри него, если это подсборка).</summary>
    internal bool Refers(StandInPart part) => _end1?.Component == part || _end2?.Component == part;

    /// <summary>Наложить: переставить компонент, если тип это умеет, и встать в сборку; false — стороны несовместимы.</summary>
    public bool Update()
    {
        Valid = _end1 is not null && _end2 is not null && _end1.Component != _end2.Component && Place(_end1, _end2);
        if (!Valid) return false;
        if (Name.Length == 0) Name = mates.Top.NextName(Title);
        mates.Accept(this);
        return true;
    }

    internal bool Delete() => mates.Remove(this);

    private string Title => type switch
    {
        MateConstraintType.mc_Coincidence => "Совпадение",
        MateConstraintType.mc_Distance => "На расстоянии",
        MateConstraintType.mc_Concentric => "Соосность",
        MateConstraintType.mc_Parallel => "Параллельность",
        MateConstraintType.mc_Perpendicular => "Перпендикулярность",
        MateConstraintType.mc_Angle => "Под углом",
        MateConstraintType.mc_Tangency => "Касание",
        _ => "Сопряжение",
    };

    /// <summary>Сдвиг, который ставит сторону 2 на место относительно стороны 1; его делает незафиксированный компонент.</summary>
    private bool Place(MateEnd end1, MateEnd end2)
    {
        Vec3? shift = type switch
        {
            MateConstraintType.mc_Coincidence or MateConstraintType.mc_Distance => Offset(end1, end2, type == MateConstraintType.mc_Distance ? ParamValue : 0),
            MateConstraintType.mc_Concentric => Coaxial(end1, end2),
            _ => Vec3.Zero,
        };
        if (shift is not { } move) return false;
        if (move.Length <= Tolerance) return true;
        if (Movable(end2.Component) is { } second) second.Place.Move(move);
        else if (Movable(end1.Component) is { } first) first.Place.Move(move * -1);
        else return false;
        return true;
    }

    private static StandInPart? Movable(StandInPart? component) => component is { Fixed: false } ? component : null;

    /// <summary>Плоскость и плоскость (параллельные) или плоскость и точка: сдвиг по нормали до зазора <paramref name="gap"/>.</summary>
    private static Vec3? Offset(MateEnd end1, MateEnd end2, double gap)
    {
        if (end1.Plane is { } plane1)
        {
            if (end2.Plane is { } plane2)
                return Math.Abs(Math.Abs(plane1.Normal.Dot(plane2.Normal)) - 1) > Tolerance
                    ? null
                    : Along(plane1.Normal, (plane2.Point - plane1.Point).Dot(plane1.Normal), gap);
            return end2.Point is { } point2 ? Along(plane1.Normal, (point2 - plane1.Point).Dot(plane1.Normal), gap) : Vec3.Zero;
        }
        return end2.Plane is { } plane && end1.Point is { } point1
            ? Along(plane.Normal, (point1 - plane.Point).Dot(plane.Normal), gap) * -1
            : Vec3.Zero;
    }

    /// <summary>Сдвиг по нормали: расстояние <paramref name="distance"/> становится <paramref name="gap"/> (по ту же сторону).</summary>
    private static Vec3 Along(Vec3 normal, double distance, double gap) => normal * ((distance < 0 ? -gap : gap) - distance);

    /// <summary>Две параллельные оси: сдвиг поперёк, пока не совпадут; ось с не-осью несовместима.</summary>
    private static Vec3? Coaxial(MateEnd end1, MateEnd end2)
    {
        if (end1.Line is not { } line1 || end2.Line is not { } line2
            || Math.Abs(Math.Abs(line1.Direction.Dot(line2.Direction)) - 1) > Tolerance)
            return null;
        var apart = line2.Point - line1.Point;
        return (apart - line1.Direction * apart.Dot(line1.Direction)) * -1;
    }

    internal JsonObject Store() => new()
    {
        ["type"] = (int)type,
        ["name"] = Name,
        ["alignment"] = (int)Alignment,
        ["value"] = ParamValue,
        ["end1"] = _end1?.Store(),
        ["end2"] = _end2?.Store(),
    };

    internal bool Load(JsonObject data)
    {
        Name = (string?)data["name"] ?? "";
        Alignment = (ksMateConstraintAlignmentEnum)((int?)data["alignment"] ?? 0);
        ParamValue = (double?)data["value"] ?? 0;
        (_end1, _end2) = (MateEnd.Load(mates.Top, data["end1"]), MateEnd.Load(mates.Top, data["end2"]));
        return Valid = _end1 is not null && _end2 is not null;
    }
}

/// <summary>Узел дерева сборки: компонент или сопряжение; удаление убирает его из сборки.</summary>
internal sealed class StandInAssemblyNode(StandInPart? component, StandInMate? mate) : IFeature7
{
    /// <summary>Состояние «положение не определено» (ksFsUndefined).</summary>
    private const int Undefined = 0x100;

    public bool Delete() => component is not null
        ? component.Assembly?.Remove(component) ?? false
        : mate?.Delete() ?? false;

    public string Name => component?.Name ?? mate?.Name ?? "";

    public bool Valid => mate?.Valid ?? true;

    public int ObjectError => 0;

    public int State => component is { Undefined: true } ? Undefined : 0;

    public ksFeatureTypeEnum FeatureType => component?.Assembly is not null ? ksFeatureTypeEnum.ksFeaturePart : 0;

    public object ResultBodies => component?.Bodies.Cast<object>().ToArray() ?? [];

    public object? get_SubFeatures(ksTreeTypeEnum treeType, bool allLevels, bool ownOnly) => null;

    public object? get_Variables(bool allLevels, bool ownOnly) => null;
}
