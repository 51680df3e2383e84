namespace Kompas.Mcp.Core.Query;

public sealed partial record MeasureTarget
{
    /// <summary>Объект доступен только измерителю API7: тело или объект, выбранный точкой.
    /// Грань, ребро и вершина по индексу и вспомогательная геометрия измеряются и через API5.</summary>
    public bool NeedsApi7 => IsBody || Point is not null;
}
