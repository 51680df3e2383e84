using System;
using System.Collections.Generic;

namespace Kompas.Mcp.Core.Help;

/// <summary>
/// One article of the K3 справочник.
/// </summary>
public sealed record HelpArticle
{
    /// <summary>
    /// This is the library key, compared case-insensitively. The parser never produces an empty Id,
    /// Title or Summary.
    /// </summary>
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Summary { get; init; }
    /// <summary>The tools the article tells about.</summary>
    public IReadOnlyList<string> Tools { get; init; } = Array.Empty<string>();
    /// <summary>Topic words the article answers by, whatever its title.</summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    /// <summary>The article text in Markdown.</summary>
    public required string Body { get; init; }

    /// <summary>One line of the справочник index.</summary>
    public string IndexLine() => $"{Id} — {Summary}";
}
