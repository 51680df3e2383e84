/*
 * These records are checks run after a part is built. Each compares the part's state before and
 * after an operation and returns a warning text, or null if it has nothing to report. NeedsBox and
 * NeedsFaces let the caller know which data to gather. `before` may be null while `after` is
 * always supplied. Most checks return null without comment when the bounding box or volume they
 * need is missing. Each check stops at its first finding, so one call gives at most one warning.
 */
using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Query;

namespace Kompas.Mcp.Core.Validation;

/// <summary>
/// Построение и вправду сделало то, ради чего его запрашивали.
/// </summary>
public abstract record BuildExpectation
{
    /// <summary>
    /// Нужен ли для проверки габарит детали.
    /// </summary>
    public abstract bool NeedsBox { get; }

    /// <summary>
    /// Нужны ли для проверки сведения о гранях.
    /// </summary>
    public virtual bool NeedsFaces => false;

    /// <returns>Текст предупреждения либо <see langword="null"/>.</returns>
    public abstract string? Check(PartBuildState? before, PartBuildState after);

    /// <summary>
    /// Габарит по оси.
    /// </summary>
    private protected static (double Min, double Max) Along(BoundingBox box, CoordinateAxis axis) =>
        axis switch
        {
            CoordinateAxis.X => (box.MinX, box.MaxX),
            CoordinateAxis.Y => (box.MinY, box.MaxY),
            _ => (box.MinZ, box.MaxZ),
        };

    /// <summary>Габарита нет или он пуст (<see cref="InspectionText.IsEmptyGabarit"/>).</summary>
    private protected static bool NoBox(BoundingBox? box) =>
        box == null || InspectionText.IsEmptyGabarit(box.SizeX, box.SizeY, box.SizeZ);
}

/// <summary>
/// Выдавливание вдоль именованной оси осталось в пределах ожидаемого роста.
/// <paramref name="Plane"/> — координата плоскости эскиза по <paramref name="Axis"/>: рост считается от неё,
/// когда она за пределами прежнего габарита.
/// </summary>
public sealed record AxialExtrusion(CoordinateAxis Axis, bool TowardPositive, double? Depth, double? Plane = null)
    : BuildExpectation
{
    private const double Tolerance = 0.01;

    public override bool NeedsBox => true;

    public override string? Check(PartBuildState? before, PartBuildState after)
    {
        // With no box after the build there is nothing to measure. The box is read even when
        // `before` turns out to be null below.
        if (NoBox(after.Box)) return null;

        var (min, max) = Along(after.Box!, Axis);
        if (before == null) return null;

        // When there were no bodies before, the whole extent along the axis is the growth,
        // whichever way it went. For example, with Depth 10 an extent of 10.005 passes, but an
        // extent of 10.5 warns.
        if (before.Bodies == 0)
        {
            if (Depth is not { } depths) return null;
            var grew = max - min;
            return Math.Abs(grew - depths) > Tolerance
                ? BuildVerification.Warn(
                    $"тело выросло вдоль {Axis} на {BuildVerification.Mm(grew)} мм при запрошенной глубине {BuildVerification.Mm(depths)} мм")
                : null;
        }

        if (NoBox(before.Box)) return null;
        var (beforeMin, beforeMax) = Along(before.Box!, Axis);

        // Positive values mean the box moved outward on that side along the axis, past both the old
        // box and the sketch plane: material between an outlying plane and the old box is expected.
        var grewUpward = max - Math.Max(beforeMax, Plane ?? beforeMax);
        var grewDownward = Math.Min(beforeMin, Plane ?? beforeMin) - min;
        // Worked example: the old box is Z 0…20, Plane is null, the new box is Z −5…20 and
        // TowardPositive is true. Then grewUpward is 0 and grewDownward is 5, so towardGrew is 0
        // and awayGrew is 5, which gives the reversed-direction warning. If Plane were 30 and the
        // new max 40, grewUpward would be 10, not 20.
        var towardGrew = TowardPositive ? grewUpward : grewDownward;
        var awayGrew = TowardPositive ? grewDownward : grewUpward;

        // A reversal is reported only when nothing grew on the expected side. Growth on both sides
        // falls through to the depth check.
        if (awayGrew > Tolerance && towardGrew <= Tolerance)
        {
            return BuildVerification.Warn(
                $"материал добавился со стороны {Side(!TowardPositive)} (габарит вырос там на " +
                $"{BuildVerification.Mm(awayGrew)} мм), а ожидалась сторона {Side(TowardPositive)} — похоже, " +
                $"направление обратное: повторите с противоположным forward");
        }

        // Only overshoot past the requested depth is flagged; an extrusion shorter than Depth
        // passes.
        if (Depth is { } depth && towardGrew > depth + Tolerance)
        {
            return BuildVerification.Warn(
                $"габарит вырос вдоль {Side(TowardPositive)} на {BuildVerification.Mm(towardGrew)} мм при запрошенной " +
                $"глубине {BuildVerification.Mm(depth)} мм");
        }

        return null;
    }

    /// <summary>
    /// The negative side is written with a Unicode minus sign, not a hyphen.
    /// </summary>
    private string Side(bool positive) => positive ? $"+{Axis}" : $"−{Axis}";
}

/// <summary>
/// Вырез действительно что-то убрал из тела.
/// </summary>
public sealed record VolumeRemoval : BuildExpectation
{
    private const double Tolerance = 1e-6;

    public override bool NeedsBox => false;

    public override string? Check(PartBuildState? before, PartBuildState after)
    {
        // Both volumes must be known; otherwise the check passes silently.
        if (before?.Volume is not { } previous) return null;
        if (after.Volume is not { } now) return null;

        // An increase is tested first so it gets its own message, distinct from the no-change case
        // below.
        if (now > previous + Tolerance)
        {
            return BuildVerification.Warn(
                $"вырез УВЕЛИЧИЛ объём с {BuildVerification.Volume(previous)} до {BuildVerification.Volume(now)} мм³ — " +
                $"убирающая материал операция так поступить не могла");
        }

        // A decrease of at most 1e-6 mm³ counts as no material removed.
        if (previous - now <= Tolerance)
        {
            return BuildVerification.Warn(
                $"вырез не убрал материала (объём остался {BuildVerification.Volume(now)} мм³) — он прошёл мимо тела: " +
                $"обычно это обратная сторона (forward) или эскиз вне тела");
        }

        return null;
    }
}

/// <summary>
/// Результат покрывает все сечения вдоль <see cref="Axis"/>.
/// </summary>
public sealed record SectionCoverage(BoundingBox Sections, CoordinateAxis Axis, bool Closed)
    : BuildExpectation
{
    private const double Tolerance = 0.01;

    /// <summary>
    /// Доля поперечника сечений, на которую тело может выйти за их габарит поперёк оси набора.
    /// </summary>
    private const double LateralShare = 0.05;

    public override bool NeedsBox => true;

    public override string? Check(PartBuildState? before, PartBuildState after)
    {
        if (NoBox(after.Box)) return null;

        // First pass: on every axis the body's box must contain the section box within 0.01 mm.
        // The first axis that fails produces the warning.
        foreach (var axis in Axes)
        {
            var (sectionMin, sectionMax) = Along(Sections, axis);
            var (min, max) = Along(after.Box!, axis);
            if (min - sectionMin > Tolerance || sectionMax - max > Tolerance)
            {
                return BuildVerification.Warn(
                    $"результат не накрывает сечения по оси {axis}: тело {BuildVerification.Mm(min)}…{BuildVerification.Mm(max)}, " +
                    $"сечения {BuildVerification.Mm(sectionMin)}…{BuildVerification.Mm(sectionMax)} — часть набора в построение не вошла");
            }
        }

        // The overshoot pass below needs the previous box as a reference.
        if (before == null || NoBox(before.Box)) return null;

        foreach (var axis in Axes)
        {
            var isSectionAxis = axis == Axis;
            // For a closed set, overshoot along the section axis is not checked at all.
            if (isSectionAxis && Closed) continue;

            var (sectionMin, sectionMax) = Along(Sections, axis);
            var (previousMin, previousMax) = Along(before.Box!, axis);
            var (min, max) = Along(after.Box!, axis);

            // Across the set the allowance scales with the sections' span. A 40 mm span allows 2
            // mm, while a 0.1 mm span gives 0.005, so the 0.01 floor applies.
            var lateral = isSectionAxis
                ? Tolerance
                : Math.Max(Tolerance, (sectionMax - sectionMin) * LateralShare);

            // Overshoot is measured beyond the union of the old box and the sections, so material
            // that was already there is not counted as excess.
            var below = Math.Min(previousMin, sectionMin) - min;
            var above = max - Math.Max(previousMax, sectionMax);
            var worst = Math.Max(below, above);

            if (worst > lateral)
            {
                // When both sides overshoot equally, the + side is named.
                var side = above >= below ? $"+{axis}" : $"−{axis}";
                if (!isSectionAxis)
                {
                    return BuildVerification.Warn(
                        $"тело вышло за габарит сечений на {BuildVerification.Mm(worst)} мм в сторону {side} " +
                        $"(порог {BuildVerification.Mm(lateral)} мм) — для гладкой поверхности по 3+ сечениям выпуклость между " +
                        $"ними возможна, но проверьте describe_model(sections=\"box\") целиком");
                }

                return BuildVerification.Warn(
                    $"тело вышло за крайние сечения на {BuildVerification.Mm(worst)} мм в сторону {side} — вдоль оси " +
                    $"набора поверхность кончается на сечениях, выходить ей некуда");
            }
        }

        return null;
    }

    private static readonly CoordinateAxis[] Axes =
        [CoordinateAxis.X, CoordinateAxis.Y, CoordinateAxis.Z];
}

/// <summary>
/// Грань доведена до просимой плоскости.
/// </summary>
public sealed record FaceOnPlane(CoordinateAxis Axis, double Target, double? FaceBefore)
    : BuildExpectation
{
    private const double Tolerance = 1e-3;

    public override bool NeedsBox => true;

    public override string? Check(PartBuildState? before, PartBuildState after)
    {
        // Without the face's previous coordinate along the axis there is nothing to locate.
        if (FaceBefore is not { } faceBefore) return null;
        if (before == null || NoBox(before.Box) || NoBox(after.Box)) return null;

        var (previousMin, previousMax) = Along(before.Box!, Axis);
        var (min, max) = Along(after.Box!, Axis);

        var beforeAtMin = Math.Abs(faceBefore - previousMin) <= Tolerance;
        var beforeAtMax = Math.Abs(faceBefore - previousMax) <= Tolerance;
        // The face must lie on exactly one extreme of the old box. An inner face (neither) or a
        // zero-thickness box (both) leaves the side undetermined, so the check is skipped.
        if (beforeAtMin == beforeAtMax) return null;

        // The new box edge on the same side is compared to Target. Example: old box 0…50,
        // FaceBefore 50, Target 60 and a new max of 58 give an error of 2 and a warning.
        var actual = beforeAtMax ? max : min;
        var error = Math.Abs(actual - Target);
        if (error <= Tolerance) return null;

        return BuildVerification.Warn(
            $"грань просили довести до {BuildVerification.Mm(Target)} мм по {Axis}, а край детали там теперь " +
            $"{BuildVerification.Mm(actual)} мм — расхождение {BuildVerification.Mm(error)} мм. Проверьте сторону отступа (beyond) " +
            $"и то, что заменялась именно крайняя грань");
    }
}

/// <summary>
/// В ответ на запрос изменить размер грани геометрия не менялась.
/// </summary>
public sealed record FaceResized(double? PreviousDiameter, double RequestedDiameter)
    : BuildExpectation
{
    private const double VolumeTolerance = 1e-6;
    private const double SizeTolerance = 1e-6;

    public override bool NeedsBox => false;

    public override string? Check(PartBuildState? before, PartBuildState after)
    {
        if (PreviousDiameter is not { } previous) return null;
        // If the requested size equals the previous one, no geometry change is expected.
        if (Math.Abs(previous - RequestedDiameter) <= SizeTolerance) return null;

        if (before?.Volume is not { } volumeBefore) return null;
        if (after.Volume is not { } volumeAfter) return null;

        // Any volume change beyond 1e-6 counts as success. Neither the direction nor the amount of
        // the change is checked.
        if (Math.Abs(volumeAfter - volumeBefore) > VolumeTolerance) return null;

        return BuildVerification.Warn(
            $"размер грани просили изменить с {BuildVerification.Mm(previous)} на {BuildVerification.Mm(RequestedDiameter)} мм, " +
            $"а объём детали не изменился ({BuildVerification.Volume(volumeAfter)} мм³) — геометрия осталась " +
            $"прежней, хотя операция отчиталась успехом");
    }
}
