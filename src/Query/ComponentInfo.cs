namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Один компонент сборки: имя, обозначение, файл, размеры и пространственное размещение.
/// </summary>
public sealed record ComponentInfo
{
    public required int Index { get; init; }
    public required string Name { get; init; }
    public required string Marking { get; init; }
    public required string FileName { get; init; }
    public required bool IsDetail { get; init; }
    public required double SizeX { get; init; }
    public required double SizeY { get; init; }
    public required double SizeZ { get; init; }
    public double OriginX { get; init; }
    public double OriginY { get; init; }
    public double OriginZ { get; init; }
    public double RotationX { get; init; }
    public double RotationY { get; init; }
    public double RotationZ { get; init; }
    public bool IsMirrored { get; init; }
    public bool HasPlacement { get; init; }
    /// <summary>
    /// HasOrientation gates IsRotated. Without it, mirroring and angles are ignored, and the
    /// component counts as not rotated.
    /// </summary>
    public bool HasOrientation { get; init; }
    public bool IsFixed { get; init; }
    public bool HasFixedState { get; init; }

    /// <summary>
    /// Компонент отзеркален или повёрнут хоть вокруг одной оси. Углы сравниваются не с нулём,
    /// а с малым допуском.
    /// </summary>
    public bool IsRotated => HasOrientation &&
        (IsMirrored || Math.Abs(RotationX) > AngleEpsilon || Math.Abs(RotationY) > AngleEpsilon ||
         Math.Abs(RotationZ) > AngleEpsilon);

    /// <summary>
    /// Angles at or under this magnitude, such as floating-point residue near 1e-9, count as zero.
    /// </summary>
    private const double AngleEpsilon = 1e-6;
}
