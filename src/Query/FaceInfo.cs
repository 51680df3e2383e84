/*
 * Summary record for one face. Unlike FaceDetail, it requires a non-null Area and carries no edge
 * count.
 */
namespace Kompas.Mcp.Core.Query;

public sealed record FaceInfo
{
    public required int Index { get; init; }
    public required string Type { get; init; }
    public required double Area { get; init; }
    public (double X, double Y, double Z)? Normal { get; init; }
    public (double X, double Y, double Z)? Center { get; init; }
    public (double X, double Y, double Z)? PointOnFace { get; init; }
    public FaceAxis? Axis { get; init; }
    public double? Radius { get; init; }
}
