namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Одно тело детали.
/// </summary>
public sealed record BodyInfo
{
    /// <summary>Порядковый индекс тела.</summary>
    public required int Index { get; init; }

    /// <summary>Тело сплошное.</summary>
    public required bool IsSolid { get; init; }

    /// <summary>Число граней тела.</summary>
    public required int FaceCount { get; init; }

    /// <summary>Габарит тела; <c>null</c>, если его нет.</summary>
    public (double X1, double Y1, double Z1, double X2, double Y2, double Z2)? Box { get; init; }
}
