namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Положение эскиза в осях детали: <paramref name="Origin"/> — начало координат эскиза,
/// <paramref name="Normal"/> — единичная нормаль его плоскости (туда идёт extrude(forward=true)).
/// </summary>
public sealed record SketchFrame(Point3d Origin, Point3d Normal);
