/*
 * Exposes the MCP tools that edit a part's variables, link feature parameters to expressions, and
 * build holes, primitives and threads. Each tool turns its JSON arguments into typed inputs and
 * calls a service on the shared services object. Tools that change the model run that work inside
 * services.EditAsync, together with a check object: null, a VolumeRemoval or a GeometryUnchanged.
 * Read-only tools call their service directly. The four hole tools share Drill, which gives each
 * series a fresh FeatureLinkReport and returns the created handles with the report text.
 */
using System.ComponentModel;
using System.Text.Json;
using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Validation;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Переменные и параметры детали, отверстия, элементарные тела и резьбы (службы src/Modeling).</summary>
public sealed partial class ModelingTools
{
    /// <summary>
    /// Shared suffix for the description of every JsonElement size or angle parameter below, so the
    /// tool schema says the value may be a number or an expression.
    /// </summary>
    private const string ExpressionHelp = "Число либо выражение: имя переменной детали или формула (переменные заводит set_variable).";

    /// <summary>
    /// Has two modes chosen by its arguments: read one value, or write a batch. The batch is given
    /// whenever variables is non-null, even if name is also set, and name is then ignored. When
    /// both are null, an empty batch goes through the write path.
    /// </summary>
    [McpServerTool(Name = "set_variable"), Description("Переменные детали: завести или переписать пакет (variables) одним пересчётом модели — при неудаче пакет откатывается целиком; либо прочитать значение одной (name без variables).")]
    public async Task<string> SetVariable(
        [Description("Пакет переменных: name, expression (число «30» или формула «width*2+5»), необязательно note, external, information. Ведущие переменные — раньше ведомых.")] VariableInput[]? variables = null,
        [Description("Имя переменной для чтения значения (без variables).")] string? name = null,
        CancellationToken ct = default)
    {
        // The read path returns before EditAsync, so reading a value never opens an edit.
        if (variables is null && name is not null)
            return ToolText.Json(new { name, value = await services.Variables.GetVariableValueAsync(name, ct) });
        // The batch is parsed outside EditAsync, so malformed input throws before any edit starts.
        var specs = VariableInputs.Parse(variables ?? []);
        return await services.EditAsync(null, async () =>
        {
            // The service gets every spec in one call. The tool description says the model is
            // rebuilt once for the whole batch and rolled back as a whole on failure.
            var results = await services.Variables.SetOrCreateVariablesAsync(specs, ct);
            // Compares the requested specs with the returned results to list variables whose
            // information flag did not take effect. The next line does the same for the external
            // flag.
            var information = VariableFlagCheck.NotApplied(specs, results);
            var external = VariableFlagCheck.ExternalNotApplied(specs, results);
            // Empty lists of unapplied flags are sent as null instead of empty arrays.
            return ToolText.Json(new
            {
                variables = results,
                informationNotApplied = information.Count > 0 ? information : null,
                externalNotApplied = external.Count > 0 ? external : null,
            });
        }, ct);
    }

    /// <summary>
    /// Modes are checked in this order: unused, then names, then name. A call with unused=true
    /// ignores names and name, and a non-null names ignores name.
    /// </summary>
    [McpServerTool(Name = "delete_variable", Destructive = true), Description("Удалить переменные детали: одну (name), несколько за один пересчёт (names) или все неиспользуемые (unused=true). Если без них деталь не строится — всё возвращается.")]
    public Task<string> DeleteVariable(
        [Description("Имя переменной.")] string? name = null,
        [Description("Имена переменных — удаляются за один пересчёт.")] string[]? names = null,
        [Description("Удалить все переменные, на которые не ссылается ни один параметр и ни одна переменная (кроме внешних и справочных).")] bool unused = false,
        CancellationToken ct = default) =>
        services.EditAsync(null, async () =>
        {
            // Deletes every unreferenced variable. The service returns both the removed names and
            // the ones that remain.
            if (unused)
            {
                var (removed, remaining) = await services.Variables.DeleteUnusedVariablesAsync(ct);
                return ToolText.Json(new { removed, remaining });
            }
            // Deletes the whole list in one service call rather than one call per name.
            if (names is not null)
                return ToolText.Json(new { removed = await services.Variables.DeleteVariablesAsync(names, ct) });
            // A null name is passed on as an empty string. Checking the name is left to
            // DeleteVariableAsync.
            await services.Variables.DeleteVariableAsync(name ?? "", ct);
            return $"Переменная '{name}' удалена.";
        }, ct);

    /// <summary>
    /// Read-only, so it runs without EditAsync. The feature argument is passed through unchanged,
    /// including null.
    /// </summary>
    [McpServerTool(Name = "list_parameters", ReadOnly = true), Description("Параметры операций дерева построения: подпись («Расстояние 1»), внутреннее имя, значение и выражение. Без feature — всё дерево.")]
    public async Task<string> ListParameters(
        [Description("Операция: имя узла дерева или его индекс («2»).")] string? feature = null,
        CancellationToken ct = default) =>
        ToolText.Json(await services.FeatureParameters.ListParametersAsync(feature, ct));

    /// <summary>
    /// All links are parsed first and then applied by one service call inside a single EditAsync.
    /// The response pairs the result of each link with the variables the service reports as unused.
    /// </summary>
    [McpServerTool(Name = "link_parameter"), Description("Связать параметры операций с выражениями — всё или ничего: пакет применяется одним пересчётом, выражения перечитываются, при отказе всё возвращается. В ответе — итог по каждой связи и неиспользуемые переменные.")]
    public async Task<string> LinkParameter(
        [Description("Связи: feature (имя узла дерева или индекс), parameter (подпись из list_parameters), expression.")] ParameterLinkInput[] links,
        CancellationToken ct = default)
    {
        // Parsing happens before EditAsync, so a bad link fails before the model is touched.
        var specs = ParameterLinkInputs.Parse(links);
        return await services.EditAsync(null, async () =>
        {
            var (results, unusedVariables) = await services.FeatureParameters.LinkParametersAsync(specs, ct);
            return ToolText.Json(new { links = results, unused = unusedVariables });
        }, ct);
    }

    /// <summary>
    /// The points and sizes are parsed inside the lambda that Drill runs inside EditAsync. A parse
    /// error here therefore surfaces from within the edit, not before it.
    /// </summary>
    [McpServerTool(Name = "create_hole"), Description("Простые отверстия: по одному в каждой точке серии (точка — на грани детали); направление — то, где объём детали убывает. Серия не транзакционна.")]
    public Task<string> CreateHole(
        [Description("Точки отверстий на гранях детали (x, y, z), мм.")] Point3dInput[] points,
        [Description("Диаметр, мм. " + ExpressionHelp)] JsonElement diameter,
        [Description("Глубина, мм (не нужна при throughAll). " + ExpressionHelp)] JsonElement? depth = null,
        [Description("Насквозь.")] bool throughAll = false,
        [Description("Имя узла дерева; у серии — с номером.")] string? name = null,
        CancellationToken ct = default) =>
        Drill((report) => services.Holes.HoleAsync(Point3dInputs.Parse(points), ParameterInputs.Parse(diameter, "diameter"),
            ParameterInputs.Parse(depth, "depth"), throughAll, name, ct, report), ct);

    /// <summary>
    /// The service takes its arguments in a different order from this tool: diameter, depth,
    /// throughAll, and only then spotDiameter and spotDepth. Keep that order when adding
    /// parameters.
    /// </summary>
    [McpServerTool(Name = "create_counterbore_hole"), Description("Отверстия с цековкой (цилиндрическая углубка): по одному в каждой точке серии.")]
    public Task<string> CreateCounterboreHole(
        [Description("Точки отверстий на гранях детали (x, y, z), мм.")] Point3dInput[] points,
        [Description("Диаметр отверстия, мм. " + ExpressionHelp)] JsonElement diameter,
        [Description("Диаметр цековки, мм (больше диаметра отверстия). " + ExpressionHelp)] JsonElement spotDiameter,
        [Description("Глубина цековки, мм. " + ExpressionHelp)] JsonElement spotDepth,
        [Description("Глубина отверстия, мм (больше глубины цековки; не нужна при throughAll). " + ExpressionHelp)] JsonElement? depth = null,
        [Description("Насквозь.")] bool throughAll = false,
        [Description("Имя узла дерева; у серии — с номером.")] string? name = null,
        CancellationToken ct = default) =>
        Drill((report) => services.Holes.CounterboreHoleAsync(Point3dInputs.Parse(points), ParameterInputs.Parse(diameter, "diameter"),
            ParameterInputs.Parse(depth, "depth"), throughAll, ParameterInputs.Parse(spotDiameter, "spotDiameter"),
            ParameterInputs.Parse(spotDepth, "spotDepth"), name, ct, report), ct);

    /// <summary>
    /// The order matches the counterbore tool: the common diameter, depth and throughAll come
    /// first, followed by sinkDiameter and sinkAngle.
    /// </summary>
    [McpServerTool(Name = "create_countersink_hole"), Description("Отверстия с зенковкой (конусная углубка): по одному в каждой точке серии.")]
    public Task<string> CreateCountersinkHole(
        [Description("Точки отверстий на гранях детали (x, y, z), мм.")] Point3dInput[] points,
        [Description("Диаметр отверстия, мм. " + ExpressionHelp)] JsonElement diameter,
        [Description("Диаметр зенковки, мм (больше диаметра отверстия). " + ExpressionHelp)] JsonElement sinkDiameter,
        [Description("Угол зенковки, градусы, в (0; 180). " + ExpressionHelp)] JsonElement sinkAngle,
        [Description("Глубина отверстия, мм (не нужна при throughAll). " + ExpressionHelp)] JsonElement? depth = null,
        [Description("Насквозь.")] bool throughAll = false,
        [Description("Имя узла дерева; у серии — с номером.")] string? name = null,
        CancellationToken ct = default) =>
        Drill((report) => services.Holes.CountersinkHoleAsync(Point3dInputs.Parse(points), ParameterInputs.Parse(diameter, "diameter"),
            ParameterInputs.Parse(depth, "depth"), throughAll, ParameterInputs.Parse(sinkDiameter, "sinkDiameter"),
            ParameterInputs.Parse(sinkAngle, "sinkAngle"), name, ct, report), ct);

    /// <summary>
    /// Same pattern, with conicAngle as the only shape-specific value placed after throughAll.
    /// </summary>
    [McpServerTool(Name = "create_conic_hole"), Description("Конические отверстия (конусность задана углом): по одному в каждой точке серии.")]
    public Task<string> CreateConicHole(
        [Description("Точки отверстий на гранях детали (x, y, z), мм.")] Point3dInput[] points,
        [Description("Диаметр отверстия, мм. " + ExpressionHelp)] JsonElement diameter,
        [Description("Угол конуса, градусы, в (0; 180). " + ExpressionHelp)] JsonElement conicAngle,
        [Description("Глубина отверстия, мм (не нужна при throughAll). " + ExpressionHelp)] JsonElement? depth = null,
        [Description("Насквозь.")] bool throughAll = false,
        [Description("Имя узла дерева; у серии — с номером.")] string? name = null,
        CancellationToken ct = default) =>
        Drill((report) => services.Holes.ConicHoleAsync(Point3dInputs.Parse(points), ParameterInputs.Parse(diameter, "diameter"),
            ParameterInputs.Parse(depth, "depth"), throughAll, ParameterInputs.Parse(conicAngle, "conicAngle"), name, ct, report), ct);

    /// <summary>
    /// Unlike the hole tools, this goes through BuildAsync, and the volume check depends on the
    /// result mode.
    /// </summary>
    [McpServerTool(Name = "create_primitive"), Description("Элементарное тело: block (x,y,z — угол; length по X, width по Y, height по Z), cylinder и cone (diameter, height; ось — axis), sphere (diameter; x,y,z — центр). Объём сверяется с номинальным.")]
    public Task<string> CreatePrimitive(
        [Description("block | cylinder | sphere | cone.")] string kind,
        [Description("X точки привязки, мм. " + ExpressionHelp)] JsonElement? x = null,
        [Description("Y точки привязки, мм. " + ExpressionHelp)] JsonElement? y = null,
        [Description("Z точки привязки, мм. " + ExpressionHelp)] JsonElement? z = null,
        [Description("Длина блока по X, мм. " + ExpressionHelp)] JsonElement? length = null,
        [Description("Ширина блока по Y, мм. " + ExpressionHelp)] JsonElement? width = null,
        [Description("Высота, мм (block, cylinder, cone). " + ExpressionHelp)] JsonElement? height = null,
        [Description("Диаметр, мм (cylinder, sphere; у cone — основания). " + ExpressionHelp)] JsonElement? diameter = null,
        [Description("new | union | subtract | intersect.")] string result = "new",
        [Description("Высота в прямом направлении оси.")] bool forward = true,
        [Description("Имя узла дерева.")] string? name = null,
        [Description("Ось цилиндра или конуса: X, Y или Z.")] CoordinateAxis axis = CoordinateAxis.Z,
        CancellationToken ct = default)
    {
        // Kind and result mode are parsed eagerly, so an unknown string throws before BuildAsync
        // is called.
        var parsedKind = Primitives.ParseKind(kind);
        // Only the subtract mode gets a VolumeRemoval check. The modes new, union and intersect
        // pass null.
        var parsedResult = Primitives.ParseResult(result);
        // The anchor coordinates x, y and z go through ParameterInputs.Parse, while the size
        // fields go through ParseOptional. All of these are parsed inside the lambda given to
        // BuildAsync.
        return BuildAsync(parsedResult == PrimitiveResult.Subtract ? new VolumeRemoval() : null,
            report => services.Primitives.PrimitiveAsync(parsedKind, ParameterInputs.Parse(x, "x"),
                ParameterInputs.Parse(y, "y"), ParameterInputs.Parse(z, "z"), ParameterInputs.ParseOptional(length, "length"),
                ParameterInputs.ParseOptional(width, "width"), ParameterInputs.ParseOptional(height, "height"),
                ParameterInputs.ParseOptional(diameter, "diameter"), parsedResult, forward, name, axis, ct, report), ct);
    }

    /// <summary>
    /// The face is chosen either by faceIndex or by a point. Unlike the other tools here, the sizes
    /// are plain doubles, so expressions are not accepted. The edit runs under a GeometryUnchanged
    /// check labelled with the Russian word for thread, not under VolumeRemoval.
    /// </summary>
    [McpServerTool(Name = "create_thread"), Description("Модельная резьба на цилиндрическую грань (вал или отверстие): грань — индексом из list_faces или точкой x,y,z на ней. Номинал и шаг без diameter/pitch подбираются по Ø грани и таблицам резьб.")]
    public Task<string> CreateThread(
        [Description("Индекс цилиндрической грани из list_faces.")] int? faceIndex = null,
        [Description("X точки на грани, мм (вместо faceIndex).")] double? x = null,
        [Description("Y точки на грани, мм.")] double? y = null,
        [Description("Z точки на грани, мм.")] double? z = null,
        [Description("Номинальный диаметр, мм.")] double? diameter = null,
        [Description("Шаг, мм.")] double? pitch = null,
        [Description("Длина резьбы, мм; без неё — на всю грань.")] double? length = null,
        [Description("Левая резьба.")] bool left = false,
        [Description("Имя узла дерева.")] string? name = null,
        CancellationToken ct = default)
    {
        // A point exists only when all three coordinates are given. For example, x=1, y=2 and no z
        // gives a null point, leaving faceIndex as the only selector.
        Point3d? point = x is { } px && y is { } py && z is { } pz ? new Point3d(px, py, pz) : null;
        // The optional diameter, pitch and length stay null when omitted. The service fills them
        // in; per the tool description, it picks them from the face diameter and thread tables.
        var request = new ThreadRequest(diameter, pitch, length, left);
        return services.EditAsync(new GeometryUnchanged("резьба"),
            async () => (await services.Threads.ThreadAsync(faceIndex, point, request, name, ct)).Describe(), ct);
    }

    /// <summary>Серия отверстий под проверкой «вырез убрал материал»: хендлы и отчёт о связях.</summary>
    private Task<string> Drill(Func<FeatureLinkReport, Task<IReadOnlyList<string>>> drill, CancellationToken ct) =>
        services.EditAsync(new VolumeRemoval(), async () =>
        {
            // A new report is made for each call and handed to the hole service through the
            // delegate, so notes never carry over between series.
            var report = new FeatureLinkReport();
            // The delegate does the parsing and the hole creation, and returns one handle per
            // created feature.
            var handles = await drill(report);
            // An empty report becomes null instead of an empty string.
            return ToolText.Json(new { handles, report = report.Text.Length > 0 ? report.Text : null });
        }, ct);
}
