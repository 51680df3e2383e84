namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Осевой габарит одного тела, мм.
/// </summary>
public sealed record BoundingBox
{
    /// <summary>Минимум габарита по X, мм.</summary>
    public required double MinX { get; init; }

    /// <summary>Минимум габарита по Y, мм.</summary>
    public required double MinY { get; init; }

    /// <summary>Минимум габарита по Z, мм.</summary>
    public required double MinZ { get; init; }

    /// <summary>Максимум габарита по X, мм.</summary>
    public required double MaxX { get; init; }

    /// <summary>Максимум габарита по Y, мм.</summary>
    public required double MaxY { get; init; }

    /// <summary>Максимум габарита по Z, мм.</summary>
    public required double MaxZ { get; init; }

    /// <summary>Размер габарита вдоль X, мм.</summary>
    public double SizeX => MaxX - MinX;

    /// <summary>Размер габарита вдоль Y, мм.</summary>
    public double SizeY => MaxY - MinY;

    /// <summary>Размер габарита вдоль Z, мм.</summary>
    public double SizeZ => MaxZ - MinZ;
}
