namespace Kompas.Mcp.Core.Drawings;

/// <summary>Ориентация линейного размера: горизонтальный, вертикальный или параллельный самой линии выбора.</summary>
public enum DimensionOrientation { Horizontal, Vertical, Parallel }
