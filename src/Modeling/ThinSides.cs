namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Разбор строковой стороны тонкой стенки.
/// </summary>
public static class ThinSides
{
    /// <summary>
    /// Разбор строкового <paramref name="value"/>. Неизвестная сторона — отказ.
    /// </summary>
    public static ThinSide Parse(string? value) =>
        EnumInput.Key(value, "thinSide") switch
        {
            "outward" or "out" or "" => ThinSide.Outward,
            "inward" or "in" => ThinSide.Inward,
            "middle" or "both" => ThinSide.Both,
            _ => throw new ArgumentException(
                $"Неизвестная сторона стенки '{value}'. Допустимо: outward | inward | both.",
                nameof(value)),
        };
}
