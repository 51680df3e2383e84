/*
 * Exposes read-only model and drawing tools, each parsing its arguments, awaiting calls on the
 * shared services object and returning either rendered text or JSON through ToolText.Json. The
 * face and edge tools fold their criteria into a filter object and pass it as null when it is
 * empty. When a list is longer than its limit, its details are hidden and a hint from Narrow is
 * added. All three measurement tools go through MeasureAsync, which parses both targets and runs
 * one measurement, so they differ only in how they render the same result.
 */
using System.ComponentModel;
using System.Text.Json.Nodes;
using Kompas.Mcp.Core.Appearance;
using Kompas.Mcp.Core.Query;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Осмотр и измерения модели и чертежа (src/Query): только чтение.</summary>
[McpServerToolType]
public sealed class QueryTools(KompasServices services)
{
    /// <summary>
    /// One description string shared by every component parameter, so all tools describe it with
    /// the same wording.
    /// </summary>
    private const string ComponentHelp =
        "Индекс компонента сборки из describe_model(sections=components); без него — вершинная деталь.";

    /// <summary>
    /// Builds the model passport for the requested sections, then reads selection and appearance
    /// separately, only when their flags are set, and adds them after the inspection output in both
    /// the JSON and the text modes.
    /// </summary>
    [McpServerTool(Name = "describe_model", ReadOnly = true), Description("Паспорт активной детали или сборки по разделам sections: box (габарит), mass (МЦХ и моменты инерции), bodies (тела), topology (типы граней и рёбер), tree (дерево построения), variables (переменные), errors (ошибки построения), components и mates (сборка), embodiments (исполнения), selection (выделенное человеком), appearance (цвет и отделка); all — все, кроме selection и appearance. С component — паспорт одного компонента сборки. json=true — тот же ответ в JSON (форма kompas_query).")]
    public async Task<string> DescribeModel(
        [Description("Разделы через запятую: box, mass, bodies, topology, tree, variables, errors, components, mates, embodiments, selection, appearance или all (по умолчанию).")] string? sections = null,
        [Description(ComponentHelp)] int? component = null,
        [Description("Ответ в JSON вместо текста.")] bool json = false,
        CancellationToken ct = default)
    {
        // The comma list becomes a flags value; a null argument is left to ParseSections, which
        // the parameter description says means all sections.
        var wanted = InspectionText.ParseSections(sections);
        var model = await services.Inspection.DescribeModelAsync(wanted, component, ct);
        // Selection and appearance stay null when not requested, and the null checks below rely on
        // that to skip their parts of the output.
        var selection = wanted.HasFlag(InspectionText.ModelSections.Selection) ? await services.Selection.ReadAsync(ct) : null;
        var appearance = wanted.HasFlag(InspectionText.ModelSections.Appearance) ? await services.Appearance.ReadAsync(ct) : null;
        if (json)
        {
            // The inspection JSON object is extended in place with extra keys.
            var root = InspectionJson.Model(model, wanted);
            if (selection is not null) root["selection"] = InspectionJson.Selection(selection);
            // Appearance is serialized with ToolText.Json and parsed back into a JsonNode, so it
            // follows the same camelCase and null-skipping options as the rest of the response
            // before it is attached.
            if (appearance is not null) root["appearance"] = JsonNode.Parse(ToolText.Json(appearance));
            return ToolText.Json(root);
        }
        // In text mode, each extra block is joined on a new line after the rendered sections,
        // selection first, then appearance.
        var text = InspectionText.Render(model, wanted);
        if (selection is not null) text += "\n" + InspectionText.RenderSelection(selection);
        if (appearance is not null) text += "\n" + AppearanceText.RenderModel(appearance);
        return text;
    }

    /// <summary>
    /// Components are awaited first and mates second, then both lists go into one anonymous object
    /// serialized with the keys components and mates.
    /// </summary>
    [McpServerTool(Name = "list_components", ReadOnly = true), Description("Компоненты верхнего уровня активной сборки (индекс, наименование, обозначение, файл, размер, положение и углы поворота, фиксация) и её сопряжения.")]
    public async Task<string> ListComponents(CancellationToken ct = default) =>
        ToolText.Json(new
        {
            components = await services.Query.ListComponentsAsync(ct),
            mates = await services.Query.ListMatesAsync(ct),
        });

    [McpServerTool(Name = "list_faces", ReadOnly = true), Description("Грани активной детали (или компонента сборки) с отбором: тип, наименьшая площадь, нормаль в пределах допуска, центр внутри параллелепипеда minX…maxZ. Индекс грани — адрес для measure, describe_face, move_face и др. Нормаль, центр, точка на грани, ось и радиус — у небольшого списка (до geometryLimit граней).")]
    public async Task<string> ListFaces(
        [Description("Тип грани: plane, cylinder, cone, sphere, torus, nurbs, other.")] string? type = null,
        [Description("Наименьшая площадь, мм².")] double? minArea = null,
        [Description("Направление нормали: ось со знаком (X, -Z …) или три числа через запятую («0,0,-1»).")] string? normal = null,
        [Description("Допуск угла к нормали, градусы (по умолчанию 15).")] double normalTolerance = 15,
        [Description("Центр грани: нижняя граница X, мм.")] double? minX = null,
        [Description("Центр грани: верхняя граница X, мм.")] double? maxX = null,
        [Description("Центр грани: нижняя граница Y, мм.")] double? minY = null,
        [Description("Центр грани: верхняя граница Y, мм.")] double? maxY = null,
        [Description("Центр грани: нижняя граница Z, мм.")] double? minZ = null,
        [Description("Центр грани: верхняя граница Z, мм.")] double? maxZ = null,
        [Description(ComponentHelp)] int? component = null,
        [Description("До скольких граней в ответе показывать их геометрию.")] int geometryLimit = 60,
        CancellationToken ct = default)
    {
        // The normal is parsed only when given, so FaceNormals.Parse never receives null;
        // normalTolerance is always set, with 15 degrees by default.
        var filter = new FaceFilter
        {
            Type = type, MinArea = minArea, Normal = normal is null ? null : FaceNormals.Parse(normal),
            NormalTolerance = normalTolerance,
            MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY, MinZ = minZ, MaxZ = maxZ,
        };
        // An empty filter is passed as null rather than as an object with no criteria.
        var faces = await services.Query.ListFacesAsync(filter.IsEmpty ? null : filter, geometryLimit, component, ct);
        // Details are shown only when the count fits the limit. With the default limit of 60, 60
        // faces are shown in full, while 61 come back without geometry and with the hint "Граней
        // 61 — подробности не показаны; сузьте отбор (...)".
        var shown = faces.Count <= geometryLimit;
        // The hint is null when the details are shown, and ToolText omits null values, so the key
        // then drops out of the JSON.
        return ToolText.Json(InspectionJson.Faces(faces, shown,
            shown ? null : Narrow(faces.Count, "граней", "type, normal, minArea, minX…maxZ")));
    }

    /// <summary>
    /// Follows the same pattern as list_faces, with verticesLimit deciding whether edge ends and
    /// convexity are shown.
    /// </summary>
    [McpServerTool(Name = "list_edges", ReadOnly = true), Description("Рёбра активной детали (или компонента сборки) с отбором: тип, выпуклость, оба конца внутри параллелепипеда minX…maxZ, принадлежность грани faceIndex. Концы, выпуклость и угол между гранями — у небольшого списка (до verticesLimit рёбер).")]
    public async Task<string> ListEdges(
        [Description("Тип ребра: line, circle, arc, ellipse_arc, ellipse, nurbs, other.")] string? type = null,
        [Description("Выпуклость: convex, concave, smooth.")] string? convexity = null,
        [Description("Только рёбра грани с этим индексом (из list_faces).")] int? faceIndex = null,
        [Description("Концы ребра: нижняя граница X, мм.")] double? minX = null,
        [Description("Концы ребра: верхняя граница X, мм.")] double? maxX = null,
        [Description("Концы ребра: нижняя граница Y, мм.")] double? minY = null,
        [Description("Концы ребра: верхняя граница Y, мм.")] double? maxY = null,
        [Description("Концы ребра: нижняя граница Z, мм.")] double? minZ = null,
        [Description("Концы ребра: верхняя граница Z, мм.")] double? maxZ = null,
        [Description(ComponentHelp)] int? component = null,
        [Description("До скольких рёбер в ответе показывать концы и выпуклость.")] int verticesLimit = 60,
        CancellationToken ct = default)
    {
        // Unlike the face filter, every value is copied as given, with no parsing.
        var filter = new EdgeFilter
        {
            Type = type, Convexity = convexity, FaceIndex = faceIndex,
            MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY, MinZ = minZ, MaxZ = maxZ,
        };
        // As with faces, an empty filter goes to the service as null.
        var edges = await services.Query.ListEdgesAsync(filter.IsEmpty ? null : filter, verticesLimit, component, ct);
        // The check is the same as for faces: with the default limit, 61 edges return the hint
        // "Рёбер 61 — …" and no details.
        var shown = edges.Count <= verticesLimit;
        return ToolText.Json(InspectionJson.Edges(edges, shown,
            shown ? null : Narrow(edges.Count, "рёбер", "type, convexity, faceIndex, minX…maxZ")));
    }

    [McpServerTool(Name = "describe_face", ReadOnly = true), Description("Одна грань по индексу из list_faces: тип, площадь, нормаль, центр, точка на грани, радиус и ось, число рёбер.")]
    public async Task<string> DescribeFace(
        [Description("Индекс грани из list_faces.")] int index,
        [Description(ComponentHelp)] int? component = null,
        CancellationToken ct = default)
    {
        var face = await services.Inspection.DescribeFaceAsync(index, component, ct);
        // One response carries a readable summary line followed by the same face as JSON.
        return InspectionText.FaceSummary(face) + "\n" + ToolText.Json(InspectionJson.Face(face));
    }

    [McpServerTool(Name = "describe_edge", ReadOnly = true), Description("Одно ребро по индексу из list_edges: тип, длина, типы смежных граней, концы; у окружности и дуги — радиус, центр и ось.")]
    public async Task<string> DescribeEdge(
        [Description("Индекс ребра из list_edges.")] int index,
        [Description(ComponentHelp)] int? component = null,
        CancellationToken ct = default)
    {
        var edge = await services.Inspection.DescribeEdgeAsync(index, component, ct);
        // The circular part is appended directly to the summary with no separator; the JSON of the
        // same edge then follows on a new line.
        return InspectionText.EdgeSummary(edge) + InspectionText.EdgeCircular(edge) + "\n" + ToolText.Json(InspectionJson.Edge(edge));
    }

    /// <summary>
    /// Returns the shared measurement as text rendered from both targets and the result.
    /// </summary>
    [McpServerTool(Name = "measure", ReadOnly = true), Description("Измерить взаимное положение двух объектов модели: минимальное расстояние с ближайшими точками, а где измеритель умеет — максимальное и нормальное расстояния, угол, взаимное положение, точка контакта. Объект — face, edge, vertex (по индексу из list_faces/list_edges), body (по индексу из describe_model(sections=bodies)) или вспомогательный объект СК (plane_xy, plane_xz, plane_yz, axis_x, axis_y, axis_z, origin); грань и тело можно указать точкой x, y, z на грани; componentIndex — объект компонента сборки.")]
    public async Task<string> Measure(
        [Description("Первый объект: face, edge, vertex, body или вспомогательный объект СК.")] string kind1,
        [Description("Второй объект: face, edge, vertex, body или вспомогательный объект СК.")] string kind2,
        [Description("Индекс первого объекта.")] int? index1 = null,
        [Description("Точка на первом объекте: X, мм.")] double? x1 = null,
        [Description("Точка на первом объекте: Y, мм.")] double? y1 = null,
        [Description("Точка на первом объекте: Z, мм.")] double? z1 = null,
        [Description("Компонент сборки первого объекта.")] int? componentIndex1 = null,
        [Description("Индекс второго объекта.")] int? index2 = null,
        [Description("Точка на втором объекте: X, мм.")] double? x2 = null,
        [Description("Точка на втором объекте: Y, мм.")] double? y2 = null,
        [Description("Точка на втором объекте: Z, мм.")] double? z2 = null,
        [Description("Компонент сборки второго объекта.")] int? componentIndex2 = null,
        CancellationToken ct = default)
    {
        // Parsing both targets and measuring them happen in MeasureAsync; this tool only chooses
        // the text rendering.
        var (t1, t2, m) = await MeasureAsync(kind1, index1, x1, y1, z1, componentIndex1, kind2, index2, x2, y2, z2, componentIndex2, ct);
        return MeasureText.Render(t1, t2, m);
    }

    /// <summary>
    /// Runs the same measurement as measure and labels each object in the JSON with its target's
    /// Describe() text.
    /// </summary>
    [McpServerTool(Name = "measure_distance", ReadOnly = true), Description("То же измерение, что measure, ответом в JSON: minDistance с точками, maxDistance, normalDistance, angle, relation, contactPoint, notes.")]
    public async Task<string> MeasureDistance(
        [Description("Первый объект: face, edge, vertex, body или вспомогательный объект СК.")] string kind1,
        [Description("Второй объект: face, edge, vertex, body или вспомогательный объект СК.")] string kind2,
        [Description("Индекс первого объекта.")] int? index1 = null,
        [Description("Точка на первом объекте: X, мм.")] double? x1 = null,
        [Description("Точка на первом объекте: Y, мм.")] double? y1 = null,
        [Description("Точка на первом объекте: Z, мм.")] double? z1 = null,
        [Description("Компонент сборки первого объекта.")] int? componentIndex1 = null,
        [Description("Индекс второго объекта.")] int? index2 = null,
        [Description("Точка на втором объекте: X, мм.")] double? x2 = null,
        [Description("Точка на втором объекте: Y, мм.")] double? y2 = null,
        [Description("Точка на втором объекте: Z, мм.")] double? z2 = null,
        [Description("Компонент сборки второго объекта.")] int? componentIndex2 = null,
        CancellationToken ct = default)
    {
        var (t1, t2, m) = await MeasureAsync(kind1, index1, x1, y1, z1, componentIndex1, kind2, index2, x2, y2, z2, componentIndex2, ct);
        return ToolText.Json(InspectionJson.Measurement(m, t1.Describe(), t2.Describe()));
    }

    /// <summary>
    /// Uses the same measurement as measure but keeps only the gap, the contact point and a note.
    /// </summary>
    [McpServerTool(Name = "measure_contact", ReadOnly = true), Description("Касаются ли два объекта модели: точка касания (при нулевом зазоре и совпавших ближайших точках) или зазор, мм. Объекты — как у measure.")]
    public async Task<string> MeasureContactPoint(
        [Description("Первый объект: face, edge, vertex, body или вспомогательный объект СК.")] string kind1,
        [Description("Второй объект: face, edge, vertex, body или вспомогательный объект СК.")] string kind2,
        [Description("Индекс первого объекта.")] int? index1 = null,
        [Description("Точка на первом объекте: X, мм.")] double? x1 = null,
        [Description("Точка на первом объекте: Y, мм.")] double? y1 = null,
        [Description("Точка на первом объекте: Z, мм.")] double? z1 = null,
        [Description("Компонент сборки первого объекта.")] int? componentIndex1 = null,
        [Description("Индекс второго объекта.")] int? index2 = null,
        [Description("Точка на втором объекте: X, мм.")] double? x2 = null,
        [Description("Точка на втором объекте: Y, мм.")] double? y2 = null,
        [Description("Точка на втором объекте: Z, мм.")] double? z2 = null,
        [Description("Компонент сборки второго объекта.")] int? componentIndex2 = null,
        CancellationToken ct = default)
    {
        var (t1, t2, m) = await MeasureAsync(kind1, index1, x1, y1, z1, componentIndex1, kind2, index2, x2, y2, z2, componentIndex2, ct);
        // The gap is the measured minimum distance. The note is set only when that distance is
        // exactly zero, and a null contactPoint or note is left out by ToolText's null-skipping
        // option.
        return ToolText.Json(new
        {
            object1 = t1.Describe(),
            object2 = t2.Describe(),
            gap = m.MinDistance,
            contactPoint = MeasureContact.Point(m),
            note = m.MinDistance == 0 ? MeasureContact.ZeroGapNote : null,
        });
    }

    [McpServerTool(Name = "section_properties", ReadOnly = true), Description("Свойства сечения твёрдых тел активной детали базовой плоскостью со смещением: площадь, центр тяжести, габарит, центральные и главные моменты инерции, угол главных осей, моменты сопротивления, точность. json=true — ответ в JSON.")]
    public async Task<string> SectionProperties(
        [Description("Плоскость: XOY (z = offset), XOZ (y = offset) или YOZ (x = offset).")] string plane,
        [Description("Смещение плоскости вдоль её нормальной оси, мм.")] double offset = 0,
        [Description("Только тело с этим индексом (из describe_model(sections=bodies)); без него — все твёрдые тела.")] int? bodyIndex = null,
        [Description("Ответ в JSON вместо текста.")] bool json = false,
        CancellationToken ct = default)
    {
        // The plane name, the offset and the optional body index are combined by
        // SectionRequest.Parse before the service call, so the service receives one request
        // object.
        var result = await services.Sections.MeasureAsync(SectionRequest.Parse(plane, offset, bodyIndex), ct);
        // The json flag only picks the renderer; both outputs come from the same result.
        return json ? ToolText.Json(InspectionJson.Section(result)) : SectionText.Render(result);
    }

    /// <summary>
    /// Shares one service call with describe_drawing_2d and returns the result's own Describe()
    /// text instead of JSON.
    /// </summary>
    [McpServerTool(Name = "describe_drawing", ReadOnly = true), Description("Состав активного чертежа или фрагмента: виды, число объектов по семействам, габарит, вставки фрагментов; с kind — перечень объектов этого семейства (адрес, текст, якорь или габарит), с viewNumber — один вид.")]
    public async Task<string> DescribeDrawing(
        [Description("Семейство объектов для перечня (line, circle, arc, text, linearDimension, insertion …); без него — только сводка.")] string? kind = null,
        [Description("Номер вида; без него — все виды.")] int? viewNumber = null,
        [Description("Сколько объектов перечислить поимённо.")] int limit = 50,
        CancellationToken ct = default) =>
        (await services.Drawings2d.DescribeActiveAsync(kind, viewNumber, limit, ct)).Describe();

    /// <summary>
    /// Serializes the whole result of the same call that describe_drawing makes, so both tools see
    /// the same data.
    /// </summary>
    [McpServerTool(Name = "describe_drawing_2d", ReadOnly = true), Description("Состав активного чертежа или фрагмента, как describe_drawing, ответом в JSON: тип документа, номера видов, сводка по семействам, вставки фрагментов, объекты, габарит.")]
    public async Task<string> DescribeDrawing2d(
        [Description("Семейство объектов для перечня; без него — только сводка.")] string? kind = null,
        [Description("Номер вида; без него — все виды.")] int? viewNumber = null,
        [Description("Сколько объектов перечислить поимённо.")] int limit = 50,
        CancellationToken ct = default) =>
        ToolText.Json(await services.Drawings2d.DescribeActiveAsync(kind, viewNumber, limit, ct));

    /// <summary>
    /// Selection is returned only as rendered text; describe_model with sections=selection can also
    /// put it into JSON.
    /// </summary>
    [McpServerTool(Name = "get_selection", ReadOnly = true), Description("Что человек выделил в окне активной детали или сборки: грани, рёбра, вершины, тела, эскизы, операции. Только чтение: выделяет сам человек.")]
    public async Task<string> GetSelection(CancellationToken ct = default) =>
        InspectionText.RenderSelection(await services.Selection.ReadAsync(ct));

    /// <summary>
    /// Parses both targets before any service call and returns them with the result, so callers can
    /// describe each object next to the measurement.
    /// </summary>
    private async Task<(MeasureTarget, MeasureTarget, MeasureResult)> MeasureAsync(
        string kind1, int? index1, double? x1, double? y1, double? z1, int? componentIndex1,
        string kind2, int? index2, double? x2, double? y2, double? z2, int? componentIndex2, CancellationToken ct)
    {
        // The strings "1" and "2" are the only arguments that tell the two parses apart.
        var t1 = MeasureTarget.Parse(kind1, index1, x1, y1, z1, "1", componentIndex1);
        var t2 = MeasureTarget.Parse(kind2, index2, x2, y2, z2, "2", componentIndex2);
        return (t1, t2, await services.Inspection.MeasureAsync(t1, t2, ct));
    }

    /// <summary>Подсказка к длинному списку: подробности не показаны — сузить отбор.</summary>
    private static string Narrow(int count, string what, string filters) =>
        $"{what[..1].ToUpperInvariant()}{what[1..]} {count} — подробности не показаны; сузьте отбор ({filters}).";
}
