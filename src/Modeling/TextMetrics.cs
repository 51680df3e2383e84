using System.Globalization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Геометрия надписи: ширина ячейки текста и габарит его глифов (если он известен).
/// </summary>
public readonly record struct TextMetrics(double Advance, (double MinX, double MinY, double MaxX, double MaxY)? Box)
{
    /// <summary>
    /// Одна содержательная строка: габарит глифов и ширина ячейки в мм.
    /// </summary>
    public string Describe(string text)
    {
        // Empty or null text gives a generic subject with no quoted text.
        var subject = string.IsNullOrEmpty(text) ? "надпись" : $"надпись «{text}»";
        var advance = F(Advance);
        // With no glyph box, only the cell width is reported.
        if (Box is not { } box)
            return $"{subject} — ширина ячейки {advance} мм (габарит глифов КОМПАС не отдал)";

        var width = F(box.MaxX - box.MinX);
        var height = F(box.MaxY - box.MinY);
        return $"{subject} — глифы X {F(box.MinX)}…{F(box.MaxX)}, Y {F(box.MinY)}…{F(box.MaxY)} " +
               $"({width} × {height} мм), ширина ячейки {advance} мм";
    }

    /// <summary>
    /// The invariant culture always prints a point as the decimal separator, whatever the server
    /// locale. F2 rounds to two places: 3.456 → "3.46".
    /// </summary>
    private static string F(double value) => value.ToString("F2", CultureInfo.InvariantCulture);
}
