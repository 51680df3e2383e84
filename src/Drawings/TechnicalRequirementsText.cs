using System.Text.RegularExpressions;

namespace Kompas.Mcp.Core.Drawings;

public static partial class TechnicalRequirementsText
{
    /// <summary>
    /// Needs whitespace after '.' or ')': "1. Text" counts, but "1.5 мм" and a bare "1." at the end
    /// of a line do not.
    /// </summary>
    [GeneratedRegex(@"^\s*\d+\s*[.)]\s", RegexOptions.CultureInvariant)]
    private static partial Regex NumberedItem();

    /// <summary>
    /// Строк в тексте (без пустых строк в начале и в конце). Пустой текст — 0.
    /// </summary>
    public static int CountLines(string? text)
    {
        string normalized = Normalize(text);
        // Blank lines inside the text still count, e.g. "a\n\nb" gives 3.
        return normalized.Length == 0 ? 0 : normalized.Split('\n').Length;
    }

    /// <summary>
    /// Пункты — строки с явным номером: "1.", "2)" и т.д. Если нумерованных строк нет,
    /// пунктом считается каждая непустая строка.
    /// </summary>
    public static int CountItems(string? text)
    {
        string normalized = Normalize(text);
        if (normalized.Length == 0)
        {
            return 0;
        }
        string[] lines = normalized.Split('\n');
        int numbered = lines.Count(l => NumberedItem().IsMatch(l));
        // With no numbered lines, every non-blank line counts as an item.
        return numbered > 0 ? numbered : lines.Count(l => l.Trim().Length > 0);
    }

    /// <summary>Человекочитаемое "сколько получилось": пункты и фактическое число строк.</summary>
    public static string Describe(string? text)
    {
        int items = CountItems(text);
        int lines = CountLines(text);
        // The line count is shown only when it differs from the item count.
        return items == lines ? $"{items} пункт(ов)" : $"{items} пункт(ов), {lines} строк(и)";
    }

    /// <summary>
    /// Only '\n' is stripped at the ends, so a trailing line of spaces still counts. A lone '\r' is
    /// not converted.
    /// </summary>
    private static string Normalize(string? text) =>
        (text ?? string.Empty).Replace("\r\n", "\n").Trim('\n');
}
