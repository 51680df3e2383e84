namespace Kompas.Mcp.Core.Query;

/// <summary>Элемент дерева построения детали.</summary>
public sealed record FeatureInfo
{
    /// <summary>Индекс элемента в списке GetFeatures.</summary>
    public required int Index { get; init; }

    /// <summary>Имя элемента.</summary>
    public required string Name { get; init; }

    /// <summary>Тип элемента строкой.</summary>
    public required string Kind { get; init; }

    /// <summary>Уточнение типа элемента; иначе null.</summary>
    public string? Detail { get; init; }

    /// <summary>Элемент исключён (GetExcludedFeatures).</summary>
    public bool Excluded { get; init; }
}
