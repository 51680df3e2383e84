namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Разбор поля «сторона стрелок» (<see cref="ArrowSide.Left"/>/
/// <see cref="ArrowSide.Right"/>) в флаг <c>iLeft</c>. Разбор — как в <see cref="SectionKinds"/>.
/// </summary>
public static class ArrowSides
{
    /// <summary>Допустимые значения поля — для текста ошибки.</summary>
    public const string Known = "left (слева по направлению ломаной) | right (справа)";

    /// <summary>Сторона: пустое → <see cref="ArrowSide.Left"/>;
    /// неизвестное → ошибка до обращения к КОМПАС.</summary>
    public static ArrowSide Parse(string value)
    {
        // Receives the value untrimmed and possibly null, before null is replaced by empty.
        EnumInput.RejectPackedJson(value, "arrowSide");
        // Null, empty and whitespace-only input default to Left, which becomes iLeft = true.
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0)
            return ArrowSide.Left;

        // Case-insensitive through invariant lowering, so "СЛЕВА" and "Left" both match.
        return raw.ToLowerInvariant() switch
        {
            "left" or "слева" => ArrowSide.Left,
            "right" or "справа" => ArrowSide.Right,
            _ => throw new ArgumentException(
                $"Неизвестная сторона стрелок '{value}'. Допустимо: {Known}.", nameof(value)),
        };
    }

    /// <summary><value>true</value> — слева, <value>false</value> — справа (iLeft).</summary>
    public static bool ToKompas(ArrowSide side) => side == ArrowSide.Left;
}
