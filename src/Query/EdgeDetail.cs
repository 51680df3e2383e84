namespace Kompas.Mcp.Core.Query;

/// <summary>Полный факт одного ребра: база <see cref="EdgeInfo"/> ∪ геометрическая подробность.</summary>
/// <remarks>
/// Тяжёлые поля (координаты, радиус, центр, ось) опциональны — <c>null</c>, если их не удалось получить.
/// </remarks>
public sealed record EdgeDetail
{
    /// <summary>Сквозной индекс ребра (совпадает с номером на экране Kompas).</summary>
    public required int Index { get; init; }

    /// <summary>Человеческий тип: linear/circular/spline.</summary>
    public required string Type { get; init; }

    /// <summary>Длина (<c>Edge.GetLength</c>); <c>null</c> — недоступна.</summary>
    public required double? Length { get; init; }

    /// <summary>Смежная грань №1; <c>null</c> — неизвестна.</summary>
    public string? AdjacentFace1 { get; init; }

    /// <summary>Смежная грань №2; <c>null</c> — неизвестна.</summary>
    public string? AdjacentFace2 { get; init; }

    /// <summary>Начало ребра; <c>null</c> — недоступно.</summary>
    public (double X, double Y, double Z)? Start { get; init; }

    /// <summary>Конец ребра; <c>null</c> — недоступен.</summary>
    public (double X, double Y, double Z)? End { get; init; }

    /// <summary>Радиус; <c>null</c> — недоступен или не круглое ребро.</summary>
    public double? Radius { get; init; }

    /// <summary>Центр ребра; <c>null</c> — недоступен или не круглое ребро.</summary>
    public (double X, double Y, double Z)? Center { get; init; }

    /// <summary>Ось ребра; <c>null</c> — недоступна.</summary>
    public (double X, double Y, double Z)? Axis { get; init; }
}
