/*
 * Exposes MCP tools that edit the active part: moving, resizing, removing and replacing faces, and
 * splitting, moving, Boolean-combining and scaling bodies. Each tool parses its inputs, then runs
 * the edit through services.EditAsync. The first EditAsync argument is null or a value such as
 * FaceResized, FaceRemoved, FaceOnPlane, GeometryUnchanged or BodyScaled. Tools with a typed
 * result also pass ToolText.Json and a function that builds a value of the same kind from that
 * result, or null. Face work goes through FaceEditService and body work through SolidEditService.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using Kompas.Mcp.Core.Editing;
using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Validation;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Правка граней и тел детали (src/Editing); каждая правка — под авто-проверкой построения.</summary>
[McpServerToolType]
public sealed class EditingTools(KompasServices services)
{
    /// <summary>
    /// Both shortcuts read the services from the injected KompasServices on each access.
    /// </summary>
    private FaceEditService Faces => services.FaceEdits;
    private SolidEditService Solids => services.SolidEdits;

    /// <summary>
    /// distance is a raw JSON value so that it can hold either a number or an expression string.
    /// </summary>
    [McpServerTool(Name = "move_face"), Description("Сдвинуть грани детали по нормали на distance (число или выражение переменных детали; знак — сторона). Грани — точками на них (points) или индексами из list_faces (faceIndices); каждая грань — свой узел дерева.")]
    public Task<string> MoveFace(
        [Description("Смещение, мм: число либо выражение (имя переменной детали или формула); знак задаёт сторону.")] JsonElement distance,
        [Description("Точки на сдвигаемых гранях (x, y, z), мм.")] Point3dInput[]? points = null,
        [Description("Индексы граней из list_faces (вместо points).")] int[]? faceIndices = null,
        [Description("Имя узла дерева; у нескольких граней — с номером.")] string? name = null,
        CancellationToken ct = default)
    {
        // distance and points are parsed before EditAsync is entered, so the parsing is not part
        // of the checked edit.
        var offset = ParameterInputs.Parse(distance, "distance");
        var at = Point3dInputs.Parse(points);
        // The first argument is null and the lambda builds the reply text itself, so no formatter
        // or result mapper is passed.
        return services.EditAsync(null, async () =>
        {
            // The report is handed to the face service, and its text is appended to the reply.
            var report = new FeatureLinkReport();
            // With three points the count is 3, even if faceIndices holds five entries; with no
            // points it is the index count, or 0 when faceIndices is null.
            var count = at.Count > 0 ? at.Count : faceIndices?.Length ?? 0;
            // Points take precedence over faceIndices, and a null faceIndices becomes an empty
            // array.
            if (at.Count > 0)
                await Faces.MoveFacesAsync(at, offset, name, ct, report);
            else
                await Faces.MoveFaceIndicesAsync(faceIndices ?? [], offset, name, ct, report);
            // TrimEnd drops the space left before an empty report text, so the reply then ends
            // with the sentence about the moved faces.
            return $"Сдвинуто граней: {count} на {offset} мм. {report.Text.Trim()}".TrimEnd();
        }, ct);
    }

    /// <summary>
    /// The first FaceResized has a null previous size because it is built before the edit, and the
    /// mapper rebuilds it from the result's PreviousSize and Size. Points are parsed inside the
    /// edit lambda here, unlike in move_face.
    /// </summary>
    [McpServerTool(Name = "resize_face"), Description("Изменить размер граней одного типа: диаметр цилиндрических или сферических, угол конических (КОМПАС v25+). Грани — индексами из list_faces или точками.")]
    public Task<string> ResizeFace(
        [Description("Новый размер: диаметр, мм, или угол конуса, градусы.")] double size,
        [Description("Индексы граней из list_faces.")] int[]? faceIndices = null,
        [Description("Точки на гранях (вместо faceIndices).")] Point3dInput[]? points = null,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default) =>
        services.EditAsync(new FaceResized(null, size),
            () => Faces.ResizeFacesAsync(faceIndices ?? [], Point3dInputs.Parse(points), size, name, ct), ToolText.Json,
            r => new FaceResized(r.PreviousSize, r.Size), ct);

    /// <summary>
    /// saveBody defaults to true; the second FaceRemoved is built from the result's
    /// EffectiveSaveBody rather than from the requested flag.
    /// </summary>
    [McpServerTool(Name = "remove_face"), Description("Удалить грани детали с залечиванием тела (КОМПАС v25+). Грани — индексами из list_faces или точками; при отказе — saveBody с противоположным значением или другой набор граней.")]
    public Task<string> RemoveFace(
        [Description("Индексы граней из list_faces.")] int[]? faceIndices = null,
        [Description("Точки на гранях (вместо faceIndices).")] Point3dInput[]? points = null,
        [Description("Сохранить тело твёрдым (залечить на месте удалённых граней).")] bool saveBody = true,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default) =>
        services.EditAsync(new FaceRemoved(saveBody),
            () => Faces.RemoveFacesAsync(faceIndices ?? [], Point3dInputs.Parse(points), saveBody, name, ct), ToolText.Json,
            r => new FaceRemoved(r.EffectiveSaveBody), ct);

    [McpServerTool(Name = "replace_face"), Description("Заменить грани детали целевой гранью или базовой плоскостью (КОМПАС v25+), с отступом. Заменяемые грани — индексами или точками; цель — targetPlane, targetFaceIndex или targetPoint.")]
    public Task<string> ReplaceFace(
        [Description("Индексы заменяемых граней из list_faces.")] int[]? faceIndices = null,
        [Description("Точки на заменяемых гранях (вместо faceIndices).")] Point3dInput[]? points = null,
        [Description("Цель — базовая плоскость: XOY, XOZ, YOZ.")] string? targetPlane = null,
        [Description("Цель — грань по индексу из list_faces.")] int? targetFaceIndex = null,
        [Description("Цель — грань по точке на ней.")] Point3dInput? targetPoint = null,
        [Description("Отступ от цели, мм.")] double offset = 0,
        [Description("Отступ в другую сторону от цели.")] bool beyond = false,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        // The target is chosen in a fixed order: targetPlane, then targetFaceIndex, then
        // targetPoint. For example, a plane and a point given together select the plane; with none
        // of them, target stays null.
        FaceReplaceTarget? target = targetPlane is not null ? new FaceReplaceTarget.Plane(BasePlanes.Parse(targetPlane))
            : targetFaceIndex is { } index ? new FaceReplaceTarget.FaceIndex(index)
            : targetPoint is not null ? new FaceReplaceTarget.Face(Point3dInputs.Parse([targetPoint], "targetPoint")[0])
            : null;
        // The initial FaceOnPlane holds default values. The mapper returns a FaceOnPlane only when
        // the result has both Axis and TargetPosition, carrying FacePositionBefore along, and
        // otherwise returns null.
        return services.EditAsync(new FaceOnPlane(default, 0, null),
            () => Faces.ReplaceFacesAsync(faceIndices ?? [], Point3dInputs.Parse(points), target!, offset, beyond, name, ct),
            ToolText.Json,
            r => r is { Axis: { } axis, TargetPosition: { } position } ? new FaceOnPlane(axis, position, r.FacePositionBefore) : null, ct);
    }

    [McpServerTool(Name = "split_solid_by_plane"), Description("Рассечь тела детали плоскостью, смещённой на offset от базовой; ответ — габариты тел после рассечения.")]
    public Task<string> SplitSolidByPlane(
        [Description("Базовая плоскость: XOY, XOZ, YOZ.")] string plane,
        [Description("Смещение секущей плоскости от базовой, мм.")] double offset = 0,
        [Description("Направление смещения: true — прямое.")] bool direction = true,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        // The plane name is parsed before the edit, and the split result is serialized to JSON
        // inside the edit lambda.
        var basePlane = BasePlanes.Parse(plane);
        return services.EditAsync(null,
            async () => ToolText.Json(await Solids.SplitByPlaneAsync(basePlane, offset, direction, name, ct)), ct);
    }

    [McpServerTool(Name = "move_body"), Description("Перенести тело детали (индекс из describe_model sections=bodies) на dx, dy, dz, мм.")]
    public Task<string> MoveBody(
        [Description("Индекс тела из describe_model(sections=bodies).")] int bodyIndex,
        [Description("Сдвиг по X, мм.")] double dx = 0,
        [Description("Сдвиг по Y, мм.")] double dy = 0,
        [Description("Сдвиг по Z, мм.")] double dz = 0,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default) =>
        services.EditAsync(new GeometryUnchanged("Операция переноса тела"), async () =>
        {
            // The first argument is a GeometryUnchanged labelled with the name of the move
            // operation; after the move, the lambda builds its own reply.
            await Solids.MoveBodyAsync(bodyIndex, dx, dy, dz, name, ct);
            // string.Create with InvariantCulture keeps a decimal point in the offsets whatever
            // the server's culture, giving (1.5; 0; -2) rather than (1,5; 0; -2).
            return string.Create(CultureInfo.InvariantCulture, $"Тело [{bodyIndex}] перенесено на ({dx}; {dy}; {dz}) мм.");
        }, ct);

    [McpServerTool(Name = "boolean"), Description("Булева операция над телами детали: union (по умолчанию; без bodyIndices — все тела), subtract, intersect (bodyIndices: первое — база, остальные — инструменты). Если тела не касаются — объяснение по их габаритам.")]
    public Task<string> Boolean(
        [Description("union | subtract | intersect.")] string? op = null,
        [Description("Индексы тел из describe_model(sections=bodies): первое — база.")] int[]? bodyIndices = null,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        // op is parsed before the edit; per the description, a null op means union, and union with
        // a null bodyIndices takes all bodies.
        var kind = BooleanOps.Parse(op);
        return services.EditAsync(null,
            async () => ToolText.Json(await Solids.BooleanAsync(kind, bodyIndices, name, ct)), ct);
    }

    [McpServerTool(Name = "scale_body"), Description("Масштабировать тела детали (все или одно по bodyIndex; КОМПАС v25+): равномерно (scale) либо по осям (scaleX/scaleY/scaleZ) относительно точки center или начала координат.")]
    public Task<string> ScaleBody(
        [Description("Равномерный коэффициент (> 0).")] double? scale = null,
        [Description("Коэффициент по X (вместо scale; незаданные оси — 1).")] double? scaleX = null,
        [Description("Коэффициент по Y.")] double? scaleY = null,
        [Description("Коэффициент по Z.")] double? scaleZ = null,
        [Description("Центр масштабирования; без него — начало координат детали.")] Point3dInput? center = null,
        [Description("Индекс тела из describe_model(sections=bodies); без него — все тела.")] int? bodyIndex = null,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        // ScaleFactors is used only to build the initial BodyScaled from its first three values,
        // and the fourth is discarded; ScaleAsync still receives the raw scale arguments.
        var (kx, ky, kz, _) = SolidEditService.ScaleFactors(scale, scaleX, scaleY, scaleZ);
        // A missing center stays null, which the description ties to the part origin; a given
        // center goes through the same point parser as face points.
        Point3d? anchor = center is null ? null : Point3dInputs.Parse([center], "center")[0];
        // The mapper yields a BodyScaled only when the result reports WholePart, and null
        // otherwise.
        return services.EditAsync(new BodyScaled(kx, ky, kz),
            () => Solids.ScaleAsync(scale, scaleX, scaleY, scaleZ, anchor, bodyIndex, name, ct), ToolText.Json,
            r => r.WholePart ? new BodyScaled(r.ScaleX, r.ScaleY, r.ScaleZ) : null, ct);
    }
}
