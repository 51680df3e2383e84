namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Разбор входного пространственного контура <c>Point3dInput[]</c> в список <see cref="Point3d"/>.
/// Null/пустой вход отдаётся как пустой список.
/// </summary>
public static class Point3dInputs
{
    /// <summary>
    /// Каждая точка должна быть непустой и иметь конечные координаты; порядок точек сохраняется.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Point3d> Parse(
        System.Collections.Generic.IReadOnlyList<Point3dInput>? points,
        string parameterName = "points"
    )
    {
        // Null and empty both return an empty list, not an error. No minimum point count is
        // enforced here.
        if (points == null || points.Count == 0)
        {
            return System.Array.Empty<Point3d>();
        }

        var result = new System.Collections.Generic.List<Point3d>(points.Count);
        for (int i = 0; i < points.Count; i++)
        {
            // A null element throws with its zero-based index, so the third point is reported as
            // [2].
            var point =
                points[i]
                ?? throw new System.ArgumentException($"Точка [{i}] пустая.", parameterName);
            // One non-finite coordinate rejects the whole list, and no partial result is returned.
            if (
                !double.IsFinite(point.X)
                || !double.IsFinite(point.Y)
                || !double.IsFinite(point.Z)
            )
            {
                throw new System.ArgumentException(
                    $"Точка [{i}]: координаты должны быть конечными числами.",
                    parameterName
                );
            }
            result.Add(new Point3d(point.X, point.Y, point.Z));
        }
        return result;
    }
}
