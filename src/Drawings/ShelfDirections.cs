/*
 * Converts a leader shelf direction between user text, the ShelfDirection enum and the COM
 * constant ksShelfDirectionEnum. Parse accepts English or Russian words and can return Auto, but
 * ToKompas maps only the four concrete directions and throws for Auto, so callers must handle Auto
 * before converting.
 */
using Kompas6Constants;

namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Направление полки выноски и его перевод в COM-константу <c>ksShelfDirectionEnum</c>.
/// </summary>
public static class ShelfDirections
{
    /// <summary>Перевести значение в COM-константу.</summary>
    public static ksShelfDirectionEnum ToKompas(ShelfDirection direction) => direction switch
    {
        ShelfDirection.Right => ksShelfDirectionEnum.ksLSRight,
        ShelfDirection.Left => ksShelfDirectionEnum.ksLSLeft,
        ShelfDirection.Up => ksShelfDirectionEnum.ksLSUp,
        ShelfDirection.Down => ksShelfDirectionEnum.ksLSDown,
        _ => throw new ArgumentOutOfRangeException(
            nameof(direction), direction, "ShelfDirection.Auto не имеет COM-значения (направление не задаётся).")
    };

    /// <summary>Разобрать значение: auto/right/left/вверх/вниз, прочее — ошибка.</summary>
    public static ShelfDirection Parse(string value)
    {
        // A null value is rejected here with ArgumentNullException, before any key lookup.
        ArgumentNullException.ThrowIfNull(value);
        // An unmatched key throws an ArgumentException that quotes the raw value and lists the
        // accepted words.
        return EnumInput.Key(value, "shelfDirection") switch
        {
            "auto" or "авто" => ShelfDirection.Auto,
            "right" or "вправо" => ShelfDirection.Right,
            "left" or "влево" => ShelfDirection.Left,
            "вверх" or "up" => ShelfDirection.Up,
            "down" or "вниз" => ShelfDirection.Down,
            _ => throw new ArgumentException(
                $"Неизвестное направление полки '{value}'. Допустимо: auto/авто, right/вправо, " +
                "left/влево, up/вверх, down/вниз.", nameof(value))
        };
    }
}
