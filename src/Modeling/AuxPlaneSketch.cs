namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Эскиз на вспомогательной плоскости (под углом или через три вершины): его идентификатор
/// <c>sk_…</c> и положение в осях детали; <paramref name="Frame"/> — null, если КОМПАС его не отдал
/// (см. <see cref="SketchAuxPlane.DescribeNormal"/>).
/// </summary>
public sealed record AuxPlaneSketch(string SketchId, SketchFrame? Frame);
