namespace Kompas.Mcp.Core.Drawings;

/// <summary>Какой угол ставит размер между двух прямых: меньше развёрнутого, больше него или угол как есть.</summary>
public enum AngleDimensionType { Min, Max, More }
