namespace Kompas.Mcp.Core.Assemblies;

/// <summary>
/// Ссылка на объект сборки: индекс, имя, признак перестроения и число удалённых сопряжений.
/// </summary>
public sealed record AssemblyObjectRef
{
    public required int Index { get; init; }
    public required string Name { get; init; }
    public required bool Rebuilt { get; init; }
    /// <summary>
    /// Null when no count of removed mates is reported.
    /// </summary>
    public int? RemovedMates { get; init; }
}
