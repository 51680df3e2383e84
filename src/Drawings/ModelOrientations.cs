/*
 * Turns text naming a main-view orientation, in English or Russian, into a KOMPAS view-name string
 * such as "#Спереди". Unknown values throw an ArgumentException that lists Known.
 */
namespace Kompas.Mcp.Core.Drawings;

public static class ModelOrientations
{
    public static string Known => "front | back | top | bottom | left | right | iso";

    /// <summary>
    /// An empty key selects the front view, so "" gives "#Спереди".
    /// </summary>
    public static string ToKompas(string? value) => EnumInput.Key(value, "views") switch
    {
        "front" or "спереди" or "" => "#Спереди",
        "сзади" or "back" or "rear" => "#Сзади",
        "top" or "up" or "сверху" => "#Сверху",
        "снизу" or "down" or "bottom" => "#Снизу",
        "слева" or "left" => "#Слева",
        "right" or "справа" => "#Справа",
        "iso" or "isometry" or "изометрия" => "#Изометрия XYZ",
        _ => throw new ArgumentException(
            $"Неизвестная ориентация главного вида '{value}'. Допустимо: {Known}.", nameof(value))
    };
}
