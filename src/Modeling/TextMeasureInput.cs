namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Одна надпись ТОЛЬКО для ИЗМЕРЕНИЯ: разбор текста делегируется тому же
/// <see cref="SketchEntityInputs.Parse"/>, что и создание эскиза; точка вставки
/// подставляется фиксированно нулевая.
/// </summary>
public static class TextMeasureInput
{
    public static SketchEntity For(
        string text, double height, string? fontName = null, double widthFactor = 1.0,
        bool bold = false, bool italic = false)
    {
        // These checks run before parsing, so a bad value names height or widthFactor.
        SketchGeometry.RequirePositive(height, nameof(height));
        SketchGeometry.RequirePositive(widthFactor, nameof(widthFactor));
        // One input yields one entity to measure. Its insertion point is fixed at 0,0, so the
        // measured box is relative to the origin.
        return SketchEntityInputs.Parse([new SketchEntityInput
        {
            Type = "text",
            Points = [new SketchPoint(0, 0)],
            Text = text,
            Height = height,
            FontName = fontName,
            WidthFactor = widthFactor,
            Bold = bold,
            Italic = italic,
        }])[0];
    }
}
