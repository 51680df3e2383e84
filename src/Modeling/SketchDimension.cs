namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Размер или ограничение эскиза. <paramref name="Target"/> — элемент, к
/// которому относится запись, <see cref="Value"/> — параметр или выражение.
/// </summary>
/// <param name="To">
/// Второй объект размера или ограничения: точка или другой элемент.
/// </param>
public sealed record SketchDimension(
    SketchDimensionKind Kind,
    SketchAnchor Target,
    SketchAnchor? To,
    ParameterInput Value)
{
    /// <summary>
    /// <c>true</c>, если запись — ограничение, а не размер: выравнивание
    /// (<see cref="IsAlignment"/>) или одно из
    /// <see cref="SketchDimensionKind.Coincident"/>,
    /// <see cref="SketchDimensionKind.Symmetric"/>,
    /// <see cref="SketchDimensionKind.Tangent"/>.
    /// </summary>
    public bool IsConstraint =>
        IsAlignment ||
        Kind is SketchDimensionKind.Coincident or SketchDimensionKind.Symmetric
             or SketchDimensionKind.Tangent;

    /// <summary>
    /// <c>true</c> для <see cref="SketchDimensionKind.Horizontal"/>/
    /// <see cref="SketchDimensionKind.Vertical"/> с двумя точками и нулевым
    /// числовым значением: не размер, а выравнивание одной точки
    /// относительно другой.
    /// </summary>
    public bool IsAlignment =>
        To is not null
        && Target.Point is not null
        && !Value.IsExpression
        && Value.Value == 0
        && Kind is SketchDimensionKind.Horizontal or SketchDimensionKind.Vertical;

    /// <summary>
    /// Описание с номером <paramref name="position"/> перед
    /// <see cref="Label"/>.
    /// </summary>
    public string Describe(int position) =>
        $"[{position}] {Label}";

    /// <summary>
    /// Человекочитаемое описание без позиции: для выравнивания,
    /// <see cref="SketchDimensionKind.Coincident"/>,
    /// <see cref="SketchDimensionKind.Tangent"/> и
    /// <see cref="SketchDimensionKind.Symmetric"/> — связь двух объектов;
    /// для остальных — вид и цель.
    /// </summary>
    public string Label =>
        IsAlignment
            ? $"{(Kind == SketchDimensionKind.Vertical ? "одна горизонталь" : "одна вертикаль")} {Target} → {To}"
            : Kind switch
            {
                SketchDimensionKind.Coincident =>
                    $"{Target} {(To.Ref is SketchRef.XAxis or SketchRef.YAxis || To.Point is SketchPointKind.Curve ? "на" : "совпадает с")} {To}",
                SketchDimensionKind.Tangent => $"{Target} касается {To}",
                SketchDimensionKind.Symmetric =>
                    $"{Target} и {To} симметричны относительно оси {(Axis == SketchRef.XAxis ? "X" : "Y")}",
                _ => $"{Kind.ToString().ToLowerInvariant()} {Target}{(To is null ? "" : $" → {To}")}",
            };

    /// <summary>Элемент, к которому относится <see cref="Target"/>.</summary>
    public int Entity => Target.Entity;

    /// <summary>Сегмент, к которому относится <see cref="Target"/>.</summary>
    public int Segment => Target.Segment;

    /// <summary>
    /// Ось для <see cref="SketchDimensionKind.Symmetric"/>
    /// (<see cref="SketchRef.XAxis"/>/<see cref="SketchRef.YAxis"/>).
    /// </summary>
    public SketchRef Axis { get; init; }

    /// <summary>Размер создан скруглением.</summary>
    public bool FromFillet { get; init; }
}
