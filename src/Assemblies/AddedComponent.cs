namespace Kompas.Mcp.Core.Assemblies;

/// <summary>
/// Результат вставки компонента в сборку: его индекс в коллекции компонентов, наименование
/// и обозначение.
/// </summary>
public sealed record AddedComponent
{
    /// <summary>
    /// Индекс компонента в коллекции компонентов сборки: вставленный становится последним.
    /// </summary>
    public required int Index { get; init; }

    /// <summary>Наименование компонента.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Обозначение компонента; у исполнения — вместе с его суффиксом (например, «-01»).
    /// </summary>
    public required string Marking { get; init; }
}
