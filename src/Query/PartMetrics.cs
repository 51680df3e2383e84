namespace Kompas.Mcp.Core.Query;

/// <summary>Массо-центровочные характеристики детали: объём, масса, площадь, центр масс и (необязательно) инерция.</summary>
public sealed record PartInfo
{
    /// <summary>
    /// Every figure except Inertia is required, so a PartInfo always carries volume, mass, area and
    /// centre of mass; only Inertia may be absent.
    /// </summary>
    public required double Volume { get; init; }
    public required double Mass { get; init; }
    public required double Area { get; init; }
    /// <summary>
    /// CenterX, CenterY and CenterZ are the centre-of-mass coordinates, not the centre of the
    /// bounding box.
    /// </summary>
    public required double CenterX { get; init; }
    public required double CenterY { get; init; }
    public required double CenterZ { get; init; }
    /// <summary>Моменты инерции; null — не запрашивались или недоступны.</summary>
    public InertiaInfo? Inertia { get; init; }
}

/// <summary>Моменты инерции детали — тройки значений.</summary>
public sealed record InertiaInfo
{
    /// <summary>Центральные моменты инерции.</summary>
    public required ValueTuple<double, double, double> Central { get; init; }
    /// <summary>Центральные центробежные моменты инерции.</summary>
    public required ValueTuple<double, double, double> CentralProducts { get; init; }
    /// <summary>Моменты инерции относительно начала координат.</summary>
    public required ValueTuple<double, double, double> AboutOrigin { get; init; }
    /// <summary>Главные моменты инерции.</summary>
    public required ValueTuple<double, double, double> Principal { get; init; }
    /// <summary>Первая ось; null — не задана.</summary>
    public ValueTuple<double, double, double>? Axis1 { get; init; }
    /// <summary>Вторая ось; null — не задана.</summary>
    public ValueTuple<double, double, double>? Axis2 { get; init; }
    /// <summary>Третья ось; null — не задана.</summary>
    public ValueTuple<double, double, double>? Axis3 { get; init; }
    /// <summary>Радиус инерции.</summary>
    public double GyrationRadius { get; init; }
}
