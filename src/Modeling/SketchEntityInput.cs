/*
 * Carries one sketch primitive as it arrives from JSON, before any checking: names come from
 * JsonPropertyName, and Description gives the text shown for each field in the tool schema. All
 * fields are nullable, so a missing JSON field stays null and the model's defaults apply later.
 * Fields that take expressions are object? and keep either a number or a string until parsing.
 * Clone lets a caller derive a changed copy without altering the input it was given.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Примитив эскиза во вводе (<c>entities[]</c>, <c>entitiesFile</c>). Поля, которые принимают выражение,
/// — <c>object?</c>: число JSON или строка-выражение; их проверяет и переводит в модель
/// <see cref="SketchEntityInputs.Parse(IReadOnlyList{SketchEntityInput})"/>.
/// </summary>
public sealed class SketchEntityInput
{
    [JsonPropertyName("type"), Description("line | circle | rectangle | arc | arc3points | ellipse | polyline | polygon | spline | point | axis | text | fillet")]
    public string? Type { get; set; }

    /// <summary>
    /// Single entries may be null, since the element type is SketchPoint?; Clone does not copy this
    /// array.
    /// </summary>
    [JsonPropertyName("points"), Description("Точки: line/axis — начало и конец; rectangle — два противоположных угла; arc3points — начало, точка на дуге, конец; polyline/spline — вершины; point — одна; text — точка вставки")]
    public SketchPoint?[]? Points { get; set; }

    /// <summary>
    /// When read by System.Text.Json, an object? property holds a JsonElement, whose kind is either
    /// Number or String here.
    /// </summary>
    [JsonPropertyName("centerX"), Description("X центра (circle, arc, ellipse, polygon), мм: число или выражение")]
    public object? CenterX { get; set; }

    [JsonPropertyName("centerY"), Description("Y центра (circle, arc, ellipse, polygon), мм: число или выражение")]
    public object? CenterY { get; set; }

    [JsonPropertyName("radius"), Description("Радиус (circle, arc, polygon, fillet), мм: число или выражение")]
    public object? Radius { get; set; }

    [JsonPropertyName("startAngle"), Description("Начальный угол дуги, градусы: число или выражение")]
    public object? StartAngle { get; set; }

    [JsonPropertyName("endAngle"), Description("Конечный угол дуги, градусы: число или выражение")]
    public object? EndAngle { get; set; }

    /// <summary>
    /// Kept nullable so that an absent field can be told apart from false; SketchEntity starts with
    /// true.
    /// </summary>
    [JsonPropertyName("counterClockwise"), Description("Дуга против часовой стрелки (по умолчанию true)")]
    public bool? CounterClockwise { get; set; }

    /// <summary>
    /// Unlike centerX, a plain double? takes only a JSON number, so an expression string fails
    /// deserialization, and SketchEntityFile.Read turns that failure into ArgumentException.
    /// </summary>
    [JsonPropertyName("semiMajor"), Description("Большая полуось эллипса, мм")]
    public double? SemiMajor { get; set; }

    [JsonPropertyName("semiMinor"), Description("Малая полуось эллипса, мм")]
    public double? SemiMinor { get; set; }

    [JsonPropertyName("angle"), Description("Поворот, градусы: наклон эллипса, первая вершина многоугольника, наклон текста")]
    public double? Angle { get; set; }

    /// <summary>
    /// Deserialization rejects a fractional JSON number here, because the field is int?.
    /// </summary>
    [JsonPropertyName("vertexCount"), Description("Число вершин многоугольника")]
    public int? VertexCount { get; set; }

    [JsonPropertyName("inscribed"), Description("Многоугольник вписан в окружность radius — вершины на ней (по умолчанию true)")]
    public bool? Inscribed { get; set; }

    [JsonPropertyName("closed"), Description("Замкнуть ломаную: замыкающее звено строится само")]
    public bool? Closed { get; set; }

    [JsonPropertyName("construction"), Description("Вспомогательная геометрия (line, circle, arc, arc3points, polyline)")]
    public bool? Construction { get; set; }

    [JsonPropertyName("text"), Description("Строка надписи (type=text)")]
    public string? Text { get; set; }

    [JsonPropertyName("fontName"), Description("Шрифт надписи; по умолчанию — шрифт КОМПАС")]
    public string? FontName { get; set; }

    [JsonPropertyName("height"), Description("Высота символов надписи, мм")]
    public double? Height { get; set; }

    /// <summary>
    /// Null leaves SketchEntity.WidthFactor at its default of 1.
    /// </summary>
    [JsonPropertyName("widthFactor"), Description("Коэффициент ширины символов (по умолчанию 1)")]
    public double? WidthFactor { get; set; }

    [JsonPropertyName("bold"), Description("Полужирная надпись")]
    public bool? Bold { get; set; }

    [JsonPropertyName("italic"), Description("Курсивная надпись")]
    public bool? Italic { get; set; }

    /// <summary>
    /// Kept as free text here; it is not yet the TextAlign enum of the model.
    /// </summary>
    [JsonPropertyName("align"), Description("Выравнивание надписи по точке вставки: left | center | right")]
    public string? Align { get; set; }

    [JsonPropertyName("vAlign"), Description("Вертикальное выравнивание надписи: baseline | bottom | middle | top")]
    public string? VAlign { get; set; }

    /// <summary>
    /// The array length is not checked here, so any count of numbers passes deserialization.
    /// </summary>
    [JsonPropertyName("between"), Description("У fillet — номера двух скругляемых примитивов")]
    public int[]? Between { get; set; }

    /// <summary>Поверхностная копия: массив точек общий, вызывающий заменяет его целиком.</summary>
    public SketchEntityInput Clone() => (SketchEntityInput)MemberwiseClone();
}
