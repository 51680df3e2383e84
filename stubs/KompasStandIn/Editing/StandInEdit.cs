// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Правки граней и тел (API7): каждая —
// узел дерева построения, как операции части операций; её вклад в тела при пересчёте — правка геометрии ядра
// (Model/ModelBody: сдвиг торца призмы, рассечение, перенос, объединение, вычитание, масштаб). Контейнеры правок
// у детали: ISurfaceContainer (грани), IModelContainer (тела), IAuxiliaryGeomContainer (смещённая плоскость).
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Kompas6Constants3D;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Виды узлов правок в дереве подставной детали (свои номера подставного КОМПАС).</summary>
internal static class StandInEditKinds
{
    public const Obj3dType FaceMover = (Obj3dType)1201;
    public const Obj3dType FaceResizer = (Obj3dType)1202;
    public const Obj3dType FaceRemover = (Obj3dType)1203;
    public const Obj3dType FaceReplacer = (Obj3dType)1204;
    public const Obj3dType SplitSolid = (Obj3dType)1205;
    public const Obj3dType BodyReposition = (Obj3dType)1206;
    public const Obj3dType Boolean = (Obj3dType)1207;
    public const Obj3dType Scaling = (Obj3dType)1208;

    /// <summary>Фабрики узлов правок — для чтения дерева из файла детали.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        var f = StandInPart.FeatureFactories;
        f[FaceMover] = p => new StandInFaceMover(p);
        f[FaceResizer] = p => new StandInFaceResizer(p);
        f[FaceRemover] = p => new StandInFaceRemover(p);
        f[FaceReplacer] = p => new StandInFaceReplacer(p);
        f[SplitSolid] = p => new StandInSplitSolid(p);
        f[BodyReposition] = p => new StandInBodyReposition(p);
        f[Boolean] = p => new StandInBooleanOperation(p);
        f[Scaling] = p => new StandInScaling(p);
    }
}

/// <summary>
/// Правка, построенная через API7: первый Update пробует её на нынешних телах и ставит в конец дерева (как Create),
/// следующий пересчитывает дерево. Имя и узел-владелец — общие.
/// </summary>
internal abstract class StandInEdit(StandInPart part, Obj3dType kind) : StandInOperation(part, kind), IModelObject
{
    private static int _lastReference = 7_000_000;

    public int Reference { get; } = Interlocked.Increment(ref _lastReference);

    public string Name { get => name; set => name = value ?? ""; }

    public ksObj3dTypeEnum ModelObjectType => (ksObj3dTypeEnum)(int)Kind;

    IPart7? IModelObject.Part => Part;

    /// <summary>Узел дерева правки; у непостроенной — тоже (его Delete ничего не удаляет).</summary>
    public IFeature7? Owner => GetFeature() as IFeature7;

    protected override IEnumerable<(string Note, double Value)> Parameters => [];

    public new bool Update()
    {
        if (!Built) return Create();
        Part.Rebuild();
        return Error == 0;
    }

    /// <summary>Ключи граней из массива граней (object[] IFace); null — в массиве не грань подставной детали.</summary>
    protected static List<StandInFaceKey>? KeysOf(object? faces) =>
        faces is object[] items && items.Length > 0 && items.Select(StandInFaceKey.Of).ToList() is var keys
            && keys.All(k => k is not null)
            ? [.. keys.OfType<StandInFaceKey>()]
            : null;

    protected static JsonArray StoreKeys(IEnumerable<StandInFaceKey> keys) => new([.. keys.Select(k => k.Store())]);

    protected static List<StandInFaceKey> LoadKeys(JsonNode? data) =>
        [.. (data as JsonArray ?? []).Select(StandInFaceKey.Load).OfType<StandInFaceKey>()];

    /// <summary>Грань нынешних тел по ключу и номер её тела; null — грань потеряна (ошибка 145 у узла).</summary>
    protected static (int Body, ModelFace Face)? Locate(StandInBuild build, StandInFaceKey key)
    {
        if (build.Face(key) is not { } face)
        {
            build.Fail(145);
            return null;
        }
        return (build.Bodies.FindIndex(b => b.Shape.Faces.Any(f => ReferenceEquals(f, face))), face);
    }

    /// <summary>Номер тела детали в порядке её тел; -1 — не тело этой детали.</summary>
    protected int BodyIndex(object? body) => body is StandInBody b ? Part.Bodies.ToList().IndexOf(b) : -1;

    /// <summary>Тело с заменённой призмой (положительной или вырезом).</summary>
    protected static ModelBody WithPrism(ModelBody body, Prism old, Prism? now) => body.Replace(old, now);

    protected static Vec3 Vector(JsonNode? data) =>
        data is JsonArray { Count: 3 } a ? new Vec3((double?)a[0] ?? 0, (double?)a[1] ?? 0, (double?)a[2] ?? 0) : Vec3.Zero;

    protected static JsonArray Store(Vec3 v) => new(v.X, v.Y, v.Z);

    protected static COMException Unsupported(string what) => new($"Подставной КОМПАС: {what} не поддерживается.");
}

internal sealed partial class StandInPart : ISurfaceContainer, IModelContainer, IAuxiliaryGeomContainer
{
    public FaceMovers? FaceMovers => new StandInEditSet(this);
    public object? FaceResizers => new StandInEditSet(this);
    public object? FaceRemovers => new StandInEditSet(this);
    public object? FaceReplacers => new StandInEditSet(this);
    public object SplitSolids => new StandInEditSet(this);
    public object BodyRepositions => new StandInEditSet(this);
    public object Booleans => new StandInEditSet(this);
    public object Scalings3D => new StandInEditSet(this);
    public object Planes3D => new StandInEditSet(this);
}

/// <summary>Коллекции правок детали: каждая Add() — новая, ещё не построенная правка своего вида.</summary>
internal sealed class StandInEditSet(StandInPart part) : FaceMovers, IFaceResizers, IFaceRemovers, IFaceReplacers,
    ISplitSolids, IBodyRepositions, IBooleans, IScalings3D, IPlanes3D
{
    public FaceMover? Add() => new StandInFaceMover(part);
    IFaceResizer? IFaceResizers.Add() => new StandInFaceResizer(part);
    IFaceRemover? IFaceRemovers.Add() => new StandInFaceRemover(part);
    IFaceReplacer? IFaceReplacers.Add() => new StandInFaceReplacer(part);
    ISplitSolid ISplitSolids.Add() => new StandInSplitSolid(part);
    object IBodyRepositions.Add() => new StandInBodyReposition(part);
    IBoolean IBooleans.Add() => new StandInBooleanOperation(part);
    IScaling3D? IScalings3D.Add() => new StandInScaling(part);

    public object Add(ksObj3dTypeEnum type) => type == ksObj3dTypeEnum.o3d_planeOffset
        ? new StandInPlane3DByOffset(part)
        : throw new COMException($"Подставной КОМПАС: вспомогательная плоскость {type} через API7 не поддерживается.");
}
