namespace Kompas.Mcp.Core.Drawings;

/// <summary>Angle unit boundary: callers supply degrees, KOMPAS takes radians. Non-finite input
/// and an overflowing conversion are refused.</summary>
public static class DimensionAngles
{
    public static double ToRadians(double degrees)
    {
        if (!double.IsFinite(degrees))
            throw new ArgumentException("Угол должен быть конечным числом.", nameof(degrees));
        // NaN and infinities were refused above. For example, 90° becomes π/2 ≈ 1.5708 rad.
        double radians = degrees * (Math.PI / 180.0);
        if (!double.IsFinite(radians))
            throw new ArgumentOutOfRangeException(nameof(degrees), "Угол слишком велик (переполнение при переводе в радианы).");
        return radians;
    }
}
