namespace Kompas.Mcp.Core.Query;

/// <summary>Decomposes an orientation given by three axis vectors into Euler angles in degrees:
///   x = atan2(-Z.y, Z.z), y = asin(Z.x), z = atan2(-Y.x, X.x); at y = ±90° z = 0, x = atan2(Y.z, Y.y).
///   Angles are rounded to 6 digits, -0 becomes 0.
///   Ok is false when an axis has zero or non-finite length; Degenerate is true for a left-handed basis.</summary>
public static class PlacementAngles
{
    public static (bool Ok, bool Degenerate, double XDeg, double YDeg, double ZDeg) Decompose(
        (double X, double Y, double Z) axisX, (double X, double Y, double Z) axisY, (double X, double Y, double Z) axisZ)
    {
        // Each axis is normalised in place, so scaled axes give the same angles. Zero, NaN or
        // infinite length sets Ok to false.
        if (!Unit(ref axisX) || !Unit(ref axisY) || !Unit(ref axisZ)) return (false, false, 0, 0, 0);
        var det = axisX.X * (axisY.Y * axisZ.Z - axisY.Z * axisZ.Y)
                - axisY.X * (axisX.Y * axisZ.Z - axisX.Z * axisZ.Y)
                + axisZ.X * (axisX.Y * axisY.Z - axisX.Z * axisY.Y);
        // A negative determinant marks a mirrored basis that no rotation can express. Ok stays
        // true so this differs from bad input.
        if (det < 0) return (true, true, 0, 0, 0);
        // The clamp keeps rounding error that pushes Z.x just past ±1 from making Asin return NaN.
        var y = Math.Asin(Math.Clamp(axisZ.X, -1, 1));
        // With Z along ±X (y = ±90°) x and z turn about one axis: z is set to 0 and x read from Y = (0, cos x, sin x).
        var gimbal = Math.Abs(axisZ.X) > 1 - 1e-12;
        var z = gimbal ? 0 : Math.Atan2(-axisY.X, axisX.X);
        var x = gimbal ? Math.Atan2(axisY.Z, axisY.Y) : Math.Atan2(-axisZ.Y, axisZ.Z);
        return (true, false, Normalize(Degrees(x)), Normalize(Degrees(y)), Normalize(Degrees(z)));
    }

    private static double Degrees(double radians) => radians * 180.0 / Math.PI;

    private static double Normalize(double degrees)
    {
        var r = Math.Round(degrees, 6);
        // Rounding can give -0. Since -0 == 0, the literal returns positive zero.
        return r == 0 ? 0 : r;
    }

    private static bool Unit(ref (double X, double Y, double Z) v)
    {
        var len = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        if (!double.IsFinite(len) || len < 1e-9) return false;
        v = (v.X / len, v.Y / len, v.Z / len);
        return true;
    }
}
