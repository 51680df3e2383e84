namespace Kompas.Mcp.Core.Drawings;

/// <summary>Сторона конца шероховатости, выноски и обозначения базы: левая или правая.</summary>
public enum ArrowSide { Left, Right }
