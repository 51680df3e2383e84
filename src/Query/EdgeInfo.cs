namespace Kompas.Mcp.Core.Query;

/// <summary>Факт ребра: индекс, тип, длина, концы, угол между гранями и выпуклость.</summary>
public sealed record EdgeInfo
{
    /// <summary>Сквозной индекс ребра — тот же, что на экране Kompas.</summary>
    public required int Index { get; init; }

    /// <summary>Человеческое имя типа (linear/circular/spline).</summary>
    public required string Type { get; init; }

    /// <summary>Длина ребра (как отдаёт <c>Edge.GetLength</c>).</summary>
    public required double Length { get; init; }

    /// <summary>Начало ребра; <c>null</c> — не определено или недоступно.</summary>
    public (double X, double Y, double Z)? Start { get; init; }

    /// <summary>Конец ребра; <c>null</c> — как для <see cref="Start"/>.</summary>
    public (double X, double Y, double Z)? End { get; init; }

    /// <summary>Угол между смежными гранями; <c>null</c> — недоступен.</summary>
    public double? FacesAngle { get; init; }

    /// <summary>
    /// Выпуклость (значения <see cref="EdgeConvexity"/>); <c>null</c> — не выражена.
    /// Приведение к канону — в <see cref="EdgeConvexity.FromAngleType"/>.
    /// </summary>
    public string? Convexity { get; init; }
}
