using System.Globalization;

namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Один вид чертежа — координаты КОМПАС, всё в МИЛЛИМЕТРАХ, углы в ГРАДУСАХ.
/// <see cref="SheetGabarit"/> — габарит геометрии вида на ЛИСТЕ, мм: minX, minY, maxX, maxY.
/// <see cref="ModelOrigin"/> — начало СК модели (0,0,0) в ЛСК вида, мм;
/// <see cref="AxisX"/>/<see cref="AxisY"/>/<see cref="AxisZ"/> — куда оси модели смотрят
/// в ЛСК вида, мм.
/// </summary>
public sealed record DrawingViewInfo
{
    /// <summary>Номер вида на листе — адрес для указания (kompas_add_solid_view view_number=…).</summary>
    public required int Number { get; init; }

    public required string Name { get; init; }

    /// <summary>Начало вида в системе листа, мм (kompas_add_solid_view origin_x/origin_y).</summary>
    public required (double X, double Y) Origin { get; init; }

    public required double Scale { get; init; }
    public required double AngleDeg { get; init; }
    public required int ObjectCount { get; init; }
    public required bool Associative { get; init; }

    /// <summary>
    /// Ориентация проекции ассоциативного вида. Пустая строка — ориентация не прочиталась.
    /// </summary>
    public string ProjectionName { get; init; } = "";

    /// <summary>Габарит геометрии вида на ЛИСТЕ, мм: minX, minY, maxX, maxY; null — габарит
    /// не снят.</summary>
    public (double MinX, double MinY, double MaxX, double MaxY)? SheetGabarit { get; init; }

    /// <summary>
    /// Начало СК модели (0,0,0) в ЛСК вида, мм; null — не измерено.
    /// </summary>
    public (double X, double Y)? ModelOrigin { get; init; }

    /// <summary>Ось X модели в ЛСК вида (куда смотрит +X), мм; null — не измерено.</summary>
    public (double X, double Y)? AxisX { get; init; }

    /// <summary>Ось Y модели в ЛСК вида (куда смотрит +Y), мм; null — как у
    /// <see cref="AxisX"/>.</summary>
    public (double X, double Y)? AxisY { get; init; }

    /// <summary>Ось Z модели в ЛСК вида (куда смотрит +Z), мм; null — как у
    /// <see cref="AxisX"/>.</summary>
    public (double X, double Y)? AxisZ { get; init; }

    /// <summary>
    /// Текст отчёта вида: положение, масштаб, угол, габарит на листе и, если измерены,
    /// начало и оси СК модели в ЛСК вида (нулевой вектор — ось проекции).
    /// </summary>
    public string Describe()
    {
        // The projection name is shown only for associative views. An empty name prints a
        // placeholder rather than a blank.
        var assocPart = Associative ? "ассоциативный (" + (ProjectionName.Length == 0 ? "ориентация не прочиталась" : ProjectionName) + ")" : "неассоциативный";
        // Width and height are derived from the extents: X 10…110 and Y 0…50 print as "100 × 50
        // мм".
        var lines = new List<string>
        {
            $"Вид {Number} «{Name}»: на листе ({F(Origin.X)}, {F(Origin.Y)}) мм, масштаб {F(Scale)}, " +
            $"угол {F(AngleDeg)}°, объектов {ObjectCount}, {assocPart}.",
            SheetGabarit is { } g
                ? $"  Габарит геометрии на ЛИСТЕ: {F(g.MaxX - g.MinX)} × {F(g.MaxY - g.MinY)} мм " +
                  $"(X {F(g.MinX)}…{F(g.MaxX)}, Y {F(g.MinY)}…{F(g.MaxY)})."
                : "  Габарит геометрии не снят (на виде нет геометрии либо КОМПАС его не отдал).",
        };

        // Only ModelOrigin decides between the two branches. An individual null axis still prints,
        // as "—".
        if (ModelOrigin is null)
            lines.Add("  Локальная СК не измерена: вид неассоциативный, точку модели в него не спроецировать.");
        else
        {
            lines.Add(
                "  Начало СК модели (0,0,0) в ЛСК вида: " + P(ModelOrigin) + " — это координаты для размеров, знаков и осевых.");
            lines.Add(
                $"  Оси модели в ЛСК вида (ЗАМЕР, не формула): +X → {P(AxisX)}; +Y → {P(AxisY)}; " +
                $"+Z → {P(AxisZ)} (нулевой вектор = ось проекции, вдоль неё вид смотрит).");
        }

        // A fixed "\n" keeps the text identical on every OS, whatever Environment.NewLine is.
        return string.Join("\n", lines);

        // Up to three decimals with trailing zeros dropped: 2.0 → "2", 0.33333 → "0.333".
        static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        // An unmeasured point prints as a dash rather than as (0, 0), which would read as a real
        // measurement.
        static string P((double X, double Y)? p)
            => p is { } v ? $"({F(v.X)}, {F(v.Y)})" : "—";
    }
}

/// <summary>
/// Результат добавки ассоциативных видов. <see cref="Created"/> — сколько видов
/// создано с подтверждённой проекцией.
/// </summary>
public sealed record DrawingViewsResult
{
    /// <summary>
    /// Создано ассоциативными — с подтверждённой проекцией.
    /// </summary>
    public required int Created { get; init; }

    /// <summary>Всего передано в тул.</summary>
    public required int Total { get; init; }

    /// <summary>Номера созданных видов, по порядку передачи.</summary>
    public required IReadOnlyList<int> ViewNumbers { get; init; }

    /// <summary>Просили ли линии невидимого (реальное — <see cref="HiddenLinesApplied"/>).</summary>
    public bool HiddenLinesRequested { get; init; }

    /// <summary>Применены ли линии невидимого на деле.</summary>
    public bool HiddenLinesApplied { get; init; }
}
