namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Результат измерения сечения: свойства, вклад тел и точность контура.
/// </summary>
public sealed record SectionResult
{
    /// <summary>
    /// The empty default keeps SkippedSurfaceBodies non-null when an initializer leaves it out.
    /// </summary>
    private readonly IReadOnlyList<int> skippedSurfaceBodies = Array.Empty<int>();

    public required SectionRequest Request { get; init; }
    public required SectionProperties Properties { get; init; }
    /// <summary>
    /// Площадь сечения каждого тела: индекс тела и площадь.
    /// </summary>
    public required IReadOnlyList<(int Index, double Area)> Bodies { get; init; }
    /// <summary>Точность контура; <see cref="SectionAccuracy.Exact"/> — только когда кривые грани не резались.</summary>
    public SectionAccuracy Accuracy { get; init; } = new();
    /// <summary>Хоть одна плоская грань тела лежит точно в плоскости сечения.</summary>
    public bool TouchesPlanarFace { get; init; }
    /// <summary>
    /// Индексы пропущенных поверхностных тел: у листа нет площади сечения.
    /// </summary>
    public IReadOnlyList<int> SkippedSurfaceBodies
    {
        get => skippedSurfaceBodies;
        init => skippedSurfaceBodies = value;
    }

    public SectionResult() { }
}
