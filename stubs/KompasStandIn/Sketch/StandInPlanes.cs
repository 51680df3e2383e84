// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Вспомогательные плоскости под эскизы:
// смещённая от другой плоскости, под углом к ней вокруг оси или прямого ребра, через три вершины. Плоскость
// считает свою систему координат при Create() из того, что записали в её определение.
using System.Text.Json.Nodes;
using Kompas6API5;
using Kompas6Constants3D;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Вспомогательная плоскость: объект модели, который сам отвечает за своё определение. Числа
/// определения (смещение, угол) — параметры узла с подписью: выражение, связанное с ними, двигает плоскость.</summary>
internal abstract class StandInPlaneEntity(StandInPart part, Obj3dType kind) : StandInEntity(part, kind), IStandInPlanar
{
    private StandInVariables? _parameters;

    /// <summary>Система координат плоскости по нынешним значениям параметров; null — плоскость не построена.
    /// Плоскость, прочитанная из файла без своих опор, стоит там, где была записана.</summary>
    public Frame? PlaneFrame => Built ? Compute() ?? Stored : null;

    /// <summary>Плоскость, записанная в файл.</summary>
    protected Frame? Stored { get; set; }

    /// <summary>Опоры плоскости (базовая плоскость, ось) — для каскада удаления.</summary>
    protected abstract IEnumerable<object?> Supports { get; }

    internal override IEnumerable<StandInEntity> Inputs => Supports.OfType<StandInEntity>().Where(Part.Tree.Contains);

    internal override void StoreInputs(JsonObject data, StandInTreeRefs refs)
    {
        data["supports"] = new JsonArray([.. Supports.Select(refs.Of)]);
        if (PlaneFrame is { } frame) data["frame"] = SketchStore.Of(frame);
        if (_parameters is { } set) data["parameters"] = set.Store();
        StoreDefinition(data);
    }

    internal override bool LoadInputs(JsonObject data, StandInTreeRefs refs)
    {
        LoadSupports([.. (data["supports"] as JsonArray ?? []).Select(refs.Resolve)]);
        Stored = SketchStore.Frame(data["frame"]);
        LoadDefinition(data);
        if (data["parameters"] is JsonArray parameters)
        {
            _parameters = Part.NewParameters();
            _parameters.Load(parameters);
        }
        return Stored is not null;
    }

    protected abstract void LoadSupports(IReadOnlyList<object?> supports);

    protected virtual void StoreDefinition(JsonObject data) { }

    protected virtual void LoadDefinition(JsonObject data) { }

    /// <summary>Подпись и значение параметра плоскости; null — параметра нет.</summary>
    protected virtual (string Note, double Value)? Parameter => null;

    /// <summary>Значение параметра: связанное выражение, если его вычислили, иначе записанное в определение.</summary>
    protected double ParameterValue(double written) =>
        _parameters is { } set && Parameter is var (note, _) ? set.Value(note) : written;

    protected override bool Build()
    {
        if (Compute() is null) return false;
        if (Parameter is var (note, value))
        {
            _parameters = Part.NewParameters();
            _parameters.AddParameter(note, value);
        }
        return true;
    }

    internal override object? Variables => _parameters;

    internal override void OnDeleted()
    {
        base.OnDeleted();
        _parameters?.Retire();
    }

    /// <summary>Плоскость по определению; null — определение не задано или не годится.</summary>
    protected abstract Frame? Compute();

    protected static Frame? FrameOf(object? plane) => (plane as IStandInPlanar)?.PlaneFrame;
}

/// <summary>Плоскость, смещённая от другой по её нормали (direction = true) или против нормали.</summary>
internal sealed class StandInOffsetPlane(StandInPart part) : StandInPlaneEntity(part, Obj3dType.o3d_planeOffset), ksPlaneOffsetDefinition
{
    private object? _base;

    public double offset { get; set; }
    public bool direction { get; set; } = true;

    public bool SetPlane(object plane)
    {
        if (FrameOf(plane) is null) return false;
        _base = plane;
        return true;
    }

    protected override string DefaultName => "Смещённая плоскость";

    protected override IEnumerable<object?> Supports => [_base];

    protected override void LoadSupports(IReadOnlyList<object?> supports) => _base = supports.FirstOrDefault();

    protected override void StoreDefinition(JsonObject data) => (data["offset"], data["direction"]) = (offset, direction);

    protected override void LoadDefinition(JsonObject data) =>
        (offset, direction) = ((double?)data["offset"] ?? 0, (bool?)data["direction"] ?? true);

    protected override (string Note, double Value)? Parameter => ("Расстояние", offset);

    protected override Frame? Compute() =>
        FrameOf(_base) is { } frame && ParameterValue(offset) is var d && double.IsFinite(d) && d != 0
            ? frame.Translated(frame.Z * (direction ? d : -d))
            : null;
}

/// <summary>Плоскость под углом к другой вокруг оси, лежащей в ней или ей параллельной.</summary>
internal sealed class StandInAnglePlane(StandInPart part) : StandInPlaneEntity(part, Obj3dType.o3d_planeAngle), ksPlaneAngleDefinition
{
    private object? _base, _axis;

    public double angle { get; set; }

    public bool SetPlane(object plane)
    {
        if (FrameOf(plane) is null) return false;
        _base = plane;
        return true;
    }

    public bool SetAxis(object axis)
    {
        if ((axis as IStandInLinear)?.Line is null) return false;
        _axis = axis;
        return true;
    }

    protected override string DefaultName => "Плоскость под углом";

    protected override (string Note, double Value)? Parameter => ("Угол", angle);

    protected override IEnumerable<object?> Supports => [_base, _axis];

    protected override void LoadSupports(IReadOnlyList<object?> supports) =>
        (_base, _axis) = (supports.ElementAtOrDefault(0), supports.ElementAtOrDefault(1));

    protected override void StoreDefinition(JsonObject data) => data["angle"] = angle;

    protected override void LoadDefinition(JsonObject data) => angle = (double?)data["angle"] ?? 0;

    protected override Frame? Compute()
    {
        var degrees = ParameterValue(angle);
        if (FrameOf(_base) is not { } frame || (_axis as IStandInLinear)?.Line is not var (point, direction)
            || !double.IsFinite(degrees) || direction.Length == 0)
            return null;
        // Ось должна лежать в плоскости или быть ей параллельной — иначе поворот не определён.
        return Math.Abs(direction.Normalized().Dot(frame.Z)) > 1e-9 ? null : frame.Rotated(point, direction, degrees * Math.PI / 180);
    }
}

/// <summary>Плоскость через три вершины модели: начало — первая, ось X — ко второй.</summary>
internal sealed class StandInThreePointPlane(StandInPart part) : StandInPlaneEntity(part, Obj3dType.o3d_plane3Points), ksPlane3PointsDefinition
{
    private readonly IStandInPointLike?[] _points = new IStandInPointLike?[3];

    public bool SetPoint(int number, object vertex)
    {
        if (number is < 1 or > 3 || vertex is not IStandInPointLike point) return false;
        _points[number - 1] = point;
        return true;
    }

    protected override string DefaultName => "Плоскость через три вершины";

    // Вершины пересоздаются каждым пересчётом тел: прочитанная плоскость стоит там, где записана.
    protected override IEnumerable<object?> Supports => [];

    protected override void LoadSupports(IReadOnlyList<object?> supports) { }

    protected override Frame? Compute()
    {
        if (Stored is not null || _points.Any(p => p is null)) return null;
        var (p0, p1, p2) = (_points[0]!.Point, _points[1]!.Point, _points[2]!.Point);
        var normal = (p1 - p0).Cross(p2 - p0);
        if ((p1 - p0).Length < 1e-9 || normal.Length < 1e-9) return null;
        return Frame.Create(p0, normal, p1 - p0);
    }
}
