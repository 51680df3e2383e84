namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Разбор и геометрия выравнивания надписи по точке якоря.
/// </summary>
public static class TextAligns
{
    /// <summary>
    /// Разбор строкового выравнивания по горизонтали: <c>"left"</c> (по умолчанию,
    /// обычное поведение) | <c>"center"</c> | <c>"right"</c>.
    /// </summary>
    public static TextAlign Parse(string? value, string parameterName = "align") =>
        EnumInput.Key(value, parameterName) switch
        {
            "" or "left" => TextAlign.Left,
            "center" or "centre" or "middle" => TextAlign.Center,
            "right" => TextAlign.Right,
            _ => throw new ArgumentException(
                $"Неизвестное выравнивание «{value}». Допустимо: left | center | right.", parameterName),
        };

    /// <summary><see cref="Parse(string, string)"/> для ВЕРТИКАЛЬНОГО выравнивания.</summary>
    public static TextVAlign ParseVertical(string? value, string parameterName = "vAlign") =>
        EnumInput.Key(value, parameterName) switch
        {
            "baseline" or "" => TextVAlign.Baseline,
            "bottom" => TextVAlign.Bottom,
            "middle" or "center" or "centre" => TextVAlign.Middle,
            "top" => TextVAlign.Top,
            _ => throw new ArgumentException(
                $"Неизвестное вертикальное выравнивание «{value}». Допустимо: baseline | bottom | middle | top.",
                parameterName),
        };

    /// <summary>
    /// Сдвиг надписи, чтобы её габарит лёг на якорь: <paramref name="box"/> — габарит
    /// глифов, <paramref name="anchor"/> — точка якоря.
    /// </summary>
    public static (double X, double Y) Offset(
        (double MinX, double MinY, double MaxX, double MaxY) box,
        (double X, double Y) anchor,
        TextAlign align,
        TextVAlign vAlign)
    {
        // Left returns 0, so the text stays where it was placed. Center example: box X 2…12 with
        // anchor X 20 gives dx = 20 − 7 = 13, so the box becomes 15…25. Right with the same
        // numbers gives dx = 8.
        var dx = align switch
        {
            TextAlign.Center => anchor.X - (box.MinX + box.MaxX) / 2,
            TextAlign.Right => anchor.X - box.MaxX,
            _ => 0, // TextAlign.Left — левый нижний угол КАК ОН ЕСТЬ
        };
        // Baseline returns 0, so the text keeps its placed position. The other cases move MinY,
        // the middle of the box, or MaxY onto anchor Y. The box must use the same coordinates as
        // the anchor.
        var dy = vAlign switch
        {
            TextVAlign.Bottom => anchor.Y - box.MinY,
            TextVAlign.Middle => anchor.Y - (box.MinY + box.MaxY) / 2,
            TextVAlign.Top => anchor.Y - box.MaxY,
            _ => 0, // TextVAlign.Baseline — как ставит команда, без сдвига
        };
        return (dx, dy);
    }
}
