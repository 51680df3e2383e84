// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Правки граней: сдвиг торца призмы вдоль
// нормали (FaceMover), новый диаметр цилиндрической грани полной окружности (FaceResizer), удаление граней
// выреза или приклеенной призмы с залечиванием (FaceRemover), доведение торца до плоскости с отступом
// (FaceReplacer). Грани запоминаются ключами (точка и нормаль) и находятся заново при каждом пересчёте.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Kompas6Constants;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Сдвиг граней: торец призмы уходит вдоль своей нормали на «Расстояние» (Direction — в сторону нормали).</summary>
internal sealed class StandInFaceMover(StandInPart part) : StandInEdit(part, StandInEditKinds.FaceMover), FaceMover
{
    private List<StandInFaceKey> _faces = [];

    protected override string DefaultName => "Перемещение грани";

    public double Offset { get; set; }
    public bool Direction { get; set; } = true;

    public bool SetFaces(object faces, bool redraw)
    {
        if (KeysOf(faces) is not { } keys) return false;
        _faces = keys;
        return true;
    }

    protected override IEnumerable<(string Note, double Value)> Parameters => [("Расстояние", Offset)];

    protected override bool Defined => _faces.Count > 0 && Offset > 0;

    internal override void Apply(StandInBuild build)
    {
        var distance = P("Расстояние", Offset) * (Direction ? 1 : -1);
        foreach (var key in _faces)
        {
            if (Locate(build, key) is not var (body, face)) return;
            build.Replace(body, build.Bodies[body].Shape.MoveFace(face.Index, distance));
        }
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["faces"] = StoreKeys(_faces);
        (data["offset"], data["direction"]) = (Offset, Direction);
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _faces = LoadKeys(data["faces"]);
        (Offset, Direction) = ((double?)data["offset"] ?? 0, (bool?)data["direction"] ?? true);
        return Defined;
    }
}

/// <summary>Новый диаметр цилиндрических граней: окружность профиля их призмы (тела или выреза) меняет радиус.</summary>
internal sealed class StandInFaceResizer(StandInPart part) : StandInEdit(part, StandInEditKinds.FaceResizer), IFaceResizer
{
    private List<StandInFaceKey> _faces = [];

    protected override string DefaultName => "Изменение размера грани";

    /// <summary>Грани: массив граней; вид правки выводится из них (все цилиндрические — диаметр цилиндра).</summary>
    public object Faces
    {
        get => _faces.Select(k => Part.Faces.FirstOrDefault(f => k.Distance(f.Geometry) <= StandInFaceKey.Tolerance)).ToArray();
        set
        {
            _faces = KeysOf(value) ?? [];
            FaceResizerType = value is object[] items && items.Length > 0 && items.All(i => i is StandInFace { Geometry.Kind: FaceKind.Cylindrical })
                ? ksFaceResizerTypeEnum.ksFaceResizerCylinder
                : 0;
        }
    }

    public ksFaceResizerTypeEnum FaceResizerType { get; private set; }

    public double CylinderDiameter { get; set; }

    public double SphereDiameter { get => 0; set => throw Unsupported("сферическая грань"); }

    /// <summary>
    /// Setting a cone angle likewise always throws COMException here, and the getter gives 0,
    /// whereas KOMPAS-3D accepts a cone angle for conical faces.
    /// </summary>
    public double ConeAngle { get => 0; set => throw Unsupported("коническая грань"); }

    protected override bool Defined => _faces.Count > 0 && FaceResizerType == ksFaceResizerTypeEnum.ksFaceResizerCylinder && CylinderDiameter > 0;

    internal override void Apply(StandInBuild build)
    {
        foreach (var key in _faces)
        {
            if (Locate(build, key) is not var (body, face)) return;
            var prism = face.Prism;
            if (face.Kind != FaceKind.Cylindrical || prism.Profile.Loops[face.Loop].Segments is not [Arc2 { IsFullCircle: true } arc])
                throw Unsupported("новый размер грани, не цилиндрической по полной окружности,");
            var loops = prism.Profile.Loops.Select((l, i) => i == face.Loop ? Loop.Circle(arc.Centre, CylinderDiameter / 2) : l);
            var resized = new Prism(prism.Frame, new Profile(loops), prism.Z0, prism.Z1);
            build.Replace(body, WithPrism(build.Bodies[body].Shape, prism, resized));
        }
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["faces"] = StoreKeys(_faces);
        data["diameter"] = CylinderDiameter;
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _faces = LoadKeys(data["faces"]);
        CylinderDiameter = (double?)data["diameter"] ?? 0;
        FaceResizerType = ksFaceResizerTypeEnum.ksFaceResizerCylinder;
        return Defined;
    }
}

/// <summary>
/// Удаление граней с залечиванием: уходит вырез, которому грань принадлежит (отверстие заполняется), или
/// приклеенная к телу призма; грани основания тела залечить нечем. Без сохранения тела — не поддерживается.
/// </summary>
internal sealed class StandInFaceRemover(StandInPart part) : StandInEdit(part, StandInEditKinds.FaceRemover), IFaceRemover
{
    private List<StandInFaceKey> _faces = [];

    protected override string DefaultName => "Удаление грани";

    public object Faces
    {
        get => _faces.Select(k => Part.Faces.FirstOrDefault(f => k.Distance(f.Geometry) <= StandInFaceKey.Tolerance)).ToArray();
        set => _faces = KeysOf(value) ?? [];
    }

    public bool SaveBody { get; set; } = true;

    protected override bool Defined => _faces.Count > 0;

    internal override void Apply(StandInBuild build)
    {
        // Removing faces with SaveBody off always throws here, whereas KOMPAS-3D can remove the
        // faces and leave an open shell instead of a healed solid.
        if (!SaveBody) throw Unsupported("удаление граней без сохранения тела (открытая оболочка)");
        var found = new List<(int Body, ModelFace Face)>();
        foreach (var key in _faces)
        {
            if (Locate(build, key) is not { } hit) return;
            found.Add(hit);
        }
        foreach (var group in found.GroupBy(h => h.Body))
        {
            var shape = build.Bodies[group.Key].Shape;
            foreach (var prism in group.Select(h => h.Face.Prism).Distinct())
            {
                if (ReferenceEquals(prism, shape.Positives[0]))
                    throw Unsupported("удаление грани основания тела (залечить её нечем)");
                shape = WithPrism(shape, prism, null);
            }
            build.Replace(group.Key, shape);
        }
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["faces"] = StoreKeys(_faces);
        data["saveBody"] = SaveBody;
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _faces = LoadKeys(data["faces"]);
        SaveBody = (bool?)data["saveBody"] ?? true;
        return Defined;
    }
}

/// <summary>
/// Замена граней: торец призмы, параллельный цели (плоскости или плоской грани), доводится до неё с отступом —
/// по ту же сторону от цели, где грань была, а с OffsetDirection — по другую.
/// </summary>
internal sealed class StandInFaceReplacer(StandInPart part) : StandInEdit(part, StandInEditKinds.FaceReplacer), IFaceReplacer
{
    private List<StandInFaceKey> _faces = [];
    private Plane3? _target;
    private object[] _newObjects = [];

    protected override string DefaultName => "Замена грани";

    public object BaseObjects
    {
        get => _faces.Select(k => Part.Faces.FirstOrDefault(f => k.Distance(f.Geometry) <= StandInFaceKey.Tolerance)).ToArray();
        set => _faces = KeysOf(value) ?? [];
    }

    /// <summary>Цель: массив из одной плоскости или плоской грани; её плоскость запоминается сразу.</summary>
    public object NewObjects
    {
        get => _newObjects;
        set
        {
            _newObjects = value as object[] ?? [];
            _target = _newObjects is [IStandInPlanar { PlaneFrame: { } frame }] ? frame.PlaneXY : null;
        }
    }

    public double Offset { get; set; }
    public bool OffsetDirection { get; set; }

    /// <summary>Другого решения у доведения торца до плоскости нет.</summary>
    public bool IsNextSolutionAvailable => false;

    protected override bool Defined => _faces.Count > 0 && _target is not null;

    internal override void Apply(StandInBuild build)
    {
        var target = _target!.Value;
        foreach (var key in _faces)
        {
            if (Locate(build, key) is not var (body, face)) return;
            var along = face.Normal.Dot(target.Normal);
            if (face.Role == FaceRole.Side || Math.Abs(Math.Abs(along) - 1) > 1e-9)
                throw Unsupported("замена грани, не параллельной цели торцевой грани призмы,");
            var now = target.SignedDistance(face.Point);
            var wanted = (Math.Abs(now) < 1e-9 ? 1 : Math.Sign(now)) * (OffsetDirection ? -1 : 1) * Math.Abs(Offset);
            build.Replace(body, build.Bodies[body].Shape.MoveFace(face.Index, (wanted - now) * along));
        }
    }

    protected override void StoreDefinition(JsonObject data, StandInTreeRefs refs)
    {
        data["faces"] = StoreKeys(_faces);
        if (_target is { } t) data["target"] = new JsonArray(Store(t.Point), Store(t.Normal));
        (data["offset"], data["beyond"]) = (Offset, OffsetDirection);
    }

    protected override bool LoadDefinition(JsonObject data, StandInTreeRefs refs)
    {
        _faces = LoadKeys(data["faces"]);
        if (data["target"] is JsonArray { Count: 2 } t) _target = new Plane3(Vector(t[0]), Vector(t[1]));
        (Offset, OffsetDirection) = ((double?)data["offset"] ?? 0, (bool?)data["beyond"] ?? false);
        return Defined;
    }
}
