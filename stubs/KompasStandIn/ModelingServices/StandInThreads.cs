// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Модельная резьба (API7): узел дерева на
// цилиндрической грани — условное изображение, тела не меняет. Внутренняя она или наружная — по грани (грань
// выреза — отверстие); длина по умолчанию — вся грань; номинал и шаг — из таблицы резьб (с обозначением) или как
// заданы; концы оси — по оси грани.
using System.Text.Json.Nodes;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

internal sealed partial class StandInPart : ISymbols3DContainer
{
    public object? Threads => new StandInThreads(this);
}

/// <summary>Резьбы детали: Add() — новая, ещё не построенная резьба.</summary>
internal sealed class StandInThreads(StandInPart part) : IThreads
{
    public IThread? Add() => new StandInThread(part);
}

/// <summary>Резьба на цилиндрической грани.</summary>
internal sealed class StandInThread(StandInPart part) : StandInEdit(part, StandInServiceKinds.Thread), IThread, IThreadsParameters
{
    private StandInFaceKey? _face;
    private ModelFace? _geometry;
    private double _length;
    private string _designation = "";
    private double _diameter, _pitch;

    protected override string DefaultName => "Условное изображение резьбы";

    public IModelObject? BaseObject
    {
        get => null;
        set
        {
            _face = StandInFaceKey.Of(value);
            _geometry = (value as StandInFace)?.Geometry;
        }
    }

    public bool AutoDiameter { get; set; } = true;
    public bool AutoLenght { get; set; } = true;
    public bool LeftThread { get; set; }

    /// <summary>Длина: при AutoLenght — вся грань вдоль оси.</summary>
    public double Lenght
    {
        get => AutoLenght ? Span().Length : _length;
        set => _length = value;
    }

    public bool Internal => _geometry?.Inner ?? false;

    public double InternalDiameterCoefficient => 1.082531755;

    /// <summary>Прямо заданные номинал и шаг снимают табличное обозначение.</summary>
    public double Diameter { get => _diameter; set => (_diameter, _designation) = (value, ""); }

    public double Pitch { get => _pitch; set => (_pitch, _designation) = (value, ""); }
    public string Designation => _designation;
    public string Standard => "";

    /// <summary>Номинал и шаг из таблицы: есть там такое сочетание — берутся вместе с обозначением.</summary>
    public bool Init(string table, double diameter, double pitch)
    {
        if (StandInSystemSettings.Tables.FirstOrDefault(t => t.Name == table) is not { } found || !found.Has(diameter, pitch)) return false;
        (_diameter, _pitch, _designation) = (diameter, pitch, found.Designation(diameter, pitch));
        return true;
    }

    public bool GetLimitPoints(out double x1, out double y1, out double z1, out double x2, out double y2, out double z2)
    {
        var (start, _, direction) = Span();
        var end = start + direction * Lenght;
        (x1, y1, z1, x2, y2, z2) = (start.X, start.Y, start.Z, end.X, end.Y, end.Z);
        return _geometry?.Axis is not null;
    }

    /// <summary>Начало оси на краю грани, длина грани вдоль оси и направление оси.</summary>
    private (Vec3 Start, double Length, Vec3 Direction) Span()
    {
        if (_geometry is not { Axis: { } axis } face) return (Vec3.Zero, 0, Vec3.UnitZ);
        var d = axis.Direction.Normalized();
        var along = face.Triangles.SelectMany(t => new[] { t.A, t.B, t.C }).Select(p => (p - axis.Origin).Dot(d)).ToList();
        var (min, max) = along.Count == 0 ? (0, 0) : (along.Min(), along.Max());
        return (axis.Origin + d * min, max - min, d);
    }

    protected override bool Defined => _face is not null && _geometry is { Kind: FaceKind.Cylindrical } && Diameter > 0 && Pitch > 0
        && (AutoLenght || _length > 0);

    internal override void Apply(StandInBuild build)
    {
        // Грань под резьбой должна остаться цилиндрической; тела резьба не меняет.
        if (_face is null || (build.Face(_face) ?? OnSameAxis(build)) is not { Kind: FaceKind.Cylindrical } face)
        {
            build.Fail(145);
            return;
        }
        _geometry = face;
        _face = new StandInFaceKey(face.Point, face.Normal);
    }

    /// <summary>Грань, сменившая диаметр (вал или отверстие по переменной): цилиндрическая на той же оси.</summary>
    private ModelFace? OnSameAxis(StandInBuild build)
    {
        if (_geometry is not { Axis: { } was } old) return null;
        var d = was.Direction.Normalized();
        bool Collinear(FaceAxis a)
        {
            var offset = a.Origin - was.Origin;
            return Math.Abs(a.Direction.Normalized().Dot(d)) >= 1 - 1e-6 && (offset - d * offset.Dot(d)).Length <= 1e-6;
        }
        return build.Bodies.SelectMany(b => b.Shape.Faces)
            .Where(f => f.Kind == FaceKind.Cylindrical && f.Inner == old.Inner && f.Axis is { } a && Collinear(a))
            .MinBy(f => Math.Abs(f.Radius - old.Radius));
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["face"] = _face?.Store();
        data["thread"] = new JsonArray(Diameter, Pitch, _length, AutoLenght, LeftThread, _designation);
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _face = StandInFaceKey.Load(data["face"]);
        _geometry = _face is null ? null : Part.Faces.FirstOrDefault(f => _face.Distance(f.Geometry) <= StandInFaceKey.Tolerance)?.Geometry;
        if (data["thread"] is not JsonArray { Count: 6 } t) return false;
        (_diameter, _pitch, _length) = ((double?)t[0] ?? 0, (double?)t[1] ?? 0, (double?)t[2] ?? 0);
        (AutoLenght, LeftThread, _designation) = ((bool?)t[3] ?? true, (bool?)t[4] ?? false, (string?)t[5] ?? "");
        return Defined;
    }
}
