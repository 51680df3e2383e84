/*
 * Adds the part-feature and fragment tools to the partial ModelingTools class. Each feature tool
 * parses its JSON and scalar arguments first, then runs the modeling call inside
 * services.EditAsync, optionally with a BuildExpectation such as VolumeRemoval for cuts or
 * AxialExtrusion for plain extrusions. Most builders go through BuildAsync, which creates a fresh
 * FeatureLinkReport and formats the returned handle with Built. Sweep, loft and mirror_body call
 * Built directly with no report. Delete, rename, suppress and rebuild also run under EditAsync but
 * return their own text. The two fragment tools call Modeler directly, outside EditAsync.
 */
using System.ComponentModel;
using System.Text.Json;
using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Validation;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Операции дерева построения (src/Modeling/PartModeler): выдавливание, вращение, кинематика, сечения,
/// скругления и фаски, оболочка, уклон, ребро, массивы и зеркала; удаление, переименование, исключение, перестроение;
/// 2D-фрагменты.</summary>
public sealed partial class ModelingTools
{
    /// <summary>
    /// Appended to the description of every parameter that accepts either a number or an
    /// expression.
    /// </summary>
    private const string NumberHelp = "Число либо выражение от переменных детали.";

    [McpServerTool(Name = "extrude"), Description("Выдавливание (cut=false) или вырез выдавливанием (cut=true) по замкнутым контурам эскиза: на глубину depth, до грани untilFace (индекс из list_faces) или насквозь (throughAll, только вырез); с уклоном и тонкой стенкой. Ответ — хендл операции op_… и отчёт о связанных выражениях.")]
    public async Task<string> Extrude(
        [Description("Хендл эскиза sk_….")] JsonElement sketchId,
        [Description("Глубина, мм. " + NumberHelp)] JsonElement? depth = null,
        [Description("Вырез вместо выдавливания.")] bool cut = false,
        [Description("По нормали эскиза (true) или против неё.")] bool forward = true,
        [Description("Угол уклона, градусы.")] double draftAngle = 0,
        [Description("Насквозь (только вырез).")] bool throughAll = false,
        [Description("До грани: индекс из list_faces (вместо depth).")] int? untilFace = null,
        [Description("Толщина тонкой стенки, мм (0 — сплошное тело). " + NumberHelp)] JsonElement? thinThickness = null,
        [Description("Сторона стенки: outward | inward | both.")] string? thinSide = null,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        // All inputs are parsed before EditAsync starts, so malformed arguments throw before any
        // edit begins.
        var id = BuildHandleInputs.Parse(sketchId, "sketchId");
        // Checks the combination of depth, throughAll and untilFace before depth itself is parsed.
        ExtrudeUntilFace.Validate(ParameterInputs.IsGiven(depth), throughAll, untilFace);
        var depthInput = ParameterInputs.Parse(depth, "depth");
        var thin = ParameterInputs.Parse(thinThickness, "thinThickness");
        var side = ThinSides.Parse(thinSide);
        // Cut always expects VolumeRemoval, and SketchPlaneAsync is awaited only when cut is
        // false. A plain extrusion with a found plane and no untilFace expects AxialExtrusion,
        // with a fixed depth only when depth and thickness are numbers and the wall is solid. For
        // example, depth 10 with no thin wall passes 10, while depth "h*2" or thickness 2 passes
        // null. Any other case passes no expectation.
        BuildExpectation? expectation = cut ? new VolumeRemoval()
            : await Modeler.SketchPlaneAsync(id, ct) is { } plane && untilFace is null
                ? new AxialExtrusion(plane.Axis, plane.GrowsTowardPositive(forward),
                    depthInput.IsExpression || thin.IsExpression || thin.Value > 0 ? null : depthInput.Value, plane.Coordinate)
                : null;
        // untilFace is passed as the last argument, after the report that BuildAsync supplies.
        return await BuildAsync(expectation, report => Modeler.ExtrudeAsync(id, depthInput, cut, forward, draftAngle, throughAll,
            thin, side, name, ct, report, untilFace), ct);
    }

    [McpServerTool(Name = "revolve"), Description("Вращение (cut=false) или вырез вращением (cut=true) замкнутого контура эскиза вокруг его осевой линии на угол angle (по умолчанию 360°).")]
    public Task<string> Revolve(
        [Description("Хендл эскиза sk_… с контуром и осевой линией.")] JsonElement sketchId,
        [Description("Угол, градусы, в (0; 360]. " + NumberHelp)] JsonElement? angle = null,
        [Description("Вырез вместо приклеивания.")] bool cut = false,
        [Description("В прямом направлении (true) или в обратном.")] bool forward = true,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        var id = BuildHandleInputs.Parse(sketchId, "sketchId");
        // An omitted angle goes through ParseOptional and reaches RevolveAsync in whatever form
        // that returns.
        var angleInput = ParameterInputs.ParseOptional(angle, "angle");
        // Only the cut variant carries an expectation. A revolved boss gets no axial check, unlike
        // extrude.
        return BuildAsync(cut ? new VolumeRemoval() : null,
            report => Modeler.RevolveAsync(id, angleInput, cut, forward, name, ct, report), ct);
    }

    [McpServerTool(Name = "sweep"), Description("Кинематическая операция: контур эскиза-профиля движется вдоль траектории из другого эскиза (её начало — на плоскости профиля); cut=true — вырез.")]
    public Task<string> Sweep(
        [Description("Хендл эскиза-профиля sk_… (замкнутый контур).")] JsonElement profileId,
        [Description("Хендл эскиза-траектории sk_….")] JsonElement pathId,
        [Description("Вырез вместо приклеивания.")] bool cut = false,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        var profile = BuildHandleInputs.Parse(profileId, "profileId");
        var path = BuildHandleInputs.Parse(pathId, "pathId");
        // Sweep skips BuildAsync, so no FeatureLinkReport is created and Built receives null for
        // the report.
        return services.EditAsync(cut ? new VolumeRemoval() : null, async () =>
            Built(await Modeler.SweepAsync(profile, path, cut, name, ct), null), ct);
    }

    [McpServerTool(Name = "loft"), Description("Операция по сечениям: эскизы-сечения в заданном порядке (не меньше двух), closed — замкнуть по кругу, cut=true — вырез. При отказе — разбор сечений (LoftSectionCheck).")]
    public Task<string> Loft(
        [Description("Хендлы эскизов-сечений sk_… по порядку.")] JsonElement[] sketchIds,
        [Description("Замкнутая траектория: последнее сечение соединяется с первым.")] bool closed = false,
        [Description("Вырез вместо приклеивания.")] bool cut = false,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        // The JsonElement array is recast to object? to fit ParseMany. The at-least-two-sections
        // rule is not checked here.
        var ids = BuildHandleInputs.ParseMany([.. sketchIds.Cast<object?>()], "sketchIds");
        return services.EditAsync(cut ? new VolumeRemoval() : null, async () =>
            Built(await Modeler.LoftAsync(ids, closed, cut, name, ct), null), ct);
    }

    [McpServerTool(Name = "fillet_edge"), Description("Скругление рёбер радиусом radius. Рёбра — ровно одним способом: edgeIndex, edgeIndices (из list_edges), точкой на ребре (x, y, z) или точками (points); точка ищет ребро в допуске 0,1 мм. При отказе — разбор длин рёбер (EdgeSizeCheck).")]
    public Task<string> FilletEdge(
        [Description("Радиус, мм. " + NumberHelp)] JsonElement radius,
        [Description("Индекс ребра из list_edges.")] int? edgeIndex = null,
        [Description("Индексы рёбер из list_edges.")] int[]? edgeIndices = null,
        [Description("X точки на ребре, мм.")] double? x = null,
        [Description("Y точки на ребре, мм.")] double? y = null,
        [Description("Z точки на ребре, мм.")] double? z = null,
        [Description("Точки на рёбрах (x, y, z), мм.")] Point3dInput[]? points = null,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        // The radius is parsed once and captured by both lambdas. Only the one matching the way
        // EdgeWays picked is invoked.
        var size = ParameterInputs.Parse(radius, "radius");
        return EdgeFeatureAsync(EdgeWays(edgeIndex, edgeIndices, x, y, z, points),
            (indices, report) => Modeler.CreateFillet(indices, size, name, report),
            (picked, report) => Modeler.CreateFillet(picked, size, name, report), ct);
    }

    [McpServerTool(Name = "chamfer_edge"), Description("Фаска рёбер с равными катетами distance. Рёбра — ровно одним способом: edgeIndex, edgeIndices (из list_edges), точкой на ребре (x, y, z) или точками (points). При отказе — разбор длин рёбер (EdgeSizeCheck).")]
    public Task<string> ChamferEdge(
        [Description("Катет, мм. " + NumberHelp)] JsonElement distance,
        [Description("Индекс ребра из list_edges.")] int? edgeIndex = null,
        [Description("Индексы рёбер из list_edges.")] int[]? edgeIndices = null,
        [Description("X точки на ребре, мм.")] double? x = null,
        [Description("Y точки на ребре, мм.")] double? y = null,
        [Description("Z точки на ребре, мм.")] double? z = null,
        [Description("Точки на рёбрах (x, y, z), мм.")] Point3dInput[]? points = null,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        // Parsed once and shared by the index and point variants, as in FilletEdge.
        var size = ParameterInputs.Parse(distance, "distance");
        return EdgeFeatureAsync(EdgeWays(edgeIndex, edgeIndices, x, y, z, points),
            (indices, report) => Modeler.CreateChamfer(indices, size, name, report),
            (picked, report) => Modeler.CreateChamfer(picked, size, name, report), ct);
    }

    /// <summary>Скругление или фаска под авто-проверкой: рёбра индексами или точками, ответ — хендл и отчёт привязок.</summary>
    private Task<string> EdgeFeatureAsync(
        (IReadOnlyList<int>? Indices, IReadOnlyList<Point3d>? Points) edges,
        Func<IReadOnlyList<int>, FeatureLinkReport, string> byIndices,
        Func<IReadOnlyList<Point3d>, FeatureLinkReport, string> byPoints,
        CancellationToken ct) =>
        BuildAsync(null, report => edges.Indices is { } indices ? byIndices(indices, report) : byPoints(edges.Points!, report), ct);

    [McpServerTool(Name = "shell"), Description("Оболочка: убрать грани faceIndices (из list_faces) и оставить стенку толщиной thickness внутрь (outward=false) или наружу.")]
    public Task<string> Shell(
        [Description("Индексы удаляемых граней из list_faces.")] int[] faceIndices,
        [Description("Толщина стенки, мм. " + NumberHelp)] JsonElement thickness,
        [Description("Стенка наружу (true) или внутрь (false).")] bool outward = false,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        var t = ParameterInputs.Parse(thickness, "thickness");
        // An inward shell expects volume removal, while an outward one carries no expectation.
        return BuildAsync(outward ? null : new VolumeRemoval(),
            report => Modeler.CreateShell(faceIndices, t, name, outward, report), ct);
    }

    [McpServerTool(Name = "draft"), Description("Уклон граней faceIndices (из list_faces) на угол angle относительно нейтральной базовой плоскости neutralPlane; outward — по нормали плоскости.")]
    public Task<string> Draft(
        [Description("Индексы граней из list_faces.")] int[] faceIndices,
        [Description("Угол уклона, градусы, в (0; 90). " + NumberHelp)] JsonElement angle,
        [Description("Нейтральная плоскость: XOY | XOZ | YOZ.")] string neutralPlane,
        [Description("Наружу — по нормали нейтральной плоскости (true) или против неё.")] bool outward = false,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        var a = ParameterInputs.Parse(angle, "angle");
        // The plane name is parsed before BuildAsync, so an unknown plane throws before the edit
        // starts.
        var plane = BasePlanes.Parse(neutralPlane);
        return BuildAsync(null, report => Modeler.CreateIncline(faceIndices, a, plane, name, outward, report), ct);
    }

    [McpServerTool(Name = "rib"), Description("Ребро жёсткости по контуру эскиза: толщина thickness (symmetric — поровну в обе стороны от эскиза), сторона эскиза side, угол уклона angle.")]
    public Task<string> Rib(
        [Description("Хендл эскиза sk_… с контуром ребра.")] JsonElement sketchId,
        [Description("Толщина, мм. " + NumberHelp)] JsonElement thickness,
        [Description("Сторона эскиза, куда идёт ребро: up | down (также left, right).")] string side = "up",
        [Description("Толщина поровну в обе стороны от плоскости эскиза.")] bool symmetric = true,
        [Description("Угол уклона, градусы. " + NumberHelp)] JsonElement? angle = null,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        var id = BuildHandleInputs.Parse(sketchId, "sketchId");
        var t = ParameterInputs.Parse(thickness, "thickness");
        // angle may be null here and is still passed to Parse rather than ParseOptional.
        var a = ParameterInputs.Parse(angle, "angle");
        return BuildAsync(null, report => Modeler.CreateRib(id, side, t, a, name, symmetric, report), ct);
    }

    [McpServerTool(Name = "pattern"), Description("Копии операций: kind=linear — массив вдоль оси axis (count копий с шагом step, мм), circular — вокруг оси axis (count копий с шагом step, градусы; reverse — обратно), mirror — зеркальная копия относительно базовой плоскости plane. geometric — копировать геометрию, а не операции.")]
    public Task<string> Pattern(
        [Description("linear | circular | mirror.")] string kind,
        [Description("Хендлы копируемых операций op_….")] JsonElement[] featureIds,
        [Description("Ось массива: X, Y или Z (linear, circular).")] CoordinateAxis? axis = null,
        [Description("Число экземпляров вместе с исходным, не меньше 2 (linear, circular). " + NumberHelp)] JsonElement? count = null,
        [Description("Шаг: мм у linear, градусы у circular. " + NumberHelp)] JsonElement? step = null,
        [Description("Плоскость зеркала: XOY | XOZ | YOZ (mirror).")] string? plane = null,
        [Description("Обратное вращение (circular).")] bool reverse = false,
        [Description("Геометрический массив (linear, circular).")] bool geometric = false,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        var ids = BuildHandleInputs.ParseMany([.. featureIds.Cast<object?>()], "featureIds");
        // count and step reach PatternKinds.Parse only when given. Otherwise they are passed as
        // null. axis?.ToString() is null when no axis is supplied, and the trailing ! does not
        // change that.
        var parsed = PatternKinds.Parse(kind, ids.Count, axis?.ToString()!, ParameterInputs.IsGiven(count) ? count : null,
            ParameterInputs.IsGiven(step) ? step : null, plane, reverse, geometric);
        // The switch re-parses count and step for the chosen branch. The linear and circular
        // branches read axis!.Value, which throws if axis is null. Every other kind lands in the
        // mirror branch, and CreateMirror is not given the report.
        return BuildAsync(null, report => parsed switch
        {
            PatternKind.Linear => Modeler.CreateLinearPattern(ids, ParameterInputs.Parse(count, "count"),
                ParameterInputs.Parse(step, "step"), axis!.Value, name, report, geometric),
            PatternKind.Circular => Modeler.CreateCircularPattern(ids, ParameterInputs.Parse(count, "count"),
                ParameterInputs.Parse(step, "step"), axis!.Value, name, reverse, report, geometric),
            _ => Modeler.CreateMirror(ids, BasePlanes.Parse(plane!), name),
        }, ct);
    }

    [McpServerTool(Name = "mirror_body"), Description("Зеркально отразить всё тело детали относительно базовой плоскости plane (отражение добавляется к телу).")]
    public Task<string> MirrorBody(
        [Description("Плоскость симметрии: XOY | XOZ | YOZ.")] string plane,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        var basePlane = BasePlanes.Parse(plane);
        // MirrorPart is synchronous, so its handle is wrapped in Task.FromResult, and no report is
        // attached.
        return services.EditAsync(null, () => Task.FromResult(Built(Modeler.MirrorPart(basePlane, name), null)), ct);
    }

    [McpServerTool(Name = "feature_delete", Destructive = true), Description("Удалить эскизы и операции: по хендлам (id или ids) либо по индексам узлов дерева (featureIndex или featureIndices из describe_model(sections=tree)). Вместе с узлом уходит всё, что на нём построено, — ответ называет это каскадом. Спрашивает подтверждение.")]
    public Task<string> FeatureDelete(
        [Description("Хендл sk_… или op_….")] JsonElement? id = null,
        [Description("Хендлы sk_…/op_….")] JsonElement[]? ids = null,
        [Description("Индекс узла дерева.")] int? featureIndex = null,
        [Description("Индексы узлов дерева.")] int[]? featureIndices = null,
        CancellationToken ct = default)
    {
        // Both handle inputs are parsed up front so RequireOne can see which ones were actually
        // supplied.
        var one = BuildHandleInputs.ParseOptional(id, "id");
        var many = BuildHandleInputs.ParseMany(ids?.Cast<object?>().ToArray(), "ids");
        // An empty ids list or an empty featureIndices array counts as not given. RequireOne
        // returns the label of the single way used, which the switch below matches.
        var way = TargetSelection.RequireOne((one is not null, "id"), (many.Count > 0, "ids"),
            (featureIndex is not null, "featureIndex"), (featureIndices is { Length: > 0 }, "featureIndices"));
        // A single id returns DeleteAsync's text as is. The other three ways serialize their
        // results with ToolText.Json.
        return services.EditAsync(null, async () => way switch
        {
            "id" => await Modeler.DeleteAsync(one!, ct),
            "ids" => ToolText.Json(await Modeler.DeleteManyAsync(many, ct)),
            "featureIndex" => ToolText.Json(await Modeler.DeleteByTreeIndexAsync([featureIndex!.Value], ct)),
            _ => ToolText.Json(await Modeler.DeleteByTreeIndexAsync(featureIndices!, ct)),
        }, ct);
    }

    [McpServerTool(Name = "rename_feature"), Description("Переименовать эскиз или операцию по хендлу (id) либо узел дерева по индексу (featureIndex, в том числе вспомогательный); имя перечитывается из модели — расхождение даёт ошибку.")]
    public Task<string> RenameFeature(
        [Description("Новое имя узла дерева.")] string name,
        [Description("Хендл sk_… или op_….")] JsonElement? id = null,
        [Description("Индекс узла дерева из describe_model(sections=tree).")] int? featureIndex = null,
        CancellationToken ct = default)
    {
        var handle = BuildHandleInputs.ParseOptional(id, "id");
        // The label returned by RequireOne is ignored. The branch below is chosen by whether a
        // handle was parsed.
        TargetSelection.RequireOne((handle is not null, "id"), (featureIndex is not null, "featureIndex"));
        return services.EditAsync(null, async () => FeatureRename.SuccessText(handle is not null
            ? await Modeler.RenameAsync(handle, name, ct)
            : await Modeler.RenameByTreeIndexAsync(featureIndex!.Value, name, ct)), ct);
    }

    [McpServerTool(Name = "suppress_features"), Description("Исключить из расчёта (suppress=true) или вернуть в расчёт узлы дерева: по хендлам (id, ids) либо по индексам (featureIndex, featureIndices), не смешивая. Деталь перестраивается.")]
    public Task<string> SuppressFeatures(
        [Description("Хендл sk_… или op_….")] JsonElement? id = null,
        [Description("Хендлы sk_…/op_….")] JsonElement[]? ids = null,
        [Description("Индекс узла дерева.")] int? featureIndex = null,
        [Description("Индексы узлов дерева.")] int[]? featureIndices = null,
        [Description("Исключить (true) или вернуть в расчёт (false).")] bool suppress = true,
        CancellationToken ct = default)
    {
        // No RequireOne here, so handles and indices may both be filled, and either may be empty.
        var handles = BuildHandleInputs.ParseMany(ids?.Cast<object?>().ToArray(), "ids").ToList();
        // A single id is put at the front, ahead of the ids list.
        if (BuildHandleInputs.ParseOptional(id, "id") is { } one) handles.Insert(0, one);
        // Merges featureIndex and featureIndices into one list, with the single index first.
        List<int> indices = [.. featureIndex is { } i ? [i] : Array.Empty<int>(), .. featureIndices ?? []];
        return services.EditAsync(null, async () =>
            ToolText.Json(await Modeler.SuppressAsync(handles, indices, suppress, ct)), ct);
    }

    [McpServerTool(Name = "rebuild_model"), Description("Перестроить активную деталь.")]
    public Task<string> RebuildModel(CancellationToken ct = default) =>
        services.EditAsync(null, async () =>
        {
            // Any result of RebuildAsync is discarded in favour of the fixed confirmation text.
            await Modeler.RebuildAsync(ct);
            return "Деталь перестроена.";
        }, ct);

    [McpServerTool(Name = "create_fragment"), Description("Построить 2D-фрагмент (.frw) из примитивов (схема — как у sketch_create) и сохранить его в path; ответ — число примитивов и габарит.")]
    public async Task<string> CreateFragment(
        [Description("Путь к файлу фрагмента .frw (каталог создаётся).")] string path,
        [Description(EntitiesHelp)] SketchEntityInput[]? entities = null,
        [Description("JSON-файл с массивом примитивов той же схемы; они идут после entities.")] string? entitiesFile = null,
        CancellationToken ct = default)
    {
        // A null entities array becomes empty, so entitiesFile alone can supply the primitives.
        var parsed = SketchEntityInputs.Parse(entities ?? [], entitiesFile);
        // Unlike the feature tools, the fragment is built outside services.EditAsync.
        var result = await Modeler.CreateFragmentAsync(parsed, path, ct);
        return $"Фрагмент «{result.SavedPath}»: примитивов {result.Count}, габарит {result.DescribeGabarit()}.";
    }

    [McpServerTool(Name = "place_fragment"), Description("Вставить фрагмент из файла в активный чертёж или фрагмент: точка x, y, угол, масштаб, режим (copy — копия, reference — ссылка на файл, local — локальный фрагмент, explode — россыпь), mirror — отразить вставку. Ответ — где встала вставка и состав документа (как describe_drawing_2d).")]
    public async Task<string> PlaceFragment(
        [Description("Путь к фрагменту .frw.")] string path,
        [Description("X точки вставки, мм.")] double x = 0,
        [Description("Y точки вставки, мм.")] double y = 0,
        [Description("Угол поворота, градусы.")] double angle = 0,
        [Description("Масштаб, > 0.")] double scale = 1,
        [Description("copy | reference | local | explode.")] string? mode = null,
        [Description("Имя определения вставки; пусто — имя файла.")] string name = "",
        [Description("Отразить вставку зеркально.")] bool mirror = false,
        CancellationToken ct = default)
    {
        // The mode is parsed before placement, so an unknown mode fails before the file is
        // touched.
        var placeMode = FragmentPlaceModes.Parse(mode);
        return (await Modeler.PlaceFragmentAsync(path, x, y, angle, scale, placeMode, name, mirror, ct)).Describe();
    }

    /// <summary>Рёбра — ровно одним способом: индексами или точками (одна точка — x, y, z).</summary>
    private static (IReadOnlyList<int>? Indices, IReadOnlyList<Point3d>? Points) EdgeWays(
        int? edgeIndex, int[]? edgeIndices, double? x, double? y, double? z, Point3dInput[]? points)
    {
        // Giving any one of x, y or z selects the point way. edgeIndices counts as given even when
        // empty, unlike featureIndices in FeatureDelete.
        var way = TargetSelection.RequireOne((edgeIndex is not null, "edgeIndex"), (edgeIndices is not null, "edgeIndices"),
            (x is not null || y is not null || z is not null, "x, y, z"), (points is not null, "points"));
        // Missing coordinates default to 0. For example, x=5 and z=2 with no y gives the point (5,
        // 0, 2).
        return way switch
        {
            "edgeIndex" => ([edgeIndex!.Value], null),
            "edgeIndices" => (edgeIndices, null),
            "points" => (null, Point3dInputs.Parse(points)),
            _ => (null, [new Point3d(x ?? 0, y ?? 0, z ?? 0)]),
        };
    }

    /// <summary>Операция под авто-проверкой: отчёт о связанных выражениях заводится здесь, ответ — <see cref="Built"/>.</summary>
    private Task<string> BuildAsync(BuildExpectation? expectation, Func<FeatureLinkReport, Task<string>> build,
        CancellationToken ct) =>
        services.EditAsync(expectation, async () =>
        {
            // A new report is created inside the edit for each call, so link notes never carry
            // over between operations.
            var report = new FeatureLinkReport();
            return Built(await build(report), report);
        }, ct);

    /// <summary>То же для операции, которая строится синхронно.</summary>
    private Task<string> BuildAsync(BuildExpectation? expectation, Func<FeatureLinkReport, string> build,
        CancellationToken ct) =>
        BuildAsync(expectation, report => Task.FromResult(build(report)), ct);

    /// <summary>Ответ операции: хендл op_… и, если есть, отчёт о связанных выражениях.</summary>
    private static string Built(string handle, FeatureLinkReport? report) =>
        ToolText.Json(new { handle, report = report is { Text.Length: > 0 } ? report.Text : null });
}
