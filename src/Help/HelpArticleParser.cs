/*
 * Turns the text of one справочник article into a HelpArticle. Line endings are normalized, the
 * first line must be the fence, and `key: value` lines are gathered up to the closing fence.
 * Everything after that fence becomes the trimmed body. Header keys match case-insensitively. id,
 * title and summary must be present and non-empty, or a FormatException naming the origin is
 * thrown. tools and tags are optional comma lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kompas.Mcp.Core.Help;

/// <summary>
/// The container of the справочник article: a `---`…`---` header of `key: value`
/// lines, and after it the body in Markdown. Parsed without an external parser.
/// </summary>
public static class HelpArticleParser
{
    private const string Fence = "---";

    /// <param name="origin">Where the article came from, for the message when the header breaks.</param>
    public static HelpArticle Parse(string text, string origin)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Converting "\r\n" first keeps '\r' out of the keys, the values and the body, which is
        // rejoined with "\n".
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != Fence)
        {
            throw new FormatException($"Статья {origin}: нет шапки — первая строка должна быть «{Fence}».");
        }

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var bodyStart = -1;
        for (var i = 1; i < lines.Length; i++)
        {
            if (lines[i].Trim() == Fence)
            {
                bodyStart = i + 1;
                break;
            }
            var colon = lines[i].IndexOf(':', StringComparison.Ordinal);
            // Only the first colon splits, so "summary: a: b" yields key "summary" and value "a:
            // b"; a line with no colon, or starting with ':', is skipped.
            if (colon > 0)
            {
                var key = lines[i][..colon].Trim();
                var value = lines[i][(colon + 1)..].Trim();
                if (key.Length > 0)
                {
                    // A repeated key overwrites the earlier value.
                    fields[key] = value;
                }
            }
        }
        // An unclosed header fails even when every required field was read.
        if (bodyStart < 0)
        {
            throw new FormatException($"Статья {origin}: шапка не закрыта строкой «{Fence}».");
        }

        return new HelpArticle
        {
            Id = Required(fields, "id", origin),
            Title = Required(fields, "title", origin),
            Summary = Required(fields, "summary", origin),
            Tools = List(fields, "tools"),
            Tags = List(fields, "tags"),
            Body = string.Join("\n", lines[bodyStart..]).Trim(),
        };
    }

    private static string Required(Dictionary<string, string> fields, string key, string origin)
    {
        // A key present with an empty value counts as missing.
        if (fields.TryGetValue(key, out var value) && value.Length > 0)
        {
            return value;
        }
        throw new FormatException($"Статья {origin}: в шапке нет обязательного поля «{key}».");
    }

    /// <summary>`[a, b]` or `a, b`.</summary>
    private static IReadOnlyList<string> List(Dictionary<string, string> fields, string key)
    {
        if (!fields.TryGetValue(key, out var value) || value.Length == 0)
        {
            return Array.Empty<string>();
        }
        var inner = value.Trim();
        if (inner.StartsWith('[') && inner.EndsWith(']'))
        {
            // "[a, , b]" becomes "a, , b", and the split options then drop the blank entry, giving
            // ["a", "b"]; "[]" yields an empty list.
            inner = inner[1..^1];
        }
        return inner
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToArray();
    }
}
