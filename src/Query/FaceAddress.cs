namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Место вставки компонента по индексу грани.
/// </summary>
public readonly record struct FaceAddress
{
    /// <summary>Индекс грани.</summary>
    public required int Index { get; init; }

    /// <summary>Координата X места вставки.</summary>
    public required double X { get; init; }

    /// <summary>Координата Y места вставки.</summary>
    public required double Y { get; init; }

    /// <summary>Координата Z места вставки.</summary>
    public required double Z { get; init; }

    /// <summary>Площадь грани; <c>0</c> — неизвестна.</summary>
    public required double Area { get; init; }

    /// <summary>Лежит ли место вставки на грани.</summary>
    public required bool OnFace { get; init; }

    /// <summary>
    /// Совпадает ли фактическая площадь с ожидаемой с допуском 1 % от большей из двух.
    /// </summary>
    /// <returns><c>true</c> — площади совпадают либо одна из них неизвестна (не больше нуля).</returns>
    public bool AreaMatches(double actual)
    {
        // A non-positive area on either side counts as unknown, and the check passes.
        if (this.Area <= 0 || actual <= 0)
            return true;
        // Example: 100 vs 101 differ by 1, within 1.01, so they match; 100 vs 102 differ by 2,
        // beyond 1.02, so they don't.
        return Math.Abs(actual - this.Area) <= 0.01 * Math.Max(this.Area, actual);
    }
}
