// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Объекты модели API5 (ksEntity) —
// общая основа эскизов, плоскостей и операций; дерево построения детали (созданные объекты по порядку)
// и его узлы (ksFeature); объекты детали по умолчанию — базовые плоскости, оси и начало координат.
// Эскизы и вспомогательные плоскости создаёт часть эскизов; прочие типы — фабрики FeatureFactories
// (их заполняет часть операций), тип без фабрики отвечает COMException.
using System.Runtime.InteropServices;
using Kompas6API5;
using Kompas6Constants3D;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Объект модели API5: тип, имя, построен ли он и его узел дерева.</summary>
internal abstract partial class StandInEntity(StandInPart part, Obj3dType kind) : ksEntity
{
    private StandInFeature? _node;

    internal StandInPart Part { get; } = part;

    internal Obj3dType Kind { get; } = kind;

    public string name { get; set; } = "";

    /// <summary>Create() прошёл: объект в дереве построения.</summary>
    internal bool Built { get; private set; }

    /// <summary>Построить объект по его определению; построенный встаёт в конец дерева.</summary>
    public bool Create()
    {
        if (Built || !Build()) return false;
        Built = true;
        if (string.IsNullOrWhiteSpace(name)) name = Part.NextName(DefaultName);
        Part.Tree.Add(this);
        Part.Touch();
        return true;
    }

    /// <summary>Построение по определению; false — определение не задано или не годится.</summary>
    protected abstract bool Build();

    /// <summary>Имя узла по умолчанию («Эскиз», «Смещённая плоскость» …) — к нему добавляется номер.</summary>
    protected abstract string DefaultName { get; }

    /// <summary>Определение объекта: по умолчанию объект сам отвечает за интерфейс своего определения.</summary>
    public virtual object? GetDefinition() => this;

    /// <summary>Узел дерева построения этого объекта.</summary>
    public object? GetFeature() => _node ??= new StandInFeature(this);

    /// <summary>Переменные узла (<see cref="ksVariableCollection"/>); null — у объекта их нет.</summary>
    internal virtual object? Variables => null;

    /// <summary>Объект удалён из дерева (<see cref="StandInDocument3D.DeleteObject"/>).</summary>
    internal virtual void OnDeleted() => Built = false;

    public bool Update() => Built;
}

/// <summary>Узел дерева построения: имя и объект; у корня (объект null) подчинённые — всё дерево детали.</summary>
internal sealed partial class StandInFeature(StandInEntity? entity, StandInPart? root = null) : Feature
{
    internal StandInEntity? Entity { get; } = entity;

    /// <summary>Деталь, корнем дерева которой служит узел; у прочих узлов — null.</summary>
    internal StandInPart? Root { get; } = root;

    public string name => Entity?.name ?? root?.Name ?? "";

    public object? GetObject() => Entity;

    public bool excluded { get => Entity?.Excluded ?? false; set => Entity?.Part.Exclude(Entity, value); }

    public object VariableCollection =>
        Entity?.Variables ?? (Entity is null ? root?.Variables : null) ?? throw new COMException($"Подставной КОМПАС: у узла «{name}» нет переменных.");

    /// <summary>Подчинённые узлы: у корня — узлы дерева детали по порядку, у прочих — нет.</summary>
    public object? SubFeatureCollection(bool allLevels, bool ownOnly) =>
        new StandInFeatureCollection(root is null ? [] : [.. root.Tree.Select(e => (StandInFeature)e.GetFeature()!)]);
}

/// <summary>Узлы дерева построения.</summary>
internal sealed class StandInFeatureCollection(List<StandInFeature> items) : ksFeatureCollection
{
    public int GetCount() => items.Count;

    public Feature? GetByIndex(int index) => index >= 0 && index < items.Count ? items[index] : null;
}

/// <summary>Объект детали по умолчанию: базовая плоскость, ось или начало координат. Отвечает и за API7 (IModelObject).</summary>
internal sealed class StandInDefaultEntity : StandInEntity, IStandInPlanar, IStandInLinear, IStandInPointLike, IModelObject
{
    private readonly string _title;

    public StandInDefaultEntity(StandInPart part, Obj3dType kind, string title) : base(part, kind)
    {
        _title = title;
        name = title;
    }

    protected override bool Build() => true;

    protected override string DefaultName => _title;

    public Frame? PlaneFrame => Kind switch
    {
        Obj3dType.o3d_planeXOY => BasePlaneFrames.XOY,
        Obj3dType.o3d_planeXOZ => BasePlaneFrames.XOZ,
        Obj3dType.o3d_planeYOZ => BasePlaneFrames.YOZ,
        _ => null,
    };

    public (Vec3 Point, Vec3 Direction)? Line => Kind switch
    {
        Obj3dType.o3d_axisOX => (Vec3.Zero, Vec3.UnitX),
        Obj3dType.o3d_axisOY => (Vec3.Zero, Vec3.UnitY),
        Obj3dType.o3d_axisOZ => (Vec3.Zero, Vec3.UnitZ),
        _ => null,
    };

    public Vec3 Point => Vec3.Zero;

    public ksObj3dTypeEnum ModelObjectType => (ksObj3dTypeEnum)(int)Kind;

    IPart7? IModelObject.Part => Part;

    public string Name { get => name; set => name = value ?? ""; }

    public int Reference => GetHashCode();
}

internal sealed partial class StandInPart
{
    private readonly Dictionary<Obj3dType, StandInDefaultEntity> _defaults = [];
    private readonly Dictionary<string, int> _names = [];

    /// <summary>Дерево построения: построенные объекты модели по порядку создания.</summary>
    internal List<StandInEntity> Tree { get; } = [];

    /// <summary>Фабрики объектов модели, которые строит не часть эскизов (операции): тип → новый объект.</summary>
    internal static Dictionary<Obj3dType, Func<StandInPart, StandInEntity>> FeatureFactories { get; } = [];

    /// <summary>Модель изменилась: документ надо сохранить.</summary>
    internal void Touch() => owner.Changed = true;

    /// <summary>Имя нового узла: «Эскиз:1», «Эскиз:2» …</summary>
    internal string NextName(string title)
    {
        _names[title] = _names.GetValueOrDefault(title) + 1;
        return $"{title}:{_names[title]}";
    }

    /// <summary>Новый, ещё не построенный объект модели заданного типа.</summary>
    public object? NewEntity(short objType)
    {
        var kind = (Obj3dType)objType;
        return kind switch
        {
            Obj3dType.o3d_sketch => new StandInSketch(this),
            Obj3dType.o3d_planeOffset => new StandInOffsetPlane(this),
            Obj3dType.o3d_planeAngle => new StandInAnglePlane(this),
            Obj3dType.o3d_plane3Points => new StandInThreePointPlane(this),
            _ when FeatureFactories.TryGetValue(kind, out var make) => make(this),
            _ => throw new COMException($"Подставной КОМПАС: объекты типа {kind} не строятся."),
        };
    }

    /// <summary>Базовая плоскость, ось или начало координат детали.</summary>
    public object? GetDefaultEntity(short objType) => Default((Obj3dType)objType)
        ?? throw new COMException($"Подставной КОМПАС: объекта по умолчанию типа {(Obj3dType)objType} нет.");

    /// <summary>Объект по умолчанию API7 — тот же объект, что и в API5.</summary>
    public IModelObject? get_DefaultObject(ksObj3dTypeEnum type) => Default((Obj3dType)(int)type)
        ?? throw new COMException($"Подставной КОМПАС: объекта по умолчанию типа {type} нет.");

    private StandInDefaultEntity? Default(Obj3dType kind)
    {
        if (_defaults.TryGetValue(kind, out var known)) return known;
        var title = kind switch
        {
            Obj3dType.o3d_planeXOY => "Плоскость XY",
            Obj3dType.o3d_planeXOZ => "Плоскость ZX",
            Obj3dType.o3d_planeYOZ => "Плоскость ZY",
            Obj3dType.o3d_axisOX => "Ось X",
            Obj3dType.o3d_axisOY => "Ось Y",
            Obj3dType.o3d_axisOZ => "Ось Z",
            Obj3dType.o3d_pointCS => "Начало координат",
            _ => null,
        };
        return title is null ? null : _defaults[kind] = new StandInDefaultEntity(this, kind, title);
    }
}

internal sealed partial class StandInDocument3D
{
    /// <summary>Удалить объект модели из дерева (с тем, что на нём построено); false — его там нет.</summary>
    public bool DeleteObject(object entity)
    {
        if (entity is not StandInEntity own || TopPart is not StandInPart part || !part.Delete(own)) return false;
        Changed = true;
        return true;
    }
}
