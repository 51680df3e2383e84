namespace Kompas.Mcp.Core.Modeling;

/// <summary>Результат замены контуров существующего эскиза.</summary>
public sealed record SketchUpdateResult(int Removed, int Added, IReadOnlyList<string> Notes)
{
    /// <summary>Размеры после рекалькуляции, если эскиз пересчитался штатно.</summary>
    public IReadOnlyList<(string Name, double? Value)> Dimensions { get; init; } = Array.Empty<(string, double?)>();

    /// <summary>Состояние графа связей и недопределённость после прогона графа.</summary>
    public SketchConstraintState? ConstraintsState { get; init; }
}
