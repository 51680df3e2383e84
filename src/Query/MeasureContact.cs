namespace Kompas.Mcp.Core.Query;

/// <summary>
///     <c>measure_contact</c>: точка касания по результату измерения
///     <see cref="MeasureResult" />. Нулевой зазор сам по себе не различает
///     касание и взаимопроникновение — см. <see cref="ZeroGapNote" />.
/// </summary>
public static class MeasureContact
{
    /// <summary>
    ///     Допуск совпадения координат ближайших точек.
    /// </summary>
    private const double Tolerance = 0.001;

    /// <summary>
    ///     Нулевой зазор одинаково означает и касание, и взаимопроникновение —
    ///     различает их только проверка интерференции.
    /// </summary>
    public const string ZeroGapNote =
        "Нулевой зазор одинаково означает и касание, и взаимопроникновение — " +
        "различает их только assembly_check_interference(componentIndex1, componentIndex2).";

    /// <summary>
    ///     Точка касания: только при нулевом минимальном расстоянии и
    ///     совпадении обеих ближайших точек в пределах допуска — иначе
    ///     <c>null</c>.
    /// </summary>
    public static (double X, double Y, double Z)? Point(MeasureResult m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Exact zero only: any nonzero gap, however small, gives null. The tolerance applies only
        // to the points below.
        if (m.MinDistance != 0)
        {
            return null;
        }

        // Both nearest points are required; if either is missing the result is null.
        if (m.MinPoint1 is not var (x1, y1, z1) || m.MinPoint2 is not var (x2, y2, z2))
        {
            return null;
        }

        // Each axis is checked on its own: offsets of 0.0008 on all three still match. The point
        // on the first object is returned.
        return Math.Abs(x1 - x2) > Tolerance || Math.Abs(y1 - y2) > Tolerance || Math.Abs(z1 - z2) > Tolerance
            ? null
            : (x1, y1, z1);
    }
}
