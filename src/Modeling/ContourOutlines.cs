namespace Kompas.Mcp.Core.Modeling;

/// <summary>Closed polygonal loops, plus a count of ignored items and open chains and notes kept for diagnostics.</summary>
public sealed record ContourOutlines(
    IReadOnlyList<IReadOnlyList<(double X, double Y)>> Loops,
    int Ignored,
    IReadOnlyList<string>? Open,
    IReadOnlyList<string>? Notes);
