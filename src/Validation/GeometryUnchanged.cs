/*
 * Warns when an operation described by What changed the number of bodies or the part's volume. It
 * returns null when nothing changed or there is no prior state.
 */
namespace Kompas.Mcp.Core.Validation;

/// <summary>
/// Операция, которая не должна менять ни число тел, ни объём детали.
/// </summary>
public sealed record GeometryUnchanged(string What) : BuildExpectation
{
    /// <summary>Запас на округление объёмов, а на крупной детали — пропорциональный ей.</summary>
    private const double RelativeTolerance = 1e-7;

    private const double AbsoluteTolerance = 1e-6;

    public override bool NeedsBox => false;

    public override string? Check(PartBuildState? before, PartBuildState after)
    {
        // Without a previous state there is nothing to compare.
        if (before is null)
            return null;

        // The body count is checked first and does not depend on volumes.
        if (after.Bodies != before.Bodies)
            return BuildVerification.Warn(
                $"{What} не должна менять тела, а их стало {after.Bodies} вместо {before.Bodies}");

        if (before.Volume is not { } beforeVolume || after.Volume is not { } afterVolume)
            return null;

        // The allowed drift is the larger of 1e-6 mm³ and 1e-7 of the starting volume: 100 mm³ for
        // 1e9 mm³, and 1e-6 for 5 mm³.
        if (Math.Abs(afterVolume - beforeVolume) <= Math.Max(AbsoluteTolerance, RelativeTolerance * Math.Abs(beforeVolume)))
            return null;

        return BuildVerification.Warn(
            $"{What} не должна менять геометрию, а объём детали изменился: " +
            $"{BuildVerification.Volume(beforeVolume)} → {BuildVerification.Volume(afterVolume)} мм³");
    }
}
