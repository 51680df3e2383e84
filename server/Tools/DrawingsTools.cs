/*
 * Exposes MCP tools that build and read drawings in the active КОМПАС document: associative views
 * and sections, sheet formats, the title block, dimensions, annotations, roughness, technical
 * requirements and raster export. Each tool parses its string options with a small Parse helper
 * (ViewProjections, SectionKinds, PaperFormats, DimensionOrientations, RoughSignTypes and others)
 * and then calls one DrawingService method from KompasServices. Results are returned as JSON
 * through ToolText.Json, through the result's own Describe, through the private Annotation helper,
 * or as the service's own string. Views are placed in sheet millimetres, and objects on a view use
 * the view's own coordinate system.
 */
using System.ComponentModel;
using Kompas.Mcp.Core.Drawings;
using Kompas.Mcp.Core.Vision;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Чертежи КОМПАС (src/Drawings): виды, разрезы, листы, основная надпись, размеры, обозначения, растр.</summary>
[McpServerToolType]
public sealed class DrawingsTools(KompasServices services)
{
    /// <summary>
    /// Every tool goes through this property, and the class keeps no state of its own.
    /// </summary>
    private DrawingService Drawings => services.Drawings;

    /// <summary>
    /// Used as the viewNumber description in the tools that address objects on a view, so the
    /// meanings of 0 (the sheet's system view) and -1 (the first non-system view) are written in
    /// one place; other numbers go to the service as given.
    /// </summary>
    private const string ViewHelp = "Номер вида: 0 — системный вид листа, -1 — первый несистемный (главный).";

    /// <summary>
    /// projections is converted by ViewProjections.ParseList before the call, while mainOrientation
    /// stays a raw string for the service to interpret. The service takes scale before x and y,
    /// although the tool lists scale after them, so keep that order when editing the call.
    /// </summary>
    [McpServerTool(Name = "drawing_create_standard_views"), Description("Стандартные ассоциативные виды сохранённой детали (.m3d) или сборки (.a3d) на активном чертеже: проекции, ориентация главного вида, масштаб, точка привязки главного вида на листе, невидимые линии.")]
    public async Task<string> CreateStandardViews(
        [Description("Путь к файлу модели (.m3d или .a3d).")] string path,
        [Description("X точки привязки главного вида на листе, мм.")] double x,
        [Description("Y точки привязки главного вида на листе, мм.")] double y,
        [Description("Масштаб видов.")] double scale = 1,
        [Description("Проекции: front, back, top, bottom, left, right, iso (главный вид — всегда); без них — front, top, left.")] string[]? projections = null,
        [Description("Ориентация главного вида: front, back, top, bottom, left, right, iso; без неё — front.")] string? mainOrientation = null,
        [Description("Показать невидимые линии.")] bool hiddenLines = false,
        CancellationToken ct = default) =>
        ToolText.Json(await Drawings.CreateStandardViewsAsync(path, scale, x, y, ViewProjections.ParseList(projections), mainOrientation, hiddenLines, ct));

    /// <summary>
    /// Places a single view from a saved model file. orientation is passed as a raw string, and the
    /// result is formatted by its own Describe rather than as JSON, unlike
    /// drawing_create_standard_views.
    /// </summary>
    [McpServerTool(Name = "drawing_add_view"), Description("Один ассоциативный вид модели в заданной ориентации на активном чертеже.")]
    public async Task<string> AddView(
        [Description("Путь к файлу модели (.m3d или .a3d).")] string path,
        [Description("Ориентация: front, back, top, bottom, left, right, iso.")] string orientation,
        [Description("X вида на листе, мм.")] double x,
        [Description("Y вида на листе, мм.")] double y,
        [Description("Масштаб вида.")] double scale = 1,
        [Description("Показать невидимые линии.")] bool hiddenLines = false,
        CancellationToken ct = default) =>
        (await Drawings.AddViewAsync(path, orientation, x, y, scale, hiddenLines, ct)).Describe();

    /// <summary>
    /// kind and arrowSide are parsed before the call, and everything else is passed unchanged but
    /// reordered: the segment and label first, then the parsed kind, the sheet point, the arrow
    /// side, scale and points. The segment coordinates default to 0, so a call that gives only
    /// points still sends a 0,0–0,0 segment alongside the polyline.
    /// </summary>
    [McpServerTool(Name = "drawing_add_section"), Description("Разрез или сечение: линия разреза (отрезок x1,y1–x2,y2 или ломаная points) на ассоциативном базовом виде, в его локальной СК, и вид-разрез по ней в точке листа x, y.")]
    public async Task<string> AddSection(
        [Description("Номер базового вида (ассоциативного).")] int baseViewNumber,
        [Description("Точка привязки вида-разреза на листе, X, мм.")] double x,
        [Description("Точка привязки вида-разреза на листе, Y, мм.")] double y,
        [Description("Начало линии разреза, X, мм (СК базового вида).")] double x1 = 0,
        [Description("Начало линии разреза, Y, мм.")] double y1 = 0,
        [Description("Конец линии разреза, X, мм.")] double x2 = 0,
        [Description("Конец линии разреза, Y, мм.")] double y2 = 0,
        [Description("Буква обозначения (1–3 символа); без неё — А.")] string label = "",
        [Description("cut (разрез) или section (сечение).")] string kind = "cut",
        [Description("Сторона стрелок: left или right.")] string arrowSide = "left",
        [Description("Масштаб вида-разреза; 0 — как у базового вида.")] double scale = 0,
        [Description("Ломаная линии разреза: x0, y0, x1, y1, … (вместо отрезка).")] double[]? points = null,
        CancellationToken ct = default) =>
        (await Drawings.AddSectionViewAsync(baseViewNumber, x1, y1, x2, y2, label, SectionKinds.Parse(kind), x, y,
            ArrowSides.Parse(arrowSide), scale, points, ct)).Describe();

    /// <summary>
    /// Read-only: maps a model point in millimetres to the coordinate system of the given
    /// associative view.
    /// </summary>
    [McpServerTool(Name = "drawing_project_point", ReadOnly = true), Description("Проекция точки модели на ассоциативный вид: координаты в СК вида, мм.")]
    public async Task<string> ProjectPoint(
        [Description(ViewHelp)] int viewNumber,
        [Description("X точки модели, мм.")] double x,
        [Description("Y точки модели, мм.")] double y,
        [Description("Z точки модели, мм.")] double z,
        CancellationToken ct = default)
    {
        // The service returns only the two view coordinates; the model z has no counterpart in the
        // result.
        var (px, py) = await Drawings.ProjectPointAsync(viewNumber, x, y, z, ct);
        // The reply reuses the names x and y for the projected coordinates, so they replace the
        // model coordinates instead of appearing beside them.
        return ToolText.Json(new { viewNumber, x = px, y = py });
    }

    /// <summary>
    /// Sets an absolute origin on the sheet, unlike drawing_move_object, which shifts by an offset.
    /// The service's message is returned unchanged, so no await is needed.
    /// </summary>
    [McpServerTool(Name = "drawing_move_view"), Description("Переставить вид: новое начало его СК на листе, мм.")]
    public Task<string> MoveView(
        [Description("Номер вида (не 0).")] int viewNumber,
        [Description("Новая X вида на листе, мм.")] double x,
        [Description("Новая Y вида на листе, мм.")] double y,
        CancellationToken ct = default) =>
        Drawings.MoveViewAsync(viewNumber, x, y, ct);

    /// <summary>
    /// target is trimmed and lower-cased, so " View " and "OBJECT" both match; any other value
    /// throws ArgumentException that names view and object. kind and index are used only for
    /// object, and a null kind reaches DeleteObjectAsync as an empty string.
    /// </summary>
    [McpServerTool(Name = "drawing_delete", Destructive = true), Description("Удалить вид (target=view; у разреза — и его линию разреза) или объект вида по типу и номеру (target=object, kind, index) — спрашивает подтверждение.")]
    public Task<string> Delete(
        [Description("view или object.")] string target,
        [Description("Номер вида.")] int viewNumber,
        [Description("Тип объекта (target=object): linearDimension, rough, text, leader, cutLine, line, … — как в read_drawing.")] string? kind = null,
        [Description("Номер объекта этого типа на виде, с 0 (target=object).")] int index = 0,
        CancellationToken ct = default) => target.Trim().ToLowerInvariant() switch
        {
            "view" => Drawings.DeleteViewAsync(viewNumber, ct),
            "object" => Drawings.DeleteObjectAsync(viewNumber, kind ?? "", index, ct),
            _ => throw new ArgumentException($"Неизвестная цель удаления '{target}'. Допустимо: view | object.", nameof(target)),
        };

    /// <summary>
    /// dx and dy are relative shifts in the view's coordinate system. The object is picked by kind
    /// and by its zero-based index among objects of that kind, so kind=text with index=2 is the
    /// third text on the view.
    /// </summary>
    [McpServerTool(Name = "drawing_move_object"), Description("Сдвинуть объект вида (по типу и номеру) на dx, dy в СК вида, мм.")]
    public Task<string> MoveObject(
        [Description(ViewHelp)] int viewNumber,
        [Description("Тип объекта: linearDimension, rough, text, leader, axis, cutLine, line, …")] string kind,
        [Description("Номер объекта этого типа на виде, с 0.")] int index,
        [Description("Сдвиг по X, мм.")] double dx,
        [Description("Сдвиг по Y, мм.")] double dy,
        CancellationToken ct = default) =>
        Drawings.MoveObjectAsync(viewNumber, kind, index, dx, dy, ct);

    /// <summary>
    /// PaperFormats.Parse converts the format. width and height default to 0 and are passed for
    /// A0–A5 as well, although the descriptions apply them only to user; sheetNumber counts from 1.
    /// </summary>
    [McpServerTool(Name = "drawing_sheet_format"), Description("Формат листа оформления: A0–A5 (альбомный или книжный) или user с шириной и высотой.")]
    public async Task<string> SheetFormat(
        [Description("A0, A1, A2, A3, A4, A5 или user.")] string format,
        [Description("Альбомная ориентация (для A0–A5).")] bool landscape = false,
        [Description("Ширина листа, мм (только для user).")] double width = 0,
        [Description("Высота листа, мм (только для user).")] double height = 0,
        [Description("Номер листа оформления, с 1.")] int sheetNumber = 1,
        CancellationToken ct = default) =>
        ToolText.Json(await Drawings.SetSheetFormatAsync(PaperFormats.Parse(format), landscape, width, height, sheetNumber, ct));

    /// <summary>
    /// Takes the same format inputs as drawing_sheet_format but no sheet number, and returns
    /// AddSheetAsync's result as JSON.
    /// </summary>
    [McpServerTool(Name = "drawing_add_sheet"), Description("Добавить лист оформления заданного формата.")]
    public async Task<string> AddSheet(
        [Description("A0, A1, A2, A3, A4, A5 или user.")] string format,
        [Description("Альбомная ориентация (для A0–A5).")] bool landscape = false,
        [Description("Ширина листа, мм (только для user).")] double width = 0,
        [Description("Высота листа, мм (только для user).")] double height = 0,
        CancellationToken ct = default) =>
        ToolText.Json(await Drawings.AddSheetAsync(PaperFormats.Parse(format), landscape, width, height, ct));

    /// <summary>
    /// Every field is optional. The sheet parameter, which selects the design sheet to fill, is
    /// separate from sheetNumber, which is the text written into the «лист» field.
    /// </summary>
    [McpServerTool(Name = "drawing_fill_title_block"), Description("Заполнить основную надпись листа: заданные графы записываются и читаются обратно (accepted — принято ли значение).")]
    public async Task<string> FillTitleBlock(
        [Description("Обозначение.")] string? designation = null,
        [Description("Наименование.")] string? name = null,
        [Description("Материал.")] string? material = null,
        [Description("Масса.")] string? mass = null,
        [Description("Масштаб.")] string? scale = null,
        [Description("Графа «лист».")] string? sheetNumber = null,
        [Description("Графа «листов».")] string? sheetsTotal = null,
        [Description("Организация.")] string? company = null,
        [Description("Литера.")] string? letter = null,
        [Description("Разработал.")] string? developer = null,
        [Description("Проверил.")] string? checker = null,
        [Description("Нормоконтроль.")] string? inspector = null,
        [Description("Утвердил.")] string? approver = null,
        [Description("Номер листа оформления, с 1.")] int sheet = 1,
        CancellationToken ct = default)
    {
        // All thirteen field–value pairs are handed to StampFields.Collect, null values included;
        // per the tool description, only the given fields are written and each is read back with
        // an accepted flag.
        var fields = StampFields.Collect(
            (StampField.Designation, designation), (StampField.Name, name), (StampField.Material, material),
            (StampField.Mass, mass), (StampField.Scale, scale), (StampField.SheetNumber, sheetNumber),
            (StampField.SheetsTotal, sheetsTotal), (StampField.Company, company), (StampField.Letter, letter),
            (StampField.Developer, developer), (StampField.Checker, checker), (StampField.Inspector, inspector),
            (StampField.Approver, approver));
        // The collected fields and the target sheet go to FillStampAsync, and its read-back result
        // is serialized as JSON.
        return ToolText.Json(await Drawings.FillStampAsync(fields, sheet, ct));
    }

    /// <summary>
    /// The six coordinates are in the view's coordinate system. DimensionTextOptions.Parse folds
    /// tolerance, prefix, suffix and textOverride into one value; the diametral, radial and angular
    /// tools use the same helper.
    /// </summary>
    [McpServerTool(Name = "drawing_add_linear_dimension"), Description("Линейный размер на виде: выносные точки x1,y1 и x2,y2, точка размерной линии x3,y3 (СК вида, мм); допуск, приставка, суффикс, замена текста.")]
    public async Task<string> AddLinearDimension(
        double x1, double y1, double x2, double y2, double x3, double y3,
        [Description("horizontal, vertical или parallel.")] string orientation,
        [Description(ViewHelp)] int viewNumber = DrawingService.MainViewNumber,
        [Description("Допуск: H7, H7/h6, ±0.1, +0.2/-0.1.")] string? tolerance = null,
        [Description("Приставка текста размера.")] string? prefix = null,
        [Description("Суффикс текста размера.")] string? suffix = null,
        [Description("Текст вместо номинала.")] string? textOverride = null,
        CancellationToken ct = default) =>
        ToolText.Json(await Drawings.AddLinearDimensionAsync(viewNumber, x1, y1, x2, y2, x3, y3,
            DimensionOrientations.Parse(orientation), DimensionTextOptions.Parse(tolerance, prefix, suffix, textOverride), ct));

    /// <summary>
    /// The dimension can be free (center and radius only), matched by associate=true against a
    /// circle or arc with that center and radius within 1 mm, or tied to an object given by
    /// objectKind and objectIndex. CircularObjectMatch.ParseAddressInput turns that pair into the
    /// argument passed just before ct, and the default index of -1 is described as not set.
    /// </summary>
    [McpServerTool(Name = "drawing_add_diametral_dimension"), Description("Диаметральный размер: свободный (центр xc,yc и радиус) или привязанный к окружности/дуге вида (associate — найти по центру и радиусу; objectKind+objectIndex — по адресу).")]
    public async Task<string> AddDiametralDimension(
        [Description(ViewHelp)] int viewNumber = DrawingService.MainViewNumber,
        [Description("X центра, мм (СК вида).")] double xc = 0,
        [Description("Y центра, мм (СК вида).")] double yc = 0,
        [Description("Радиус, мм.")] double radius = 0,
        [Description("Привязать к окружности/дуге вида с этим центром и радиусом (допуск 1 мм).")] bool associate = false,
        [Description("Тип базового объекта: circle или arc (вместе с objectIndex).")] string? objectKind = null,
        [Description("Номер базового объекта своего типа, с 0; -1 — не задан.")] int objectIndex = -1,
        [Description("Допуск: H7, H7/h6, ±0.1, +0.2/-0.1.")] string? tolerance = null,
        [Description("Приставка текста размера.")] string? prefix = null,
        [Description("Суффикс текста размера.")] string? suffix = null,
        [Description("Текст вместо номинала.")] string? textOverride = null,
        CancellationToken ct = default) =>
        ToolText.Json(await Drawings.AddDiametralDimensionAsync(viewNumber, xc, yc, radius, associate,
            DimensionTextOptions.Parse(tolerance, prefix, suffix, textOverride), CircularObjectMatch.ParseAddressInput(objectKind, objectIndex), ct));

    /// <summary>
    /// Same parameters and parsing as drawing_add_diametral_dimension; only the service method
    /// differs, so a change to one signature usually belongs in the other as well.
    /// </summary>
    [McpServerTool(Name = "drawing_add_radial_dimension"), Description("Радиальный размер: свободный (центр xc,yc и радиус) или привязанный к окружности/дуге вида (associate — найти по центру и радиусу; objectKind+objectIndex — по адресу).")]
    public async Task<string> AddRadialDimension(
        [Description(ViewHelp)] int viewNumber = DrawingService.MainViewNumber,
        [Description("X центра, мм (СК вида).")] double xc = 0,
        [Description("Y центра, мм (СК вида).")] double yc = 0,
        [Description("Радиус, мм.")] double radius = 0,
        [Description("Привязать к окружности/дуге вида с этим центром и радиусом (допуск 1 мм).")] bool associate = false,
        [Description("Тип базового объекта: circle или arc (вместе с objectIndex).")] string? objectKind = null,
        [Description("Номер базового объекта своего типа, с 0; -1 — не задан.")] int objectIndex = -1,
        [Description("Допуск: H7, H7/h6, ±0.1, +0.2/-0.1.")] string? tolerance = null,
        [Description("Приставка текста размера.")] string? prefix = null,
        [Description("Суффикс текста размера.")] string? suffix = null,
        [Description("Текст вместо номинала.")] string? textOverride = null,
        CancellationToken ct = default) =>
        ToolText.Json(await Drawings.AddRadialDimensionAsync(viewNumber, xc, yc, radius, associate,
            DimensionTextOptions.Parse(tolerance, prefix, suffix, textOverride), CircularObjectMatch.ParseAddressInput(objectKind, objectIndex), ct));

    /// <summary>
    /// The vertex xc,yc comes first, then the points on both sides and the arc position, in the
    /// same order in the signature and in the service call. angleType defaults to min and is parsed
    /// by AngleDimensionTypes.Parse.
    /// </summary>
    [McpServerTool(Name = "drawing_add_angular_dimension"), Description("Угловой размер: вершина xc,yc, точки на сторонах x1,y1 и x2,y2, положение дуги x3,y3 (СК вида, мм).")]
    public async Task<string> AddAngularDimension(
        double xc, double yc, double x1, double y1, double x2, double y2, double x3, double y3,
        [Description(ViewHelp)] int viewNumber = DrawingService.MainViewNumber,
        [Description("min (острый), max (тупой) или more (больше 180°).")] string angleType = "min",
        [Description("Допуск: ±0.5, +1/-0.5.")] string? tolerance = null,
        [Description("Приставка текста размера.")] string? prefix = null,
        [Description("Суффикс текста размера.")] string? suffix = null,
        [Description("Текст вместо номинала.")] string? textOverride = null,
        CancellationToken ct = default) =>
        ToolText.Json(await Drawings.AddAngularDimensionAsync(viewNumber, xc, yc, x1, y1, x2, y2, x3, y3,
            AngleDimensionTypes.Parse(angleType), DimensionTextOptions.Parse(tolerance, prefix, suffix, textOverride), ct));

    /// <summary>
    /// signType is parsed before the call, and value is passed as is; an empty value, the default,
    /// is described as a sign without a value. The result goes through Annotation, like text,
    /// leader and axis.
    /// </summary>
    [McpServerTool(Name = "drawing_add_rough"), Description("Знак шероховатости на виде: точка полки, значение, тип знака, угол.")]
    public async Task<string> AddRough(
        [Description("X полки, мм (СК вида).")] double x,
        [Description("Y полки, мм (СК вида).")] double y,
        [Description("Значение (Ra 3.2); пусто — знак без значения.")] string value = "",
        [Description("none (без указания вида обработки), delete (с удалением материала) или without (без удаления).")] string signType = "none",
        [Description("Угол наклона, градусы.")] double angle = 0,
        [Description(ViewHelp)] int viewNumber = DrawingService.MainViewNumber,
        CancellationToken ct = default) =>
        Annotation(await Drawings.AddRoughAsync(viewNumber, x, y, value, RoughSignTypes.Parse(signType), angle, ct));

    /// <summary>
    /// Without a viewNumber the text goes to DrawingService.MainViewNumber; the angle is in
    /// degrees.
    /// </summary>
    [McpServerTool(Name = "drawing_add_text"), Description("Надпись на виде в точке x, y (СК вида, мм).")]
    public async Task<string> AddText(
        [Description("X точки привязки, мм.")] double x,
        [Description("Y точки привязки, мм.")] double y,
        [Description("Текст надписи.")] string text,
        [Description("Угол поворота, градусы.")] double angle = 0,
        [Description(ViewHelp)] int viewNumber = DrawingService.MainViewNumber,
        CancellationToken ct = default) =>
        Annotation(await Drawings.AddTextAsync(viewNumber, x, y, text, angle, ct));

    /// <summary>
    /// x, y is the arrow tip and textX, textY the shelf point, both in view coordinates;
    /// ShelfDirections.Parse converts the direction, which defaults to auto.
    /// </summary>
    [McpServerTool(Name = "drawing_add_leader"), Description("Выноска: остриё x, y, полка textX, textY с текстом, направление полки.")]
    public async Task<string> AddLeader(
        [Description("Остриё, X, мм (СК вида).")] double x,
        [Description("Остриё, Y, мм.")] double y,
        [Description("Полка, X, мм.")] double textX,
        [Description("Полка, Y, мм.")] double textY,
        [Description("Текст на полке.")] string text,
        [Description("Направление полки: auto, right, left, up, down.")] string shelfDirection = "auto",
        [Description(ViewHelp)] int viewNumber = DrawingService.MainViewNumber,
        CancellationToken ct = default) =>
        Annotation(await Drawings.AddLeaderAsync(viewNumber, x, y, textX, textY, text, ShelfDirections.Parse(shelfDirection), ct));

    /// <summary>
    /// AxisKinds.Parse picks axis or center. For center, x1, y1 is the crosshair center, and size 0
    /// means automatic length; for axis, x2, y2 is the second point. x1, y1, x2, y2, angle and size
    /// are passed in both cases.
    /// </summary>
    [McpServerTool(Name = "drawing_add_axis"), Description("Осевая линия через x1,y1–x2,y2 (kind=axis) или центровая крестовина в x1,y1 (kind=center) с углом и длиной полуосей.")]
    public async Task<string> AddAxis(
        [Description("Первая точка (центр крестовины), X, мм.")] double x1,
        [Description("Первая точка (центр крестовины), Y, мм.")] double y1,
        [Description("axis (осевая) или center (центровая).")] string kind = "axis",
        [Description("Вторая точка осевой, X, мм.")] double x2 = 0,
        [Description("Вторая точка осевой, Y, мм.")] double y2 = 0,
        [Description("Угол поворота крестовины, градусы.")] double angle = 0,
        [Description("Длина полуосей крестовины, мм; 0 — автоматически.")] double size = 0,
        [Description(ViewHelp)] int viewNumber = DrawingService.MainViewNumber,
        CancellationToken ct = default) =>
        Annotation(await Drawings.AddAxisAsync(viewNumber, AxisKinds.Parse(kind), x1, y1, x2, y2, angle, size, ct));

    /// <summary>
    /// Applies to the whole drawing, so there is no viewNumber; the service's text is returned
    /// unchanged.
    /// </summary>
    [McpServerTool(Name = "drawing_unspecified_rough"), Description("Неуказанная шероховатость чертежа (знак в правом верхнем углу).")]
    public Task<string> UnspecifiedRough(
        [Description("Значение шероховатости.")] string value,
        [Description("none, delete или without.")] string signType = "none",
        [Description("Добавить знак в скобках.")] bool addSign = false,
        CancellationToken ct = default) =>
        Drawings.SetUnspecifiedRoughAsync(value, RoughSignTypes.Parse(signType), addSign, ct);

    /// <summary>
    /// The reply embeds the number returned by SetTechnicalRequirementsAsync, which the description
    /// calls the count of lines written; each line of the text is one item.
    /// </summary>
    [McpServerTool(Name = "drawing_set_requirements"), Description("Технические требования чертежа: текст целиком заменяет прежний, строка — пункт.")]
    public async Task<string> SetRequirements(
        [Description("Текст технических требований.")] string text,
        CancellationToken ct = default) =>
        $"Технические требования записаны: строк {await Drawings.SetTechnicalRequirementsAsync(text, ct)}.";

    /// <summary>
    /// Read-only; each section is fetched only when it is requested.
    /// </summary>
    [McpServerTool(Name = "read_drawing", ReadOnly = true), Description("Прочитать активный чертёж по разделам sections: objects (число размеров, знаков, надписей, выносок на виде), view (сведения о виде), title_block (основная надпись), requirements (технические требования); all — все.")]
    public async Task<string> Read(
        [Description("Разделы через запятую: objects, view, title_block, requirements, all; пусто — objects.")] string sections = "",
        [Description(ViewHelp)] int viewNumber = DrawingService.MainViewNumber,
        [Description("Номер листа оформления для title_block, с 1.")] int sheetNumber = 1,
        CancellationToken ct = default)
    {
        // DrawingSections.Parse turns the comma-separated list into a set; per the parameter
        // description, an empty string means objects alone and all means every section.
        var wanted = DrawingSections.Parse(sections);
        // parts holds the text blocks of the reply: the view description as plain text first, then
        // at most one JSON block for the other sections.
        var parts = new List<string>();
        // The view section uses the view info's own Describe, so it never becomes part of the JSON
        // object.
        if (wanted.Contains(DrawingSections.View))
            parts.Add((await Drawings.GetViewInfoAsync(viewNumber, ct)).Describe());
        // The requested JSON sections share this dictionary and come out as one object with the
        // keys objects, titleBlock and requirements.
        var data = new Dictionary<string, object>();
        // The seven counts are separate service calls, awaited one after another for the same
        // view; axes, cut lines and plain lines are not counted here.
        if (wanted.Contains(DrawingSections.Objects))
            data["objects"] = new
            {
                viewNumber,
                linearDimensions = await Drawings.GetViewLineDimensionCountAsync(viewNumber, ct),
                diametralDimensions = await Drawings.GetViewDiametralDimensionCountAsync(viewNumber, ct),
                radialDimensions = await Drawings.GetViewRadialDimensionCountAsync(viewNumber, ct),
                angularDimensions = await Drawings.GetViewAngularDimensionCountAsync(viewNumber, ct),
                roughs = await Drawings.GetViewRoughCountAsync(viewNumber, ct),
                texts = await Drawings.GetViewTextCountAsync(viewNumber, ct),
                leaders = await Drawings.GetViewLeaderCountAsync(viewNumber, ct),
            };
        // title_block reads from sheetNumber, not from viewNumber.
        if (wanted.Contains(DrawingSections.TitleBlock))
            data["titleBlock"] = await Drawings.ReadStampAsync(sheetNumber, ct);
        if (wanted.Contains(DrawingSections.Requirements))
        {
            var text = await Drawings.ReadTechnicalRequirementsAsync(ct);
            // Requirements are returned twice: as the raw text and as a summary built from it by
            // TechnicalRequirementsText.Describe.
            data["requirements"] = new { text, summary = TechnicalRequirementsText.Describe(text) };
        }
        // When data stays empty no JSON is appended, so asking only for view returns just its
        // description.
        if (data.Count > 0)
            parts.Add(ToolText.Json(data));
        // Blocks are separated by a newline; with no blocks at all the reply is an empty string.
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Returns two MCP content blocks instead of a string, so the client receives the rendered
    /// drawing alongside a text summary.
    /// </summary>
    [McpServerTool(Name = "drawing_export_image"), Description("Вывести активный чертёж в растровый файл (png, bmp, gif, jpg, tif, tga) и вернуть картинку.")]
    public async Task<IEnumerable<ContentBlock>> ExportImage(
        [Description("Путь к файлу изображения (каталог создаётся).")] string path,
        [Description("Формат: png, bmp, gif, jpg, tif, tga.")] string format = "png",
        [Description("Разрешение, точек на дюйм; 0 — экранное.")] int resolution = 0,
        [Description("В оттенках серого.")] bool greyScale = false,
        CancellationToken ct = default)
    {
        // The parsed format drives both the export and the MIME type of the returned image.
        var raster = RasterImageFormats.Parse(format);
        // ExportRasterAsync returns the file path and the image bytes, and the bytes are sent back
        // in the reply.
        var (file, bytes) = await Drawings.ExportRasterAsync(path, raster, resolution, greyScale, ct);
        // The pixel size is added only when PngHeader.TryReadSize succeeds on the bytes; a
        // 1200×850 PNG gives " 1200×850", and otherwise no size appears.
        var size = PngHeader.TryReadSize(bytes, out var width, out var height) ? $" {width}×{height}" : "";
        // The text block names the format in upper case, the size, the byte count and the file
        // path; the image block carries the bytes.
        return
        [
            new TextContentBlock { Text = $"Изображение чертежа: {raster.ToString().ToUpperInvariant()}{size}, {bytes.Length} Б. Файл: {file}" },
            ImageContentBlock.FromBytes(bytes, RasterImageFormats.MimeType(raster)),
        ];
    }

    /// <summary>Обозначение: текст, вид и точка привязки (кортеж — полями x, y).</summary>
    private static string Annotation(DrawingAnnotationResult result) => ToolText.Json(new
    {
        result.Value,
        result.ViewNumber,
        placement = new { x = result.Placement.X, y = result.Placement.Y },
    });
}
