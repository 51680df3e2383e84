namespace Kompas.Mcp.Core.Assemblies;

/// <summary>
/// Результат добавления сопряжения в сборку: тип сопряжения, признак успеха,
/// индекс в коллекции сопряжений, описание граней и сторон.
/// </summary>
public sealed record AddedMate
{
    public required MateType Type { get; init; }
    public required bool Valid { get; init; }
    /// <summary>
    /// Index is the mate's position in the assembly's mate collection.
    /// </summary>
    public required int Index { get; init; }
    /// <summary>
    /// Face descriptions are optional, while both side strings are always required.
    /// </summary>
    public MateFaceInfo? Face1 { get; init; }
    public MateFaceInfo? Face2 { get; init; }
    public required string Side1 { get; init; }
    public required string Side2 { get; init; }
}
