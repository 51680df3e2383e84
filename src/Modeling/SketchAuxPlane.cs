using System.Globalization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Разбор и проверка параметров вспомогательной плоскости эскиза (ось и угол поворота,
/// смещение, три вершины) и тексты с её описанием для ответа.
/// </summary>
public static class SketchAuxPlane
{
    public const string AngleNote = "Угол";

    public const double VertexToleranceMm = 0.1;    // мм: точки считаются одной при замыкании
    public const double CollinearToleranceMm = 0.01; // мм: «точки не на одной прямой»

    /// <summary>
    /// Разбор <c>planeAxis</c>: <c>X</c>/<c>Y</c>/<c>Z</c> (в любом регистре, также
    /// <c>OX</c>/<c>OY</c>/<c>OZ</c>) или <c>edge:N</c> — индекс прямолинейного
    /// ребра из <c>list_edges</c>.
    /// </summary>
    public static AuxPlaneAxis ParseAxis(string value)
    {
        var key = EnumInput.KeyUpper(value, "planeAxis");

        switch (key)
        {
            case "X" or "OX":
                return new AuxPlaneAxis(AuxAxisKind.X);
            case "Y" or "OY":
                return new AuxPlaneAxis(AuxAxisKind.Y);
            case "Z" or "OZ":
                return new AuxPlaneAxis(AuxAxisKind.Z);
        }

        // Input has already been upper-cased, so "edge:" is matched as "EDGE:"; spaces around the
        // number are allowed, for example "edge: 5".
        if (key.StartsWith("EDGE:", StringComparison.Ordinal) &&
            int.TryParse(key.AsSpan("EDGE:".Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var edgeIndex))
        {
            if (edgeIndex < 0)
            {
                throw new ArgumentException($"planeAxis «{value}»: индекс ребра не может быть отрицательным.", "planeAxis");
            }

            return new AuxPlaneAxis(AuxAxisKind.Edge, edgeIndex);
        }

        throw new ArgumentException(
            $"Неизвестная ось «{value}». Допустимо: X, Y, Z или edge:N (N — индекс прямолинейного ребра из list_edges).",
            "planeAxis");
    }

    /// <summary>Проверяет сочетание <c>plane</c>/<c>planeAngle</c>/<c>planeAxis</c>/<c>offset</c>:
    /// угол и ось задаются только вместе, только при базовой плоскости и без смещения.</summary>
    public static void CheckAngleInputs(bool planeGiven, bool angleGiven, bool axisGiven, bool offsetGiven)
    {
        if (!angleGiven && !axisGiven)
        {
            return;
        }

        if (angleGiven != axisGiven)
        {
            throw new ArgumentException(
                angleGiven ? "planeAngle задан без planeAxis: укажите ось поворота — X, Y, Z или edge:N." : "planeAxis задан без planeAngle: укажите угол в градусах.",
                angleGiven ? "planeAxis" : "planeAngle");
        }

        if (!planeGiven)
        {
            throw new ArgumentException("planeAngle поворачивает БАЗОВУЮ плоскость — задайте plane (XOY|XOZ|YOZ).", "plane");
        }

        if (offsetGiven)
        {
            throw new ArgumentException(
                "offset и planeAngle вместе не работают: плоскость под углом проходит через ось и не смещается. Чтобы сдвинуть её, возьмите осью ребро (edge:N).",
                "offset");
        }
    }

    /// <summary><c>offset</c> допустим только при базовой плоскости <c>plane</c>:
    /// ни с гранью, ни с <c>planePoints</c>.</summary>
    public static void CheckOffsetBase(bool offsetGiven, bool faceGiven, bool pointsGiven)
    {
        if (!offsetGiven)
        {
            return;
        }

        if (faceGiven)
        {
            throw new ArgumentException(
                "offset задан вместе с гранью: смещать можно только базовую плоскость (plane). Эскиз на грани строится по самой грани — уберите offset или основание-грань.", "offset");
        }

        if (pointsGiven)
        {
            throw new ArgumentException(
                "offset задан вместе с planePoints: плоскость через три вершины проходит ровно через них и не смещается. Уберите offset или постройте плоскость через другие вершины.", "offset");
        }
    }

    /// <summary>Встроенная ось поворота должна лежать в базовой плоскости <c>plane</c>;
    /// ось-нормаль отклоняется, ребро не проверяется.</summary>
    public static void ValidateAxis(BasePlane plane, AuxPlaneAxis axis)
    {
        if (axis.Kind == AuxAxisKind.Edge)
        {
            return;
        }

        var normal = BasePlanes.ToNormalAxis(plane);
        var onPlane = axis.Kind switch
        {
            AuxAxisKind.X => CoordinateAxis.X,
            AuxAxisKind.Y => CoordinateAxis.Y,
            _ => CoordinateAxis.Z,
        };

        // A built-in axis equal to the plane's normal is perpendicular to it, so rotating about it
        // would leave the plane in place.
        if (onPlane == normal)
        {
            throw new ArgumentException(
                $"Ось {axis.Kind} перпендикулярна плоскости {plane} — повернуть плоскость вокруг неё нельзя. " +
                $"Возьмите ось, лежащую в {plane}: {string.Join(" или ", InPlaneAxes(plane))}.", "planeAxis");
        }
    }

    private static IEnumerable<string> InPlaneAxes(BasePlane plane) => plane switch
    {
        BasePlane.XOY => ["X", "Y"],
        BasePlane.XOZ => ["X", "Z"],
        _ => ["Y", "Z"],
    };

    /// <summary>Угол должен быть конечным и не кратным 180°: иначе плоскость совпадает
    /// с базовой. Для выражения в тексте ошибки называется и оно, и его значение.</summary>
    public static void ValidateAngle(ParameterInput angle)
    {
        if (!double.IsFinite(angle.Value))
        {
            throw new ArgumentException($"Угол «{angle}» должен быть конечным числом.", "planeAngle");
        }

        // IEEERemainder maps the angle into [-90; 90] about a multiple of 180, so 180°, -360° and
        // 540° all give 0 and are rejected.
        if (Math.Abs(Math.IEEERemainder(angle.Value, 180)) < 1e-9)
        {
            throw new ArgumentException(angle.IsExpression
                ? $"Выражение «{angle.Expression}» дало угол {Format(angle.Value)}° — плоскость совпала бы с базовой. Проверьте переменные или стройте эскиз прямо на базовой плоскости (planeAngle не задавать)."
                : $"Угол {Format(angle.Value)}° даёт саму базовую плоскость — стройте эскиз на plane без planeAngle.", "planeAngle");
        }
    }

    /// <summary>Проверки planePoints без обращений к КОМПАС — чтобы срабатывали до них.</summary>
    public static void ValidatePoints(IReadOnlyList<Point3d> points)
    {
        ArgumentNullException.ThrowIfNull(points);

        if (points.Count != 3)
        {
            throw new ArgumentException($"planePoints: нужно ровно 3 точки, передано {points.Count}.", "planePoints");
        }

        for (var i = 0; i < 3; i++)
        {
            for (var j = i + 1; j < 3; j++)
            {
                // Pairwise coincidence is checked first; otherwise the collinearity ratio below
                // could divide by a near-zero longest side.
                if (Distance(points[i], points[j]) < CollinearToleranceMm)
                {
                    throw new ArgumentException($"planePoints: точки [{i}] и [{j}] совпадают — плоскость по ним не определена.", "planePoints");
                }
            }
        }

        var cross = Cross(Sub(points[1], points[0]), Sub(points[2], points[0]));
        var longest = Math.Max(Distance(points[0], points[1]), Math.Max(Distance(points[1], points[2]), Distance(points[0], points[2])));

        // |cross| / longest side is the height of the triangle over its longest side in mm; below
        // 0.01 mm the points count as lying on one line.
        if (Length(cross) / longest < CollinearToleranceMm)
        {
            throw new ArgumentException("planePoints: три точки лежат на одной прямой — плоскость через них не определена.", "planePoints");
        }
    }

    /// <summary>Нормаль плоскости по трём вершинам.</summary>
    public static Point3d NormalOf(Point3d p0, Point3d p1, Point3d p2) =>
        Unit(Cross(Sub(p1, p0), Sub(p2, p0)));

    /// <summary>Нормаль эскиза — от начала к (alongU × alongV); выдавливание
    /// <c>forward</c> идёт по ней.</summary>
    public static Point3d SketchNormal(Point3d origin, Point3d alongU, Point3d alongV) =>
        NormalOf(origin, alongU, alongV);

    /// <summary>Точка для человека: координаты по 3 знака.</summary>
    public static string Format(Point3d v) => $"({Format(v.X)}; {Format(v.Y)}; {Format(v.Z)})";

    /// <summary>Одно число для человека: 3 знака, -0 обнуляется, разделитель точка.</summary>
    public static string Format(double value)
    {
        var rounded = Math.Round(value, 3);

        // A value such as -0.0004 rounds to -0, which would print as "-0"; assigning literal 0
        // drops the sign.
        if (rounded == 0)
        {
            rounded = 0; // -0 → 0
        }

        return rounded.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>Вид плоскости под углом в ответе <c>sketch_aux_plane</c>: угол числом
    /// или выражением, базовая плоскость и ось поворота.</summary>
    public static string DescribeAngle(BasePlane plane, ParameterInput angle, AuxPlaneAxis axis)
    {
        if (!angle.IsExpression)
        {
            return $"плоскости под углом {Format(angle.Value)}° к {plane} вокруг {axis.Genitive}";
        }

        return $"плоскости под углом «{angle.Expression}» к {plane} вокруг {axis.Genitive}";
    }

    /// <summary>Вид плоскости в ответе <c>sketch_aux_plane</c> — см. <see cref="DescribeAngle"/>.</summary>
    public static string DescribePoints(IReadOnlyList<Point3d> points) =>
        "плоскости через вершины " + string.Join(", ", points.Select(Format));

    /// <summary>Хвост ответа с нормалью эскиза и его началом координат; без кадра —
    /// совет проверить направление выдавливания снимком.</summary>
    public static string DescribeNormal(SketchFrame? frame) => frame is null
        ? " Нормаль плоскости прочитать не удалось — направление выдавливания проверьте снимком."
        : $" Нормаль эскиза {Format(frame.Normal)} — туда пойдёт extrude(forward=true); " +
          $"начало координат эскиза в мире {Format(frame.Origin)}.";

    internal static Point3d Sub(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    internal static Point3d Cross(Point3d a, Point3d b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    internal static double Length(Point3d v) => Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);

    internal static double Distance(Point3d a, Point3d b) => Length(Sub(a, b));

    private static Point3d Unit(Point3d v)
    {
        var length = Length(v);

        // A zero vector, from collinear points, is returned unchanged rather than divided by zero.
        return length == 0 ? v : new Point3d(v.X / length, v.Y / length, v.Z / length);
    }
}
