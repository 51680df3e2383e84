/*
 * Records that carry the data gathered for a single face. FaceDetail allows Area and EdgeCount to
 * be unknown, and FaceAxis pairs a point with a direction.
 */
namespace Kompas.Mcp.Core.Query;

public sealed record FaceAxis
{
    public required (double X, double Y, double Z) Point { get; init; }
    public required (double X, double Y, double Z) Direction { get; init; }
}

public sealed record FaceDetail
{
    public required int Index { get; init; }
    public required string Type { get; init; }
    public required double? Area { get; init; }
    public (double X, double Y, double Z)? Normal { get; init; }
    public (double X, double Y, double Z)? Center { get; init; }
    public (double X, double Y, double Z)? PointOnFace { get; init; }
    public double? Radius { get; init; }
    public FaceAxis? Axis { get; init; }
    /// <summary>
    /// Both EdgeCount and Area are required but nullable, so every initializer must set them
    /// explicitly, even when the value is null.
    /// </summary>
    public required int? EdgeCount { get; init; }
}
