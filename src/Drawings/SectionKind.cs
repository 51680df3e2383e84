namespace Kompas.Mcp.Core.Drawings;

/// <summary>Разрез рассекает предмет; сечение показывает только фигуру пересечения.</summary>
public enum SectionKind { Cut, Section }
