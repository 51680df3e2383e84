/*
 * Exposes the MCP tools that create, fill, describe and measure sketches of the part, and list the
 * live build handles. Sketch creation and sketch_update share one input pipeline. EntitiesAsync
 * first resolves any expressions in the coordinates against the part, then parses the entities
 * and, if asked, cleans up the contour. DimensionsAsync then renumbers the dimensions to match the
 * cleaned list, adds the fillet dimensions, parses them and resolves their values. Both steps
 * finish before any sketch is created or changed. Calls on the modeler are either its async
 * methods or synchronous methods wrapped in services.Dispatcher.InvokeAsync. The results are built
 * as Russian text by the helpers Placed, EntityRefs, Anchoring and Tail.
 */
using System.ComponentModel;
using System.Text.Json;
using Kompas.Mcp.Core;
using Kompas.Mcp.Core.Modeling;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Построение детали (src/Modeling): эскизы — плоскости, примитивы, размеры и ограничения, замеры.</summary>
[McpServerToolType]
public sealed partial class ModelingTools(KompasServices services)
{
    /// <summary>
    /// Shortcut to the modeler held by the shared services object, which the constructor receives
    /// as a primary-constructor parameter.
    /// </summary>
    private PartModeler Modeler => services.Modeler;

    /// <summary>
    /// Shared description of the entity schema, used by both sketch_create and sketch_update.
    /// </summary>
    private const string EntitiesHelp =
        "Примитивы: type (line | circle | rectangle | arc | arc3points | ellipse | polyline | polygon | spline | point | axis | text | fillet) и его поля; координаты — числа или выражения от переменных детали.";

    /// <summary>
    /// Shared description of the dimension and constraint schema, used by the same two tools.
    /// </summary>
    private const string DimensionsHelp =
        "Размеры и ограничения: entity, kind (length | horizontal | vertical | diameter | radius | angle | distance | coincident | tangent | symmetric), value — число или выражение, segment, point, to, axis; help(topic=\"sketch-dimensions\").";

    /// <summary>
    /// Placement is chosen in this order: planePoints, then face, then plane. Within plane, an
    /// angle takes precedence over an offset, and with neither the sketch goes on the base plane
    /// itself. Every input is validated and resolved before the sketch is created.
    /// </summary>
    [McpServerTool(Name = "sketch_create"), Description("Создать эскиз на базовой плоскости (plane), смещённой от неё (offset, direction), повёрнутой вокруг оси или ребра (planeAngle, planeAxis), через три вершины (planePoints) или на плоской грани (face) и сразу наполнить примитивами и размерами. Ответ — хендл эскиза sk_…; help(topic=\"auxiliary-planes\").")]
    public async Task<string> SketchCreate(
        [Description("Базовая плоскость: XOY | XOZ | YOZ (также XY, XZ, YZ).")] string? plane = null,
        [Description("Смещение плоскости от plane, мм: число или выражение; 0 — эскиз на самой plane.")] JsonElement? offset = null,
        [Description("Смещение по нормали базовой плоскости (true) или против неё.")] bool direction = true,
        [Description("Угол поворота плоскости вокруг planeAxis, градусы: число или выражение.")] JsonElement? planeAngle = null,
        [Description("Ось поворота: X, Y, Z или edge:N (прямолинейное ребро из list_edges).")] string? planeAxis = null,
        [Description("Три вершины модели (концы рёбер из list_edges): плоскость через них.")] Point3dInput[]? planePoints = null,
        [Description("Плоская грань из list_faces — эскиз на ней.")] int? face = null,
        [Description("Имя эскиза в дереве построения.")] string? name = null,
        [Description(EntitiesHelp)] SketchEntityInput[]? entities = null,
        [Description("JSON-файл с массивом примитивов той же схемы; они идут после entities.")] string? entitiesFile = null,
        [Description(DimensionsHelp)] SketchDimensionInput[]? dimensions = null,
        [Description("Порог чистки контура от коротких черт, мм (0 — без чистки); help(topic=\"contour-cleanup\").")] double minSegment = 0,
        CancellationToken ct = default)
    {
        // Both the offset and the angle may be expressions, so they are parsed into inputs here
        // and evaluated later by the modeler.
        var offsetInput = ParameterInputs.ParseOptional(offset, "offset");
        var angle = ParameterInputs.ParseOptional(planeAngle, "planeAngle");
        var points = Point3dInputs.Parse(planePoints, "planePoints");
        // An offset counts as given only when it is present and SketchOffsetPlane.Required accepts
        // it. Otherwise the sketch falls through to the plain base plane.
        var offsetGiven = offsetInput is { } given && SketchOffsetPlane.Required(given);
        // Checks that the angle-related arguments fit together before anything is built. The
        // offset flag is passed in so that combinations involving an offset are checked too.
        SketchAuxPlane.CheckAngleInputs(plane is not null, angle is not null, planeAxis is not null, offsetGiven);
        // Checks the offset against the other placement sources, face and three points.
        SketchAuxPlane.CheckOffsetBase(offsetGiven, face is not null, points.Count > 0);
        // Entities and dimensions are resolved before the sketch exists. A bad expression
        // therefore fails without leaving an empty sketch behind.
        var (parsed, cleanup) = await EntitiesAsync(entities, entitiesFile, minSegment, ct);
        var dims = await DimensionsAsync(parsed, dimensions, cleanup, ct);

        // One report serves the angle-plane and offset-plane paths, and its text is appended to
        // the placement line.
        var report = new FeatureLinkReport();
        string id, where;
        // Three points take precedence over face and plane. The placement text then ends with a
        // description of the normal, added by Placed.
        if (points.Count > 0)
            (id, where) = Placed(await Modeler.OpenSketchOnThreePointsAsync(points, name, ct), SketchAuxPlane.DescribePoints(points));
        else if (face is { } faceIndex)
            (id, where) = (await services.Dispatcher.InvokeAsync(() => Modeler.CreateSketchOnFace(faceIndex, name), ct), $"грани [{faceIndex}].");
        else
        {
            // This point is reached only without planePoints and without face.
            var basePlane = BasePlanes.Parse(plane!);
            if (angle is { } a)
            {
                // The axis is parsed only on the angle path, so planeAxis is otherwise never
                // parsed here.
                var axis = SketchAuxPlane.ParseAxis(planeAxis!);
                (id, where) = Placed(await Modeler.OpenSketchOnAnglePlaneAsync(basePlane, a, axis, name, ct, report),
                    SketchAuxPlane.DescribeAngle(basePlane, a, axis));
            }
            else if (offsetGiven)
                (id, where) = (await services.Dispatcher.InvokeAsync(
                    () => Modeler.CreateSketchOnOffsetPlane(basePlane, offsetInput!.Value, direction, name, report), ct),
                    SketchOffsetPlane.Describe(basePlane.ToString(), offsetInput!.Value) + ".");
            else
                (id, where) = (await services.Dispatcher.InvokeAsync(() => Modeler.CreateSketchOnBasePlane(basePlane, name), ct),
                    $"плоскости {basePlane}.");
        }

        // The message starts with the handle and the placement text, followed by any report notes.
        var text = $"Эскиз {id} на {where}" + Tail(report.Text);
        // With no entities, the sketch is left empty and only the cleanup note, if any, is added.
        if (parsed.Count == 0)
            return text + Tail(cleanup?.Describe());
        // With dimensions, the entities and dimensions are added together by
        // AddDimensionedEntitiesAsync, which also returns the constraint state for the message.
        if (dims.Count > 0)
        {
            // The refs it returns may contain more items than there are entities. EntityRefs
            // prints the first parsed.Count of them as references and the rest as notes.
            var (refs, applied, state) = await Modeler.AddDimensionedEntitiesAsync(id, parsed, dims, ct);
            return text + EntityRefs(refs, parsed.Count) + SketchDimensions.Describe(dims, applied, state) + Anchoring(parsed, dims)
                   + Tail(cleanup?.Describe());
        }
        // Without dimensions, the entities are appended through the synchronous SketchUpdate on
        // the dispatcher. Append is used because the new sketch has no geometry to replace.
        try
        {
            var result = await services.Dispatcher.InvokeAsync(() => Modeler.SketchUpdate(id, parsed, SketchUpdateMode.Append, null), ct);
            return text + EntityRefs(result.Notes, parsed.Count) + Tail(cleanup?.Describe());
        }
        catch (Exception ex)
        {
            // On failure the new sketch is discarded. The message from the discard is appended to
            // the original error message, and the original exception is kept as the inner
            // exception.
            throw new InvalidOperationException($"{ex.Message} {await Modeler.DiscardSketchAsync(id, ct)}", ex);
        }
    }

    /// <summary>
    /// Works on an existing handle. The mode is replace by default, and dimensions are optional.
    /// </summary>
    [McpServerTool(Name = "sketch_update"), Description("Наполнить существующий эскиз: заменить его геометрию (mode=replace) или дополнить (append), наложить размеры и ограничения, почистить контур от коротких черт (minSegment). Эскиз закрывается.")]
    public async Task<string> SketchUpdate(
        [Description("Хендл эскиза sk_… из ответа sketch_create.")] JsonElement sketchId,
        [Description(EntitiesHelp)] SketchEntityInput[]? entities = null,
        [Description("JSON-файл с массивом примитивов той же схемы; они идут после entities.")] string? entitiesFile = null,
        [Description("replace — прежняя геометрия удаляется; append — новые примитивы добавляются к ней.")] string mode = "replace",
        [Description(DimensionsHelp)] SketchDimensionInput[]? dimensions = null,
        [Description("Порог чистки контура от коротких черт, мм (0 — без чистки); help(topic=\"contour-cleanup\").")] double minSegment = 0,
        CancellationToken ct = default)
    {
        // The handle arrives as a JsonElement and is turned into the sketch id here.
        var id = BuildHandleInputs.Parse(sketchId, "sketchId");
        // The mode is normalised by EnumInput.Key before matching. For example, "append" becomes
        // Append, while any unmatched key throws ArgumentException naming both allowed values.
        var updateMode = EnumInput.Key(mode, "mode") switch
        {
            "replace" => SketchUpdateMode.Replace,
            "append" => SketchUpdateMode.Append,
            _ => throw new ArgumentException($"Неизвестный mode «{mode}». Допустимо: replace, append.", nameof(mode)),
        };
        var (parsed, cleanup) = await EntitiesAsync(entities, entitiesFile, minSegment, ct);
        var dims = await DimensionsAsync(parsed, dimensions, cleanup, ct);
        // An empty dimension list is passed as null.
        var result = await services.Dispatcher.InvokeAsync(
            () => Modeler.SketchUpdate(id, parsed, updateMode, dims.Count > 0 ? dims : null), ct);
        // Reports the removed and added counts, then the entity refs and the dimension outcome.
        // The anchoring hint is added only when dimensions were given.
        return $"Эскиз {id}: удалено {result.Removed}, добавлено {result.Added}." + EntityRefs(result.Notes, parsed.Count)
               + SketchDimensions.Describe(dims, result.Dimensions, result.ConstraintsState)
               + (dims.Count > 0 ? Anchoring(parsed, dims) : "") + Tail(cleanup?.Describe());
    }

    /// <summary>
    /// Read-only. Returns the description, the contour measure and the constraint state as JSON,
    /// followed by a readable line for that state.
    /// </summary>
    [McpServerTool(Name = "sketch_describe", ReadOnly = true), Description("Эскиз по хендлу: примитивы рисунка по порядку с геометрией, габарит, замер контура (свободные концы, осевые, точки, надписи) и определённость.")]
    public async Task<string> SketchDescribe(
        [Description("Хендл эскиза sk_….")] JsonElement sketchId,
        CancellationToken ct = default)
    {
        var id = BuildHandleInputs.Parse(sketchId, "sketchId");
        var (description, contour, state) = await Modeler.DescribeSketchAsync(id, ct);
        // The state is written both as a JSON field and, trimmed, on a separate line after the
        // JSON.
        return ToolText.Json(new { sketch = id, description, contour, constraintsState = state })
               + "\n" + SketchDimensions.DescribeState(state).Trim();
    }

    /// <summary>
    /// Offers the same angle and three-point placements as sketch_create, but never fills the
    /// sketch and has no offset or face option.
    /// </summary>
    [McpServerTool(Name = "sketch_aux_plane"), Description("Эскиз на вспомогательной плоскости: под углом planeAngle к базовой plane вокруг оси planeAxis либо через три вершины planePoints. Ответ — хендл эскиза, нормаль и начало координат эскиза в мире; help(topic=\"auxiliary-planes\").")]
    public async Task<string> SketchAuxPlaneCreate(
        [Description("Базовая плоскость: XOY | XOZ | YOZ.")] string? plane = null,
        [Description("Угол поворота, градусы: число или выражение.")] JsonElement? planeAngle = null,
        [Description("Ось поворота: X, Y, Z или edge:N (прямолинейное ребро из list_edges).")] string? planeAxis = null,
        [Description("Три вершины модели (концы рёбер из list_edges).")] Point3dInput[]? planePoints = null,
        [Description("Имя эскиза в дереве построения.")] string? name = null,
        CancellationToken ct = default)
    {
        var angle = ParameterInputs.ParseOptional(planeAngle, "planeAngle");
        // Passes false for the offset flag, because this tool has no offset.
        SketchAuxPlane.CheckAngleInputs(plane is not null, angle is not null, planeAxis is not null, false);
        var report = new FeatureLinkReport();
        string id, where;
        // A present angle selects the angle plane. Otherwise three points are required.
        if (angle is { } a)
        {
            var basePlane = BasePlanes.Parse(plane!);
            var axis = SketchAuxPlane.ParseAxis(planeAxis!);
            (id, where) = Placed(await Modeler.OpenSketchOnAnglePlaneAsync(basePlane, a, axis, name, ct, report),
                SketchAuxPlane.DescribeAngle(basePlane, a, axis));
        }
        else
        {
            // planePoints is parsed only on this branch, so it is ignored whenever an angle is
            // given.
            var points = Point3dInputs.Parse(planePoints, "planePoints");
            (id, where) = Placed(await Modeler.OpenSketchOnThreePointsAsync(points, name, ct), SketchAuxPlane.DescribePoints(points));
        }
        // The report text is filled only on the angle path.
        return $"Эскиз {id} на {where}" + Tail(report.Text);
    }

    /// <summary>
    /// Two independent measurements in one tool: text takes precedence, and entities are used only
    /// when text is null.
    /// </summary>
    [McpServerTool(Name = "measure_text", ReadOnly = true), Description("Замер до построения. С text — габарит глифов и ширина ячейки надписи (точка вставки — 0, 0). С entities — силуэт замкнутых контуров: площадь, области, вписанная окружность, узкое место, внутренние офсеты.")]
    public async Task<string> MeasureText(
        [Description("Строка надписи.")] string? text = null,
        [Description("Высота символов, мм (с text).")] double height = 0,
        [Description("Шрифт; по умолчанию — шрифт КОМПАС.")] string? fontName = null,
        [Description("Коэффициент ширины символов.")] double widthFactor = 1,
        [Description("Полужирная.")] bool bold = false,
        [Description("Курсивная.")] bool italic = false,
        [Description("Примитивы силуэта (схема как у sketch_create; координаты — числа).")] SketchEntityInput[]? entities = null,
        [Description("Шаг растра силуэта, мм/px; 0 — подобрать.")] double resolution = 0,
        [Description("Внутренние офсеты силуэта, мм; не заданы — подбираются.")] double[]? offsets = null,
        CancellationToken ct = default)
    {
        // Text metrics come from the modeler. The placement is given as 0, 0 per the tool
        // description.
        if (text is not null)
            return (await Modeler.MeasureTextAsync(TextMeasureInput.For(text, height, fontName, widthFactor, bold, italic), ct)).Describe(text);
        // The silhouette path parses the entities directly, without EntitiesAsync. Expressions are
        // therefore not resolved, and null entities become an empty list.
        return SilhouetteMeasure.Measure(SketchEntityInputs.Parse(entities ?? []), resolution, offsets).Describe();
    }

    /// <summary>
    /// Lists the live handles by running DescribeLiveHandles on the dispatcher.
    /// </summary>
    [McpServerTool(Name = "build_handles", ReadOnly = true), Description("Живые хендлы сессии построения (эскизы sk_…, операции op_…); сессия сбрасывается при создании, открытии и закрытии документа — help(topic=\"build-handles\").")]
    public async Task<string> ListBuildHandles(CancellationToken ct = default) =>
        await services.Dispatcher.InvokeAsync(Modeler.DescribeLiveHandles, ct);

    /// <summary>Примитивы запроса: выражения в координатах вычисляются в детали, затем разбор и чистка контура.</summary>
    private async Task<(IReadOnlyList<SketchEntity> Entities, ContourCleanupResult? Cleanup)> EntitiesAsync(
        SketchEntityInput[]? entities, string? entitiesFile, double minSegment, CancellationToken ct)
    {
        // The file is read only when a non-blank path is given.
        IReadOnlyList<SketchEntityInput>? file = string.IsNullOrWhiteSpace(entitiesFile) ? null : SketchEntityFile.Read(entitiesFile);
        // Expressions are collected separately from the inline list and from the file, with the
        // file's errors tagged as entitiesFile.
        var listed = SketchEntityExpressions.Collect(entities);
        var filed = SketchEntityExpressions.Collect(file, "entitiesFile");
        if (listed.Count + filed.Count > 0)
        {
            // All expressions are resolved in one modeler call, inline ones first. For example, 2
            // inline and 3 from the file give 5 values: values 0 and 1 go back to the inline list,
            // and values 2 to 4 go to the file list.
            var values = await Modeler.ResolveExpressionsAsync([.. listed, .. filed], ct);
            entities = SketchEntityExpressions.Substitute(entities, [.. values.Take(listed.Count)]);
            file = SketchEntityExpressions.Substitute(file, [.. values.Skip(listed.Count)]);
        }
        // The inline entities come before the file entities, which fixes the entity numbers that
        // dimensions refer to.
        var parsed = SketchEntityInputs.Parse(entities ?? [], file);
        // A threshold of 0 skips cleanup and returns null, which tells DimensionsAsync to keep the
        // dimension numbering as given.
        if (minSegment == 0) return (parsed, null);
        var cleanup = ContourCleanup.Apply(parsed, minSegment);
        // Each surviving entity is renumbered to its position in the cleaned list.
        return ([.. cleanup.Entities.Select(cleanup.Renumber)], cleanup);
    }

    /// <summary>Размеры запроса с долгом скруглений; значения (числа и выражения) вычисляются в детали.
    /// После чистки контура номера примитивов переводятся в очищенный список.</summary>
    private async Task<IReadOnlyList<SketchDimension>> DimensionsAsync(
        IReadOnlyList<SketchEntity> entities, SketchDimensionInput[]? dimensions, ContourCleanupResult? cleanup, CancellationToken ct)
    {
        // After cleanup, the dimension references are moved to the new entity numbers before
        // parsing.
        var given = cleanup is null ? dimensions ?? [] : cleanup.Renumber(dimensions ?? []);
        // The fillet dimensions are merged in before parsing, and parsing checks the result
        // against the final entity list.
        var dims = SketchDimensions.Parse(SketchFillets.WithDimensions(entities, given), entities);
        // The modeler is called only when at least one dimension exists. Its resolved values
        // replace the raw numbers and expressions.
        return dims.Count == 0 ? dims : SketchDimensions.WithValues(dims, await Modeler.ResolveDimensionValuesAsync(dims, ct));
    }

    /// <summary>
    /// The placement text is the plane description, a dot, and then a description of the sketch
    /// frame's normal.
    /// </summary>
    private static (string Id, string Where) Placed(AuxPlaneSketch sketch, string plane) =>
        (sketch.SketchId, plane + "." + SketchAuxPlane.DescribeNormal(sketch.Frame));

    /// <summary>Ссылки на примитивы (первые <paramref name="count"/>) и за ними — заметки недоопределённого эскиза.</summary>
    private static string EntityRefs(IReadOnlyList<string> refs, int count) =>
        refs.Count == 0 ? "" : $" Примитивы ({count}): {string.Join("; ", refs.Take(count))}."
            + (refs.Count > count ? $" {string.Join("; ", refs.Skip(count))}." : "");

    /// <summary>
    /// Asks SketchDimensions which entities still need fixing, given their groups and the
    /// dimensions. The flag is true when any dimension refers to a To target with IsRef set, or is
    /// symmetric.
    /// </summary>
    private static string Anchoring(IReadOnlyList<SketchEntity> entities, IReadOnlyList<SketchDimension> dims) =>
        SketchDimensions.DescribeAnchoring(
            SketchDimensions.EntitiesToFix(entities, SketchDimensions.Groups(entities), dims),
            dims.Any(d => d.To is { IsRef: true } || d.Kind == SketchDimensionKind.Symmetric));

    /// <summary>
    /// Null or blank text gives an empty string. Anything else is trimmed and gets one leading
    /// space, so results can be appended directly.
    /// </summary>
    private static string Tail(string? text) => string.IsNullOrWhiteSpace(text) ? "" : " " + text.Trim();
}
