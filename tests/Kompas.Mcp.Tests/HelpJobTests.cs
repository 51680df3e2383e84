/*
 * Asks the server's help tool for each of several articles, the index, tool-linked articles, a
 * text search and an unknown topic. Each reply is checked by its opening text or by a line it must
 * contain.
 */
namespace Kompas.Mcp.Tests;

/// <summary>Справочник через сервер: статья, оглавление, статьи об инструменте, поиск, неизвестная тема.</summary>
public sealed class HelpJobTests
{
    [Fact]
    public async Task HelpAnswersTopicIndexToolQueryAndUnknownTopic()
    {
        await using var server = await ServerHarness.StartAsync();
        // Each listed article renders starting with a Markdown heading.
        foreach (var id in new[] { "build-handles", "sketch-dimensions", "drawing-dimensions", "auxiliary-planes", "contour-cleanup" })
            Assert.StartsWith("# ", await server.OkAsync("help", new { topic = id }));
        Assert.Contains("sk_", await server.OkAsync("help", new { topic = "build-handles" }));
        var index = await server.OkAsync("help");
        Assert.Contains("contour-cleanup — ", index);
        // A tool name given as the topic answers with the articles that mention that tool.
        Assert.Contains("sketch-dimensions — ", await server.OkAsync("help", new { topic = "sketch_update" }));
        Assert.StartsWith("Найдено по запросу", await server.OkAsync("help", new { query = "minSegment порог" }));
        var unknown = await server.OkAsync("help", new { topic = "nope" });
        // An unknown topic is not an error; the reply says so and goes on to list the articles
        // that exist.
        Assert.StartsWith("Статьи «nope» нет", unknown);
        Assert.Contains("build-handles — ", unknown);
    }
}
