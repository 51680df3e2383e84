using System.Globalization;
using System.Text.RegularExpressions;

namespace Kompas.Mcp.Core.Conversion;

/// <summary>
/// Какие цвета и прозрачность записаны в STEP-файл (COLOUR_RGB, DRAUGHTING_PRE_DEFINED_COLOUR,
/// SURFACE_STYLE_TRANSPARENT) — то, что получит другая САПР. Читается только сам файл, без КОМПАС.
/// </summary>
public static class StepColors
{
    /// <summary>Сколько цветов назвать поимённо; остальные — многоточием.</summary>
    private const int Shown = 5;

    private const string Real = @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?";

    private static readonly Regex Rgb = new(
        @"\bCOLOUR_RGB\s*\(\s*'(?:[^']|'')*'\s*,\s*(?<r>" + Real + @")\s*,\s*(?<g>" + Real + @")\s*,\s*(?<b>" + Real + @")\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Named = new(
        @"\bDRAUGHTING_PRE_DEFINED_COLOUR\s*\(\s*'(?<name>(?:[^']|'')*)'\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Transparent = new(
        @"\bSURFACE_STYLE_TRANSPARENT\s*\(\s*(?<t>" + Real + @")\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Сводка для ответа, например «цветов в файле: 2 (#909090, #FF0000), прозрачных стилей: 1» или «цветов
    /// в файле нет»; для нечитаемого файла или не STEP — почему. Пустая строка — сказать нечего (путь не задан).
    /// </summary>
    public static string Summarize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "";

        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return $"файл не прочитался: {ex.Message}";
        }
        if (!text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("ISO-10303-21", StringComparison.Ordinal))
            return "содержимое не похоже на STEP: нет заголовка ISO-10303-21";

        // Одинаковые цвета разных стилей называются один раз, в порядке появления.
        var colours = new List<string>();
        foreach (Match m in Rgb.Matches(text))
            AddDistinct(colours, "#" + Channel(m.Groups["r"].Value) + Channel(m.Groups["g"].Value) + Channel(m.Groups["b"].Value));
        foreach (Match m in Named.Matches(text))
            AddDistinct(colours, m.Groups["name"].Value.Replace("''", "'"));

        int transparent = Transparent.Matches(text)
            .Count(m => double.Parse(m.Groups["t"].Value, NumberStyles.Float, CultureInfo.InvariantCulture) > 0);

        string summary = colours.Count == 0
            ? "цветов в файле нет"
            : $"цветов в файле: {colours.Count} ({string.Join(", ", colours.Take(Shown))}{(colours.Count > Shown ? ", …" : "")})";
        return transparent > 0 ? $"{summary}, прозрачных стилей: {transparent}" : summary;
    }

    private static void AddDistinct(List<string> colours, string colour)
    {
        if (!colours.Contains(colour, StringComparer.OrdinalIgnoreCase))
            colours.Add(colour);
    }

    /// <summary>Доля 0…1 — две шестнадцатеричные цифры; вне диапазона — ближайшая граница.</summary>
    private static string Channel(string value)
    {
        double share = Math.Clamp(double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture), 0, 1);
        return ((int)Math.Round(share * 255)).ToString("X2", CultureInfo.InvariantCulture);
    }
}
