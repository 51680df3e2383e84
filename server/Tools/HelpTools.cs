/*
 * Serves the help tool from services.Help. A non-blank query takes precedence and returns matching
 * articles with excerpts. Otherwise a topic is looked up first as an article id and then as a tool
 * name. Every miss and an empty request fall back to the table of contents built by Index.
 */
using System.ComponentModel;
using System.Text;
using Kompas.Mcp.Core.Help;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Справочник (src/Help).</summary>
[McpServerToolType]
public sealed class HelpTools(KompasServices services)
{
    [McpServerTool(Name = "help", ReadOnly = true), Description("Справочник сервера. topic — статья по идентификатору или статьи об инструменте по его имени; query — поиск по словам; без параметров — оглавление.")]
    public string Help(
        [Description("Идентификатор статьи (из оглавления) или имя инструмента.")] string? topic = null,
        [Description("Вопрос или слова для поиска по справочнику.")] string? query = null)
    {
        var library = services.Help;
        // Because the query is checked first, a topic given together with a query is ignored.
        if (!string.IsNullOrWhiteSpace(query))
        {
            var hits = library.Find(query);
            if (hits.Count == 0)
                return $"По запросу «{query}» ничего не найдено.\n\n" + Index(library);
            var text = new StringBuilder($"Найдено по запросу «{query}»:\n");
            foreach (var hit in hits)
                text.Append($"\n{hit.Article.IndexLine()}\n  {hit.Excerpt}\n");
            return text.Append("\nСтатья целиком — help(topic=\"<id>\").").ToString();
        }
        if (string.IsNullOrWhiteSpace(topic))
            return Index(library);
        // An article id wins over a tool name, so a topic equal to both returns the article body.
        if (library.Get(topic) is { } article)
            return article.Body;
        var about = library.ForTool(topic);
        if (about.Count > 0)
            return $"Статьи об инструменте {topic.Trim()}:\n" + string.Join("\n", about.Select(a => a.IndexLine()))
                + "\n\nСтатья целиком — help(topic=\"<id>\").";
        return $"Статьи «{topic.Trim()}» нет.\n\n" + Index(library);
    }

    /// <summary>
    /// Lists one IndexLine per article in the order the library enumerates them.
    /// </summary>
    private static string Index(HelpLibrary library) =>
        "Оглавление справочника (help(topic=\"<id>\") — статья целиком):\n"
        + string.Join("\n", library.Articles.Select(a => a.IndexLine()));
}
