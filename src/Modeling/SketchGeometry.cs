namespace Kompas.Mcp.Core.Modeling;

/// <summary>Геометрия параметров эскиза: тот же язык параметров и те же значения, что попадут в
/// ksLineSeg/ksArc/ksRectangle. Этот модуль — только чистая математика, без обращения к API КОМПАС;
/// запись в рисунок остаётся в SketchDriver.</summary>
public static class SketchGeometry
{
    /// <summary>arcParam.direction: false (по часовой стрелке) = −1, иначе +1.</summary>
    public static short ArcDirection(bool counterClockwise) => (short)(counterClockwise ? 1 : -1);

    /// <summary>polygonParam.describe: inscribed = false — «описанный» (по описанной окружности: по умолчанию),
    /// иначе «вписанный» (по вписанной).</summary>
    public static bool PolygonDescribe(bool inscribed) => !inscribed;

    /// <summary>Сторона ребра: left = 0, right = 1, up = 2, down = 3.</summary>
    public static short RibSide(string? side) => (side is null ? null : EnumInput.Key(side, "side")) switch
    {
        "left" => 0,
        "right" => 1,
        "up" => 2,
        "down" => 3,
        _ => throw new ArgumentException(
            $"Неизвестное направление ребра: '{side}'. Ожидается left|right|up|down.", nameof(side)),
    };

    /// <summary>Проверка стороны ребра: принимает то же, что <see cref="RibSide"/>, иначе — ArgumentException.</summary>
    public static void RequireSide(string? side) => _ = RibSide(side);

    public static void RequirePositive(double value, string paramName)
    {
        // Written as !(value > 0) so that NaN is rejected too.
        if (!(value > 0))
            throw new ArgumentOutOfRangeException(paramName, value, "Значение должно быть > 0.");
    }

    public static void RequireVertexCount(int count)
    {
        if (count < 3)
            throw new ArgumentOutOfRangeException(nameof(count), count, "Число вершин должно быть >= 3.");
    }

    public static void RequireMin(int value, int min, string paramName)
    {
        if (value < min)
            throw new ArgumentOutOfRangeException(paramName, value, $"Значение должно быть >= {min}.");
    }

    public static void RequireDraftAngle(double angle, string paramName)
    {
        // Both bounds are exclusive, and NaN or ∞ fails the IsFinite test.
        if (!double.IsFinite(angle) || angle <= 0 || angle >= 90)
            throw new ArgumentOutOfRangeException(paramName, angle, "Угол уклона должен быть в (0; 90) градусов.");
    }

    public static void RequirePoints(IReadOnlyList<(double X, double Y)> points, int min, string paramName)
    {
        // The parameter name is reported on a null list, the same as for the count and coordinate
        // errors.
        ArgumentNullException.ThrowIfNull(points, paramName);
        if (points.Count < min)
            throw new ArgumentException($"Нужно минимум {min} точек, передано {points.Count}.", paramName);
        for (int i = 0; i < points.Count; i++)
        {
            // Each point is checked on its own, and the error names the first bad index.
            if (!double.IsFinite(points[i].X) || !double.IsFinite(points[i].Y))
                throw new ArgumentException($"Точка [{i}] имеет неконечную координату.", paramName);
        }
    }
}
