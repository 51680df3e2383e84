using Kompas.Mcp.Core.Query;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Рабочая плоскость НОВОГО эскиза: опорная плоскость + смещение по нормали.
/// </summary>
public sealed record SketchPlane(BasePlane Plane, double Coordinate)
{
    /// <summary>Осевое направление нормали плоскости.</summary>
    public CoordinateAxis Axis => BasePlanes.ToNormalAxis(Plane);

    /// <summary>Нормаль плоскости смотрит по положительной оси.</summary>
    public bool NormalIsPositive => BasePlanes.NormalIsPositive(Plane);

    /// <summary>
    /// Нарастает ли выдавливание <paramref name="forward"/> в сторону положительной
    /// нормали плоскости — то есть «по нормали» здесь и есть <c>forward</c>.
    /// </summary>
    public bool GrowsTowardPositive(bool forward) => forward == NormalIsPositive;

    /// <summary>
    /// Габарит прямоугольника [<paramref name="minU"/>…<paramref name="maxU"/>] ×
    /// [<paramref name="minV"/>…<paramref name="maxV"/>] в координатах ЭТОЙ рабочей
    /// плоскости — в МИРОВЫХ координатах модели. Углы переводятся в мир, а габарит
    /// берётся по МИРОВЫМ осям среди полученных углов.
    /// </summary>
    public BoundingBox ToWorld(double minU, double minV, double maxU, double maxV)
    {
        // Start each bound at the opposite extreme so the first corner sets both min and max.
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var minZ = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        var maxZ = double.MinValue;
        // All four corners are mapped because the plane can swap or negate axes; if U maps to −X,
        // U 0…10 becomes X −10…0. Taking min and max in world space also makes the result
        // independent of whether minU ≤ maxU.
        foreach (var (u, v) in new[] { (minU, minV), (maxU, minV), (maxU, maxV), (minU, maxV) })
        {
            var p = BasePlanes.ToWorld(Plane, u, v, Coordinate);
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            minZ = Math.Min(minZ, p.Z); maxZ = Math.Max(maxZ, p.Z);
        }
        return new BoundingBox { MinX = minX, MinY = minY, MinZ = minZ, MaxX = maxX, MaxY = maxY, MaxZ = maxZ };
    }
}
