/*
 * Immutable pair of a part's name and marking, both required at initialization.
 */
namespace Kompas.Mcp.Core.Documents;

/// <summary>Наименование и обозначение детали.</summary>
public sealed record PartIdentity
{
    public required string Name { get; init; }

    public required string Marking { get; init; }
}
