/*
 * Checks that a scaling step changed the part's volume by the product of the three axis factors.
 * It returns a warning string when the volume is off, and null otherwise.
 */
using System.Globalization;

namespace Kompas.Mcp.Core.Validation;

/// <summary>
/// Масштабирование детали: объём должен измениться в произведение коэффициентов по осям.
/// </summary>
public sealed record BodyScaled(double ScaleX, double ScaleY, double ScaleZ) : BuildExpectation
{
    /// <summary>Допустимое относительное отклонение объёма.</summary>
    private const double RelativeTolerance = 0.005;

    /// <summary>
    /// The check reads only volumes, never the bounding box.
    /// </summary>
    public override bool NeedsBox => false;

    public override string? Check(PartBuildState? before, PartBuildState after)
    {
        // No verdict is given when either volume is unknown or the starting volume is zero or
        // negative.
        if (before?.Volume is not { } beforeVolume || after.Volume is not { } afterVolume || beforeVolume <= 0)
            return null;

        var scale = ScaleX * ScaleY * ScaleZ;
        var expected = beforeVolume * scale;
        // The tolerance is 0.5% of the expected volume: 1000 mm³ scaled 2×2×2 expects 8000, so
        // 7960 to 8040 passes.
        if (Math.Abs(afterVolume - expected) <= expected * RelativeTolerance)
            return null;

        return BuildVerification.Warn(
            $"объём после масштабирования {BuildVerification.Volume(afterVolume)} мм³, а ожидалось " +
            $"{BuildVerification.Volume(expected)} мм³ ({BuildVerification.Volume(beforeVolume)} × " +
            $"{scale.ToString("0.######", CultureInfo.InvariantCulture)}) — масштабирование не применилось полностью");
    }
}
