namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Что искать: любая комбинация оси типа, оси выпуклости и ограничивающего параллелепипеда. Проверка
/// <see cref="Matches"/> чистая — без единого COM-вызова.
/// </summary>
/// <remarks>
/// <para>Границы параллелепипеда инклюзивны, задают его только присутствующие грани; ребро подходит, если оба
/// его конца внутри. Ребро без концов при заданном параллелепипеде не подходит.</para>
/// <para>Неизвестное значение выпуклости отклоняется <see cref="EdgeConvexity.Parse"/> ошибкой
/// <see cref="ArgumentException"/>.</para>
/// </remarks>
public sealed record EdgeFilter
{
    /// <summary>
    /// Ось типа: <c>linear</c> / <c>circular</c> / <c>spline</c>, <c>null</c> — без оси (все рёбра).
    /// Сравнение — без учёта регистра.
    /// </summary>
    public string? Type { get; init; }

    /// <summary>
    /// Ось выпуклости (значения <see cref="EdgeConvexity"/>), <c>null</c> — без ограничения.
    /// </summary>
    public string? Convexity { get; init; }

    /// <summary>Индекс грани, рёбра которой ищутся; <c>null</c> — без ограничения. В <see cref="Matches"/> не проверяется.</summary>
    public int? FaceIndex { get; init; }

    /// <summary>Нижняя граница X (инклюзивная); <c>null</c> — без границы.</summary>
    public double? MinX { get; init; }

    /// <summary>Верхняя граница X (инклюзивная); <c>null</c> — без границы.</summary>
    public double? MaxX { get; init; }

    /// <summary>Нижняя граница Y (инклюзивная); <c>null</c> — без границы.</summary>
    public double? MinY { get; init; }

    /// <summary>Верхняя граница Y (инклюзивная); <c>null</c> — без границы.</summary>
    public double? MaxY { get; init; }

    /// <summary>Нижняя граница Z (инклюзивная); <c>null</c> — без границы.</summary>
    public double? MinZ { get; init; }

    /// <summary>Верхняя граница Z (инклюзивная); <c>null</c> — без границы.</summary>
    public double? MaxZ { get; init; }

    /// <summary>Пуст ли фильтр (ни одной оси).</summary>
    public bool IsEmpty => Type == null && Convexity == null && FaceIndex == null && MinX == null && MaxX == null
                              && MinY == null && MaxY == null && MinZ == null && MaxZ == null;

    /// <summary>
    /// Проходит ли одно уже прочтённое ребро фильтр.
    /// </summary>
    /// <exception cref="ArgumentException">Значение convexity не из допустимых (<see cref="EdgeConvexity.Parse"/>).</exception>
    public bool Matches(EdgeInfo edge)
    {
        ArgumentNullException.ThrowIfNull(edge);

        // Only the required type is trimmed; edge.Type is compared as stored, ignoring case, so an
        // edge with null Type never matches a set type.
        if (this.Type is { } requiredType && !string.Equals(edge.Type, requiredType.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        // Parse runs on every call, so an unknown convexity throws here rather than when the
        // filter is built. A whitespace-only value parses to null and then matches only edges
        // whose Convexity is null.
        if (this.Convexity is { } requiredConvexity && !string.Equals(edge.Convexity, EdgeConvexity.Parse(requiredConvexity), StringComparison.Ordinal))
            return false;

        // Type and convexity are checked first, so an edge without endpoints still passes when no
        // bound is set.
        if (IsEmptyBox)
            return true;
        // Once any bound is set, an edge missing either endpoint is rejected rather than assumed
        // inside.
        if (edge.Start is not { } start || edge.End is not { } end)
            return false;
        // Only the two endpoints are tested; an arc with both ends inside can bulge outside the
        // box and still match.
        return Inside(start) && Inside(end);
    }

    /// <summary>Задана ли хотя бы одна граница параллелепипеда.</summary>
    public bool HasBox => !this.IsEmptyBox;

    /// <summary>
    /// FaceIndex is excluded, so only the six bounds decide whether the box test runs.
    /// </summary>
    private bool IsEmptyBox => MinX == null && MaxX == null && MinY == null && MaxY == null && MinZ == null && MaxZ == null;

    /// <summary>Лежит ли точка внутри параллелепипеда (границы инклюзивны).</summary>
    private bool Inside((double X, double Y, double Z) point) =>
        (this.MinX is not { } loVal || point.X >= loVal)
        && (this.MaxX is not { } hiVal || point.X <= hiVal)
        && (this.MinY is not { } yLoVal || point.Y >= yLoVal)
        && (this.MaxY is not { } yHiVal || point.Y <= yHiVal)
        && (this.MinZ is not { } zLoVal || point.Z >= zLoVal)
        && (this.MaxZ is not { } zHiVal || point.Z <= zHiVal);
}
