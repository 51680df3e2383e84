namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Длина ребра, как её отдал КОМПАС. Длина может не прочитаться — тогда она <c>null</c>.
/// </summary>
public readonly record struct EdgeLength(string Label, double? Length);
