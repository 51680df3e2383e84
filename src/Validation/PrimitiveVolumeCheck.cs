/*
 * Computes the nominal volume of a simple primitive from its dimensions, then checks the measured
 * change in part volume against it. The check returns a warning text or null. Nominal gives null
 * for an unknown kind or when a needed dimension is missing, zero, negative or NaN. Compare then
 * returns null, so no check is made.
 */
using Kompas.Mcp.Core.Modeling;

namespace Kompas.Mcp.Core.Validation;

public static class PrimitiveVolumeCheck
{
    private const double RelativeTolerance = 0.005;  // 0,5 %
    private const double AbsoluteTolerance = 0.001;  // мм³

    public static double? Nominal(PrimitiveKind kind, double? length, double? width, double? height, double? diameter)
    {
        static double? Positive(double? v) => v is > 0 and not double.NaN ? v : null;
        static double? Sqr(double? v) => v is { } x ? x * x : null;
        static double? Cube(double? v) => v is { } x ? x * x * x : null;

        // Cylinder, sphere and cone use half the diameter as the radius. For example, diameter 10
        // and height 20 give a cylinder of π·25·20 ≈ 1570.8 and a cone of a third of that, ≈
        // 523.6.
        var radius = diameter is { } d ? d / 2 : (double?)null;

        return kind switch
        {
            PrimitiveKind.Block =>
                Positive(length) is { } l && Positive(width) is { } w && Positive(height) is { } h
                    ? l * w * h
                    : null,

            PrimitiveKind.Cylinder =>
                Sqr(Positive(radius)) is { } r2 && Positive(height) is { } h
                    ? Math.PI * r2 * h
                    : null,

            PrimitiveKind.Sphere =>
                Cube(Positive(radius)) is { } r3 ? 4.0 / 3.0 * Math.PI * r3 : null,

            PrimitiveKind.Cone =>
                Sqr(Positive(radius)) is { } r2 && Positive(height) is { } h
                    ? Math.PI * r2 * h / 3.0
                    : null,

            _ => null,
        };
    }

    public static string? Compare(PrimitiveResult result, double? nominal, double before, double after)
    {
        if (nominal is not { } v || v <= 0) return null;
        if (double.IsNaN(before) || double.IsNaN(after)) return null;

        // The tolerance is 0.5 % of the nominal, but never below 0.001 mm³. A nominal of 1000
        // gives 5, and a nominal of 0.1 gives 0.001.
        var tolerance = Math.Max(AbsoluteTolerance, v * RelativeTolerance);
        var change = after - before;

        switch (result)
        {
            case PrimitiveResult.NewBody:
                // A separate body must add exactly its own volume, so a deviation in either
                // direction warns. For example, nominal 1000, before 500 and after 1010 give a
                // change of 510, which is off by 490 and warns.
                return Math.Abs(change - v) > tolerance
                    ? BuildVerification.Warn(
                        $"отдельное тело {Describe(v)} должно было дать ровно такой прирост, " +
                        $"а объём изменился на {BuildVerification.Volume(change)} мм³")
                    : null;

            case PrimitiveResult.Union:
                // A union may add less than the primitive where the two overlap, so only growth
                // above nominal plus tolerance warns.
                return change > v + tolerance
                    ? BuildVerification.Warn(
                        $"объединение добавило {BuildVerification.Volume(change)} мм³ — больше, чем объём самого " +
                        $"примитива ({BuildVerification.Volume(v)} мм³), а взяться лишнему материалу неоткуда")
                    : null;

            case PrimitiveResult.Subtract:
                return -change > v + tolerance
                    ? BuildVerification.Warn(
                        $"вычитание убрало {BuildVerification.Volume(-change)} мм³ — больше, чем объём самого " +
                        $"примитива ({BuildVerification.Volume(v)} мм³)")
                    : null;

            case PrimitiveResult.Intersect:
                // Intersect checks the remaining volume after, not the change, because the result
                // is bounded by the primitive itself.
                return after > v + tolerance
                    ? BuildVerification.Warn(
                        $"после пересечения осталось {BuildVerification.Volume(after)} мм³ — больше, чем объём " +
                        $"самого примитива ({BuildVerification.Volume(v)} мм³), хотя пересечение не бывает " +
                        "больше меньшего из тел")
                    : null;

            default:
                return null;
        }
    }

    private static string Describe(double nominal) => $"объёмом {BuildVerification.Volume(nominal)} мм³";
}
