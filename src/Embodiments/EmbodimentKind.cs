namespace Kompas.Mcp.Core.Embodiments;

/// <summary>Тип детали-исполнения.</summary>
public enum EmbodimentKind { Embodiment, Mirror, Variant }
