using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Kompas.Mcp.Core.Help;

/// <summary>
/// The справочник the agent asks instead of guessing.
///
/// Articles travel inside the DLL as embedded resources, so no path is needed to find
/// them. An article added to the folder is in the library with no code edited.
/// </summary>
public sealed class HelpLibrary
{
    /// <summary>
    /// Resource names are this prefix followed by the file name. Origin strips the prefix, so a
    /// message names e.g. "sketch.md".
    /// </summary>
    private const string ResourcePrefix = "Kompas.Mcp.Core.Help.articles.";

    private readonly IReadOnlyDictionary<string, HelpArticle> _byId;

    /// <summary>The library of the installed DLL: the EmbeddedResource articles.</summary>
    public HelpLibrary()
        : this(LoadEmbedded(), fromResources: true)
    {
    }

    public static HelpLibrary FromArticles(IEnumerable<HelpArticle> articles)
    {
        return new HelpLibrary(articles, fromResources: false);
    }

    private HelpLibrary(IEnumerable<HelpArticle> articles, bool fromResources)
    {
        ArgumentNullException.ThrowIfNull(articles);
        // Ids compare case-insensitively, so "Sketch" and "sketch" are the same id and the second
        // one throws.
        var byId = new Dictionary<string, HelpArticle>(StringComparer.OrdinalIgnoreCase);
        foreach (var article in articles)
        {
            if (!byId.TryAdd(article.Id, article))
            {
                throw new InvalidOperationException(
                    $"Справочник: идентификатор «{article.Id}» занят двумя статьями.");
            }
        }
        // Only the embedded library must be non-empty. FromArticles accepts an empty sequence and
        // then finds nothing.
        if (fromResources && byId.Count == 0)
        {
            // An empty справочник in the installed DLL must not pass for a working one:
            // the agent would conclude the knowledge is not in it.
            throw new InvalidOperationException(
                "Справочник пуст: в сборке нет ресурсов Kompas.Mcp.Core.Help.articles.*.md. Проверьте EmbeddedResource в Kompas.Mcp.Core.csproj.");
        }
        _byId = byId;
    }

    /// <summary>
    /// The ordinal sort by Id gives listings and search the same order on every call; each access
    /// builds a new list.
    /// </summary>
    public IReadOnlyList<HelpArticle> Articles =>
        _byId.Values.OrderBy(a => a.Id, StringComparer.Ordinal).ToList();

    public int Count => _byId.Count;

    public HelpArticle? Get(string topic)
    {
        return string.IsNullOrWhiteSpace(topic)
            ? null
            : _byId.GetValueOrDefault(topic.Trim());
    }

    /// <summary>
    /// Articles whose tools list names the tool.
    /// </summary>
    public IReadOnlyList<HelpArticle> ForTool(string tool)
    {
        if (string.IsNullOrWhiteSpace(tool))
        {
            return [];
        }
        var name = tool.Trim();
        return Articles
            .Where(a => a.Tools.Any(t => t.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    public IReadOnlyList<HelpHit> Find(string query, int limit = 5)
    {
        return HelpSearch.Find(Articles, query, limit);
    }

    /// <summary>
    /// This is a lazy iterator: resources are read while the constructor enumerates them, so a
    /// broken article throws from the constructor.
    /// </summary>
    private static IEnumerable<HelpArticle> LoadEmbedded()
    {
        var assembly = typeof(HelpLibrary).Assembly;
        // The ordinal sort fixes the load order, so a duplicate-id error always names the same
        // article as the second.
        var names = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                     && n.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n, StringComparer.Ordinal);
        foreach (var name in names)
        {
            using var stream = assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException($"Справочник: ресурс {name} не читается.");
            using var reader = new StreamReader(stream);
            yield return HelpArticleParser.Parse(reader.ReadToEnd(), Origin(name));
        }
    }

    private static string Origin(string resourceName) =>
        resourceName[ResourcePrefix.Length..];
}
