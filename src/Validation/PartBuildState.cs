using Kompas.Mcp.Core.Query;

namespace Kompas.Mcp.Core.Validation;

/// <summary>
/// Состояние детали: число тел, объём, габарит и число граней.
/// </summary>
public sealed record PartBuildState(
    int Bodies,
    double? Volume,
    BoundingBox? Box = null,
    int? Faces = null);
