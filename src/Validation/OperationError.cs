/*
 * An immutable record of one build operation's error state. The first five properties must be set
 * when it is created, and the rest default to false or null.
 */
namespace Kompas.Mcp.Core.Validation;

/// <summary>Ошибка операции построения.</summary>
public sealed record OperationError
{
    public required string Name { get; init; }

    public required int ErrorCode { get; init; }

    public required string Description { get; init; }

    public required bool Valid { get; init; }

    public required bool NeedsRebuild { get; init; }

    public bool Undefined { get; init; }

    public bool Redefined { get; init; }

    public int? ComponentIndex { get; init; }

    public bool IsComponent { get; init; }
}
