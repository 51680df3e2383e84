namespace Kompas.Mcp.Core.Assemblies;

/// <summary>Ориентация нормалей встык: одинаковые, противоположные — или как ляжет при расстановке.</summary>
public enum MateAlignment { Closest, Same, Opposite }
