namespace Kompas.Mcp.Core.Query;

/// <summary>Канонические значения выпуклости ребра.</summary>
public static class EdgeConvexity
{
    /// <summary>Выпуклое ребро.</summary>
    public const string Convex = "convex";

    /// <summary>Вогнутое ребро.</summary>
    public const string Concave = "concave";

    /// <summary>Гладкое ребро.</summary>
    public const string Smooth = "smooth";

    /// <summary>
    /// Канон по типу угла: <c>1</c> — выпуклое, <c>-1</c> — вогнутое, <c>0</c> — гладкое; прочее — <c>null</c>.
    /// </summary>
    public static string? FromAngleType(int angleType) => angleType switch
    {
        1 => Convex,
        -1 => Concave,
        0 => Smooth,
        _ => null,
    };

    /// <summary>
    /// Приводит входное значение к канону (без учёта регистра и пробелов по краям); пустое — <c>null</c>.
    /// </summary>
    /// <exception cref="ArgumentException">Значение не из <c>convex | concave | smooth</c>.</exception>
    public static string? Parse(string? value)
    {
        // Null, empty or whitespace-only input means "no constraint", so it yields null instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Trimming and invariant lowercasing make " Convex " parse as "convex" under any current
        // culture.
        var normalized = value.Trim().ToLowerInvariant();
        // Only the three canonical constants pass, so callers can compare the result ordinally.
        if (normalized is not (Convex or Concave or Smooth))
            throw new ArgumentException("convexity=\"" + value + "\" неизвестно: допустимо convex | concave | smooth.");

        return normalized;
    }
}
