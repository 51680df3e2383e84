/*
 * Declares the data shapes exchanged around parametric sketches: a numbered list of primitives
 * with an optional bounding box, JSON-bound inputs for a dimension and its second side, an anchor
 * naming either a primitive point or a sketch reference, and a record of fixed primitives. The
 * input classes carry JSON names and descriptions for callers, while the anchor and fix records
 * are plain values built elsewhere from them. The only behaviour here is building reference
 * anchors and formatting an anchor as text.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Автонумерованный примитив эскиза в сводке — «тип» и его геометрия по порядку
/// объявления; по этим номерам адресуются размеры.
/// </summary>
public sealed record SketchPrimitive(string Type, string Geometry);

/// <summary>Описание эскиза: примитивы и габарит.</summary>
public sealed record SketchDescription(
    int Total,
    System.Collections.Generic.IReadOnlyList<SketchPrimitive> Primitives,
    double? MinX, double? MinY, double? MaxX, double? MaxY,
    bool GabaritComplete,
    bool WasClosed);

/// <summary>
/// Сторона размера — примитив или опора эскиза.
/// </summary>
public sealed class SketchDimensionTargetInput
{
    /// <summary>
    /// Nullable here, unlike the dimension's own Entity, so the second side can name a sketch
    /// reference instead of a primitive.
    /// </summary>
    [JsonPropertyName("entity"), Description("Номер примитива")]
    public int? Entity { get; set; }

    [JsonPropertyName("segment"), Description("Звено прямоугольника/ломаной")]
    public int? Segment { get; set; }

    [JsonPropertyName("point"), Description("start | end | center; у coincident ещё curve — точка на самой кривой")]
    public string? Point { get; set; }

    [JsonPropertyName("ref"), Description("Вместо entity — опора эскиза: origin (начало координат) | xAxis | yAxis (оси эскиза)")]
    public string? Ref { get; set; }
}

/// <summary>
/// Размерный параметр эскиза.
/// </summary>
public sealed class SketchDimensionInput
{
    /// <summary>
    /// Non-nullable, so an omitted value addresses primitive 0 rather than failing.
    /// </summary>
    [JsonPropertyName("entity"), Description("Номер примитива в entities (с 0; затем entitiesFile)")]
    public int Entity { get; set; }

    /// <summary>
    /// Null means "not given", which lets the consumer pick the per-shape default rather than
    /// treating it as segment 0.
    /// </summary>
    [JsonPropertyName("segment"), Description("Звено: сторона прямоугольника (0, 2 — вдоль X; 1, 3 — вдоль Y) или звено ломаной, с 0. Размер самого звена (без to): у прямоугольника по умолчанию horizontal — 0, vertical — 1, у ломаной обязателен; точка при заданном to — умолчание 0")]
    public int? Segment { get; set; }

    [JsonPropertyName("point"), Description("start | end | center; по умолчанию у окружности и дуги center, у отрезков start звена; углы прямоугольника — start его сторон")]
    public string? Point { get; set; }

    /// <summary>
    /// Null means the dimension applies to the first side alone, such as a length, radius or the
    /// size of a segment.
    /// </summary>
    [JsonPropertyName("to"), Description("Вторая сторона: расстояние до точки другого примитива или угол со вторым отрезком либо осью (ref); двигается она")]
    public SketchDimensionTargetInput? To { get; set; }

    [JsonPropertyName("axis"), Description("Ось симметрии у symmetric: x | y")]
    public string? Axis { get; set; }

    /// <summary>Служебный: равные углы скругления — удерживать сторону-опору.</summary>
    [JsonIgnore]
    public bool FromFillet { get; set; }

    /// <summary>
    /// Typed as object so it can hold either a number or an expression string; with
    /// System.Text.Json such a property arrives as a JsonElement, so consumers must check which
    /// kind it is.
    /// </summary>
    [JsonPropertyName("value"), Description("Число (мм, у angle — градусы) или выражение от переменных детали («W», «W/2+3»); у coincident и symmetric не задаётся")]
    public object? Value { get; set; }

    /// <summary>
    /// Defaults to an empty string rather than null, so a missing kind reaches the consumer as "".
    /// </summary>
    [JsonPropertyName("kind"), Description("length — длина отрезка, с to — расстояние между точками; horizontal | vertical — проекция на X | Y (у прямоугольника ширина | высота), с to — по X | Y до точки или от ref origin, 0 — на одной вертикали | горизонтали; diameter | radius; angle — к отрезку to или ref xAxis | yAxis, градусы <180; distance — от прямой entity до точки to по перпендикуляру; tangent — касание с to.entity; coincident — точка совпадает с to, на ref xAxis | yAxis, на кривой (to.point=curve); symmetric — с to относительно axis")]
    public string Kind { get; set; } = "";
}

/// <summary>
/// Точка примитива или опора эскиза — начало координат, ось X, ось Y.
/// </summary>
public sealed record SketchAnchor(
    int Entity,
    int Segment,
    SketchPointKind? Point,
    SketchRef Ref = SketchRef.None)
{
    /// <summary>Опора эскиза (origin | xAxis | yAxis) — якорь без примитива и точки.</summary>
    public static SketchAnchor Of(SketchRef r) =>
        new(-1, 0, r == SketchRef.Origin ? SketchPointKind.Center : null, r);

    /// <summary>
    /// Anchors built by Of use entity -1; only the origin also gets the center point, while the
    /// axes have no point.
    /// </summary>
    public bool IsRef => Ref != SketchRef.None;

    /// <summary>
    /// References print their name; otherwise segment 0 is omitted and the point's enum name is
    /// lowercased, e.g. entity 3, segment 2, point End gives "прим.3/2.end", and entity 3, segment
    /// 0, no point gives "прим.3".
    /// </summary>
    public override string ToString() =>
        Ref switch
        {
            SketchRef.Origin => "начало координат",
            SketchRef.XAxis => "ось X",
            SketchRef.YAxis => "ось Y",
            _ => $"прим.{Entity}{(Segment > 0 ? $"/{Segment}" : "")}"
                 + (Point is { } p ? "." + p.ToString().ToLowerInvariant() : "")
        };
}

/// <summary>
/// Зафиксированный примитив: параметры не меняются ни от связей,
/// ни от ручного редактирования.
/// </summary>
public sealed record SketchFix(int Group, int Entity, bool Rigid);
