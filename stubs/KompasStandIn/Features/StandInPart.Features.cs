// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Дерево построения детали и её тела:
// пересчёт тел по дереву (после построения, удаления, исключения, смены переменных), удаление с каскадом
// (уходят и объекты, построенные на удалённом), корневой узел дерева (API5 и API7), тела, грани, рёбра и
// вершины по номерам, габарит и масса-инерция, запись дерева в файл детали и чтение его обратно.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Kompas6API5;
using Kompas6Constants3D;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

internal sealed partial class StandInPart : IFeature7
{
    private List<StandInBody> _bodies = [];

    /// <summary>Тела по последнему пересчёту дерева.</summary>
    internal IReadOnlyList<StandInBody> Bodies => _bodies;

    /// <summary>Грани всех тел по порядку тел — номера list_faces и EntityCollection(o3d_face).</summary>
    internal IReadOnlyList<StandInFace> Faces => [.. _bodies.SelectMany(b => b.Faces)];

    /// <summary>Рёбра всех тел по порядку тел — номера list_edges и EntityCollection(o3d_edge).</summary>
    internal IReadOnlyList<StandInEdge> Edges => [.. _bodies.SelectMany(b => b.Edges)];

    internal IReadOnlyList<StandInVertex> Vertices => [.. _bodies.SelectMany(b => b.Vertices)];

    /// <summary>Габарит всех тел и сеток импорта; пустой — нет ни тех, ни других.</summary>
    internal Box3 Box => _bodies.Aggregate(Box3.Of(Tree.OfType<StandInImported>().Where(e => !e.Excluded)
        .SelectMany(e => e.Mesh.SelectMany(t => new[] { t.A, t.B, t.C }))), (b, body) => b.Union(body.Box));

    /// <summary>
    /// Пересчитать тела по дереву: каждый построенный и не исключённый объект по порядку вкладывает своё;
    /// неудавшийся вклад (<see cref="StandInEntity.Error"/>) отменяется. false — хотя бы один в ошибке.
    /// </summary>
    internal bool Rebuild()
    {
        var build = new StandInBuild();
        foreach (var entity in Tree)
        {
            entity.Error = 0;
            if (entity.Excluded) continue;
            var before = build.Bodies.ToList();
            build.Current = entity;
            try
            {
                entity.Apply(build);
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or COMException)
            {
                build.Fail(-1);
            }
            if (entity.Error == 0) continue;
            build.Bodies.Clear();
            build.Bodies.AddRange(before);
        }
        var number = 0;
        _bodies = [.. build.Bodies.Select(b => new StandInBody(this, b.Shape, b.Makers, ++number, build.Origins))];
        return Tree.All(e => e.Error == 0);
    }

    /// <summary>Проба нового объекта на нынешних телах (Create): удалась — тела уже с ним, иначе — прежние.</summary>
    internal bool TryApply(StandInEntity entity)
    {
        Tree.Add(entity);
        Rebuild();
        Tree.Remove(entity);
        if (entity.Error == 0) return true;
        Rebuild();
        return false;
    }

    /// <summary>Добавить в дерево объект, построенный не через Create() (операции API7), и пересчитать тела.</summary>
    internal void AddBuilt(StandInEntity entity)
    {
        entity.MarkBuilt();
        Tree.Add(entity);
        Rebuild();
        Touch();
    }

    /// <summary>Удалить объект дерева и всё, что на нём построено (каскадом); false — его в дереве нет.</summary>
    internal bool Delete(StandInEntity entity)
    {
        if (!Tree.Contains(entity)) return false;
        var doomed = new HashSet<StandInEntity> { entity };
        foreach (var other in Tree)
            if (other.Inputs.Any(doomed.Contains)) doomed.Add(other);
        foreach (var gone in Tree.Where(doomed.Contains).Reverse().ToList())
        {
            Tree.Remove(gone);
            gone.OnDeleted();
        }
        Rebuild();
        Touch();
        return true;
    }

    /// <summary>Исключить объект из расчёта (или вернуть) и пересчитать тела.</summary>
    internal void Exclude(StandInEntity entity, bool excluded)
    {
        if (entity.Excluded == excluded) return;
        entity.Excluded = excluded;
        Rebuild();
        Touch();
    }

    // ——— ksPart: дерево, тела, объекты по типу, габарит, масса-инерция ———

    public object? BodyCollection() => new StandInEntityList().With(_bodies);

    /// <summary>Грани, рёбра, вершины всех тел по номерам либо объекты дерева заданного типа.</summary>
    public object? EntityCollection(short objType) => new StandInEntityList().With((Obj3dType)objType switch
    {
        Obj3dType.o3d_face => Faces,
        Obj3dType.o3d_edge => Edges,
        Obj3dType.o3d_vertex => Vertices,
        var kind => Tree.Where(e => e.Kind == kind),
    });

    public bool GetGabarit(bool full, bool zeroThickness,
        out double x1, out double y1, out double z1, out double x2, out double y2, out double z2)
    {
        var b = GabaritBox;
        (x1, y1, z1, x2, y2, z2) = b.IsEmpty ? default : (b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z);
        return !b.IsEmpty;
    }

    /// <summary>Масса-инерция всех тел при плотности материала (без материала — 7,85 г/см³, сталь по умолчанию),
    /// у компонента — в осях сборки; единицы — мм и кг (система, которую просит код: 17).</summary>
    public object? CalcMassInertiaProperties(uint bitVector) =>
        new StandInMassInertia([.. LocalMoments.Select(m => ToAssembly(m.Moments).Mass(m.Density))], Area);

    /// <summary>Интегралы тел в собственных осях с плотностью их детали: у сборки — тел компонентов по их положению.</summary>
    private IEnumerable<(VolumeMoments Moments, double Density)> LocalMoments => _components.Count > 0
        ? _components.SelectMany(c => c.LocalMoments.Select(m => (m.Moments.ToWorld(c.Place.Frame), m.Density)))
        : _bodies.Select(b => (b.Shape.Moments, Density > 0 ? Density : DefaultDensity));

    /// <summary>Площадь граней всех тел: у сборки — её компонентов.</summary>
    private double Area => _components.Count > 0 ? _components.Sum(c => c.Area) : _bodies.Sum(b => b.Faces.Sum(f => f.Geometry.Area));

    /// <summary>Плотность детали без материала, г/см³.</summary>
    internal const double DefaultDensity = 7.85;

    /// <summary>Грани в точке (ближе 0,01 мм), ближняя первой: одна — сама грань, несколько при all — массив;
    /// у сборки — грани компонентов.</summary>
    public object? FindObjectsByPoint(double x, double y, double z, bool all)
    {
        if (Components.Count > 0) return FindInComponents(x, y, z, all);
        var point = new Vec3(x, y, z);
        var found = Faces.Select(f => (Face: f, Distance: Measure.Distance(point, f.Geometry).Distance))
            .Where(c => c.Distance <= PointTolerance).OrderBy(c => c.Distance).Select(c => (object)c.Face).ToArray();
        return found.Length switch { 0 => null, 1 => found[0], _ => all ? found : found[0] };
    }

    /// <summary>Допуск попадания точки на грань, мм.</summary>
    private const double PointTolerance = 0.01;

    // ——— IFeature7: деталь — корень своего дерева ———

    string IFeature7.Name => Name;

    /// <summary>Состояние самой детали: ошибки объектов дерева — у их собственных узлов.</summary>
    public bool Valid => true;

    public int ObjectError => 0;

    public int State => 0;

    public ksFeatureTypeEnum FeatureType => 0;

    public object? get_SubFeatures(ksTreeTypeEnum treeType, bool allLevels, bool ownOnly) =>
        ((StandInFeature)GetFeature()!).get_SubFeatures(treeType, allLevels, ownOnly);

    public object ResultBodies => _bodies.Cast<object>().ToArray();

    public bool Delete() => false;

    public object? get_Variables(bool allLevels, bool ownOnly) => null;

    // ——— Запись дерева в файл детали ———

    /// <summary>Дерево — массив узлов (тип, имя, исключён, входные данные); габарит тел — для видов чертежа.</summary>
    internal void StoreTree(JsonObject top)
    {
        var refs = new StandInTreeRefs(this, Tree);
        top["tree"] = new JsonArray([.. Tree.Select(e =>
        {
            var node = new JsonObject { ["kind"] = (int)e.Kind, ["name"] = e.name, ["excluded"] = e.Excluded };
            e.StoreInputs(node, refs);
            return (JsonNode)node;
        })]);
        if (!Box.IsEmpty)
            top["box"] = new JsonArray(Box.Min.X, Box.Min.Y, Box.Min.Z, Box.Max.X, Box.Max.Y, Box.Max.Z);
    }

    /// <summary>Прочитать дерево по порядку (ссылки — только на уже прочитанные узлы) и пересчитать тела.</summary>
    internal void LoadTree(JsonObject top)
    {
        Tree.Clear();
        var refs = new StandInTreeRefs(this, Tree);
        foreach (var node in top["tree"] as JsonArray ?? [])
        {
            if (node is not JsonObject data || (int?)data["kind"] is not { } kind) continue;
            StandInEntity entity;
            try { entity = (StandInEntity)NewEntity((short)kind)!; }
            catch (COMException) { continue; }
            entity.name = (string?)data["name"] ?? "";
            // Счётчик имён по умолчанию продолжается после прочитанных: «Эскиз:3» — следующий «Эскиз:4».
            if (entity.name.LastIndexOf(':') is var colon and > 0 && int.TryParse(entity.name[(colon + 1)..], out var number))
                _names[entity.name[..colon]] = Math.Max(_names.GetValueOrDefault(entity.name[..colon]), number);
            entity.Excluded = (bool?)data["excluded"] ?? false;
            if (!entity.LoadInputs(data, refs)) continue;
            entity.MarkBuilt();
            Tree.Add(entity);
            // Грани, на которые ссылаются следующие узлы, — на телах уже прочитанной части дерева.
            if (entity is StandInOperation) Rebuild();
        }
        Rebuild();
    }
}

/// <summary>Ссылки узлов дерева друг на друга в файле: узел — номером в дереве, объект по умолчанию — типом, грань и ребро — ключом.</summary>
internal sealed class StandInTreeRefs(StandInPart part, List<StandInEntity> tree)
{
    public JsonNode? Of(object? target) => target switch
    {
        null => null,
        StandInFace face => new JsonObject { ["face"] = StandInFaceKey.Of(face)!.Store() },
        StandInEdge edge => new JsonObject { ["edge"] = StandInEdgeKey.Of(edge)!.Store() },
        StandInEntity e when tree.IndexOf(e) is var i and >= 0 => new JsonObject { ["tree"] = i },
        StandInEntity e => new JsonObject { ["default"] = (int)e.Kind },
        _ => null,
    };

    public object? Resolve(JsonNode? data)
    {
        if (data is not JsonObject o) return null;
        if ((int?)o["tree"] is { } i) return i >= 0 && i < tree.Count ? tree[i] : null;
        if ((int?)o["default"] is { } kind)
        {
            try { return part.GetDefaultEntity((short)kind); }
            catch (COMException) { return null; }
        }
        if (StandInFaceKey.Load(o["face"]) is { } faceKey)
            return part.Faces.Select(f => (Face: f, Distance: faceKey.Distance(f.Geometry)))
                .Where(c => c.Distance <= StandInFaceKey.Tolerance).OrderBy(c => c.Distance).Select(c => c.Face).FirstOrDefault();
        if (StandInEdgeKey.Load(o["edge"]) is { } edgeKey)
            return part.Edges.Select(e => (Edge: e, Distance: edgeKey.Distance(e.Geometry)))
                .Where(c => c.Distance <= StandInEdgeKey.Tolerance).OrderBy(c => c.Distance).Select(c => c.Edge).FirstOrDefault();
        return null;
    }
}

/// <summary>Масса-инерция всех тел детали (объём, масса, площадь, центр масс, моменты и главные оси).</summary>
internal sealed partial class StandInMassInertia : ksMassInertiaParam
{
    private readonly Vec3 _centre;
    private readonly Tensor3 _central;

    internal StandInMassInertia(IReadOnlyList<MassProperties> bodies, double area)
    {
        // Ядро считает массу в граммах и моменты в г·мм²; ответ — в килограммах.
        bodies = [.. bodies.Select(b => b with { Mass = b.Mass / 1000, Inertia = b.Inertia * 0.001 })];
        v = bodies.Sum(b => b.Volume);
        m = bodies.Sum(b => b.Mass);
        F = area;
        _centre = m > 0 ? bodies.Aggregate(Vec3.Zero, (c, b) => c + b.Centroid * b.Mass) / m : Vec3.Zero;
        // Тензор относительно общего центра масс: моменты тел переносятся по Штейнеру.
        _central = bodies.Aggregate(new Tensor3(0, 0, 0, 0, 0, 0), (t, b) =>
        {
            var d = b.Centroid - _centre;
            var shift = new Tensor3(d.Y * d.Y + d.Z * d.Z, d.X * d.X + d.Z * d.Z, d.X * d.X + d.Y * d.Y,
                -d.X * d.Y, -d.X * d.Z, -d.Y * d.Z) * b.Mass;
            return t + b.Inertia + shift;
        });
        Principal = StandInPrincipal.Of(_central);
    }

    private (double[] Values, Vec3[] Axes) Principal { get; }

    public double v { get; }
    public double m { get; }
    public double F { get; }
    public double xc => _centre.X;
    public double yc => _centre.Y;
    public double zc => _centre.Z;
    public double jx => _central.Xx;
    public double jy => _central.Yy;
    public double jz => _central.Zz;
    public double jxy => -_central.Xy;
    public double jxz => -_central.Xz;
    public double jyz => -_central.Yz;
    public double lx => jx + m * (yc * yc + zc * zc);
    public double ly => jy + m * (xc * xc + zc * zc);
    public double lz => jz + m * (xc * xc + yc * yc);
    public double jx0 => Principal.Values[0];
    public double jy0 => Principal.Values[1];
    public double jz0 => Principal.Values[2];
    // Как у КОМПАС, r — плотность материала (масса на объём), а не радиус инерции.
    public double r => v > 0 ? m / v : 0;

    public bool GetAxisX(out double x, out double y, out double z) => Axis(0, out x, out y, out z);
    public bool GetAxisY(out double x, out double y, out double z) => Axis(1, out x, out y, out z);
    public bool GetAxisZ(out double x, out double y, out double z) => Axis(2, out x, out y, out z);

    private bool Axis(int i, out double x, out double y, out double z)
    {
        var a = Principal.Axes[i];
        (x, y, z) = (a.X, a.Y, a.Z);
        return m > 0;
    }
}

/// <summary>Главные оси симметричного тензора (вращения Якоби), по возрастанию моментов.</summary>
internal static class StandInPrincipal
{
    public static (double[] Values, Vec3[] Axes) Of(Tensor3 t)
    {
        var a = new double[3, 3] { { t.Xx, t.Xy, t.Xz }, { t.Xy, t.Yy, t.Yz }, { t.Xz, t.Yz, t.Zz } };
        var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        for (var sweep = 0; sweep < 50; sweep++)
        {
            var off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
            if (off < 1e-12 * (Math.Abs(a[0, 0]) + Math.Abs(a[1, 1]) + Math.Abs(a[2, 2]) + 1e-300)) break;
            for (var p = 0; p < 2; p++)
                for (var q = p + 1; q < 3; q++)
                {
                    if (Math.Abs(a[p, q]) < 1e-300) continue;
                    var theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                    var tan = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    var c = 1 / Math.Sqrt(tan * tan + 1);
                    var s = tan * c;
                    for (var k = 0; k < 3; k++)
                    {
                        var (akp, akq) = (a[k, p], a[k, q]);
                        (a[k, p], a[k, q]) = (c * akp - s * akq, s * akp + c * akq);
                    }
                    for (var k = 0; k < 3; k++)
                    {
                        var (apk, aqk) = (a[p, k], a[q, k]);
                        (a[p, k], a[q, k]) = (c * apk - s * aqk, s * apk + c * aqk);
                    }
                    for (var k = 0; k < 3; k++)
                    {
                        var (vkp, vkq) = (v[k, p], v[k, q]);
                        (v[k, p], v[k, q]) = (c * vkp - s * vkq, s * vkp + c * vkq);
                    }
                }
        }
        var order = new[] { 0, 1, 2 }.OrderBy(i => a[i, i]).ToArray();
        return (order.Select(i => a[i, i]).ToArray(), order.Select(i => new Vec3(v[0, i], v[1, i], v[2, i])).ToArray());
    }
}

internal sealed partial class StandInDocument3D
{
    /// <summary>Перестроить документ: пересчитать переменные, затем тела по дереву; false — выражение не
    /// вычисляется или объект дерева не строится при нынешних значениях.</summary>
    public bool RebuildDocument()
    {
        if (!_top.EvaluateVariables()) return false;
        var built = _top.Rebuild();
        Changed = true;
        return built;
    }

    partial void StoreTree(JsonObject data)
    {
        if (data["top"] is JsonObject top) _top.StoreTree(top);
    }

    partial void LoadTree(JsonObject data)
    {
        if (data["top"] is JsonObject top) _top.LoadTree(top);
    }
}
