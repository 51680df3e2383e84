using System.Text.RegularExpressions;

namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Разбор ячеек штампа с живыми полями вида <c>^(#N~…)</c>.
/// </summary>
public static partial class StampMacroText
{
    /// <summary>
    /// Anchored at the start. The shown part runs from '~' to the first ')', so a ')' inside it
    /// cuts it short, and anything after the closing ')' is ignored.
    /// </summary>
    [GeneratedRegex(@"^\^\(#\d+~(?<shown>[^)]*)\)", RegexOptions.CultureInvariant)]
    private static partial Regex MacroHead();

    /// <summary>
    /// Текст, который виден в графе с живым полем: для <c>^(#N~текст)</c> — "текст".
    /// Ячейка без живого поля возвращается как есть.
    /// </summary>
    public static string Visible(string? raw)
    {
        string text = raw ?? string.Empty;
        System.Text.RegularExpressions.Match match = MacroHead().Match(text);
        // Only the shown part of a macro is trimmed; plain text comes back untrimmed.
        return match.Success ? match.Groups["shown"].Value.Trim() : text;
    }

    /// <summary>Ячейка — живое поле (<c>^(#N~…)</c>).</summary>
    public static bool IsMacro(string? raw) => MacroHead().IsMatch(raw ?? string.Empty);
}
