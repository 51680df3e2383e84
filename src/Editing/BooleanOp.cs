namespace Kompas.Mcp.Core.Editing;

/// <summary>Булева операция между телами детали: объединение, вычитание или пересечение.</summary>
public enum BooleanOp { Union, Subtract, Intersect }
