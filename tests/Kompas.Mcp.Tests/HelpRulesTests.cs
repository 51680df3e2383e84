/*
 * Tests the help library's pure rules. HelpArticleParser reads a front-matter header and a body.
 * HelpSearch splits queries into words, scores articles by field, drops weak hits and cuts
 * excerpts. HelpLibrary rejects duplicate ids and looks articles up by id or by tool. Articles are
 * built in memory, so the expected numbers come straight from the cases.
 */
using Kompas.Mcp.Core.Help;

namespace Kompas.Mcp.Tests;

/// <summary>Правила справочника без ресурсов: шапка статьи, ранжирование поиска, слова запроса, библиотека.</summary>
public sealed class HelpRulesTests
{
    /// <summary>
    /// Splits a "|"-joined list and drops empty parts, so "" stands for an empty list.
    /// </summary>
    private static string[] L(string joined) => joined.Split('|', StringSplitOptions.RemoveEmptyEntries);

    private static HelpArticle Art(string id, string title = "", string summary = "", string tools = "", string tags = "", string body = "") =>
        new() { Id = id, Title = title, Summary = summary, Tools = L(tools), Tags = L(tags), Body = body };

    [Theory]
    // Lists with and without brackets; body trimmed.
    [InlineData("---\nid: a\ntitle: T\nsummary: s\ntools: [sk_a, sk_b]\ntags: x , y\n---\n\n  Body  \n\n", "T", "sk_a|sk_b", "x|y", "Body")]
    // CRLF, fences with spaces, key case-insensitive, split at the first colon, last repeated key wins, junk lines skipped.
    [InlineData("  ---  \r\nID: a\r\ntitle: first\r\ntitle: A: B\r\nnot a field\r\n: orphan\r\nsummary: s\r\n---\r\nline1\r\nline2", "A: B", "", "", "line1\nline2")]
    // Empty entries dropped; brackets removed only as a pair; a later fence stays in the body.
    [InlineData("---\nid: a\ntitle: T\nsummary: s\ntools: [a, , b]\ntags: [x\n---\nA\n---\nB", "T", "a|b", "[x", "A\n---\nB")]
    // Empty lists and an empty body.
    [InlineData("---\nid: a\ntitle: T\nsummary: s\ntools: []\ntags:\n---", "T", "", "", "")]
    public void ParserReadsHeaderListsAndBody(string text, string title, string tools, string tags, string body)
    {
        // The second argument is the source name, which appears only in error messages.
        var article = HelpArticleParser.Parse(text, "x.md");
        // Every case uses id "a" and summary "s", so only title, lists and body vary.
        Assert.Equal(("a", title, "s", body), (article.Id, article.Title, article.Summary, article.Body));
        Assert.Equal(L(tools), article.Tools);
        Assert.Equal(L(tags), article.Tags);
    }

    [Theory]
    [InlineData("", "нет шапки — первая строка должна быть «---».")]
    [InlineData("\n---\nid: a\ntitle: T\nsummary: s\n---\n", "нет шапки — первая строка должна быть «---».")]
    [InlineData("---\nid: a\ntitle: T\nsummary: s\nbody", "шапка не закрыта строкой «---».")]
    [InlineData("---\n---\n", "в шапке нет обязательного поля «id».")]
    [InlineData("---\nid: a\ntitle:   \nsummary: s\n---", "в шапке нет обязательного поля «title».")]
    [InlineData("---\nid: a\ntitle: T\n---", "в шапке нет обязательного поля «summary».")]
    public void ParserRejectsBrokenHeaderNamingOrigin(string text, string reason)
    {
        // Every message starts with "Статья " and the source name, so a broken article can be
        // traced to its file.
        var ex = Assert.Throws<FormatException>(() => HelpArticleParser.Parse(text, "x.md"));
        Assert.Equal("Статья x.md: " + reason, ex.Message);
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("  \t ", "")]
    [InlineData("Эскиз и в Sketch", "эскиз|sketch")]
    [InlineData("sk_update, sk-update!!", "sk_update|sk|update")]
    [InlineData("Arc ARC arc x 42 a1", "arc|42|a1")]
    public void WordsLowerSplitDropShortAndFold(string? query, string words)
    {
        // Queries are lowercased, split on non-word characters except "_", and stripped of
        // one-letter words. Repeats are folded. A digit-only word like "42" is kept.
        Assert.Equal(L(words), HelpSearch.Words(query));
    }

    /// <summary>
    /// Per the cases: a title hit scores 8, summary 4, tools 6 and tags 6. Body hits score 1 each,
    /// capped at 4. "Эскизы" matches "эскиз", "lines" matches "line", and "aaaa" holds "aa" twice.
    /// All fields at once: 8 + 4 + 6 + 6 + 4 = 28. A repeated query word counts once.
    /// </summary>
    [Theory]
    [InlineData("Sketch", "", "", "", "", "sketch", 8)]
    [InlineData("", "Sketch", "", "", "", "sketch", 4)]
    [InlineData("", "", "SK_update", "", "", "sk_update", 6)]
    [InlineData("", "", "", "Эскизы", "", "эскиз", 6)]
    [InlineData("", "", "", "", "arc", "arc", 1)]
    [InlineData("", "", "", "", "arc Arc arc arc arc arc", "arc", 4)]
    [InlineData("", "", "", "", "aaaa", "aa", 2)]
    [InlineData("Arc", "arc", "arc", "arc", "arc arc arc arc arc", "arc", 28)]
    [InlineData("Sketch lines", "", "", "", "", "sketch line", 16)]
    [InlineData("key", "", "", "", "", "Key KEY", 8)]
    public void ScoreWeighsFieldsAndCapsBodyRepetition(string title, string summary, string tools, string tags, string body, string query, int score)
    {
        var hit = Assert.Single(HelpSearch.Find([Art("a", title, summary, tools, tags, body)], query));
        Assert.Equal(score, hit.Score);
    }

    [Theory]
    [InlineData("")]
    [InlineData("и в")]
    [InlineData("nothing")]
    public void FindReturnsNothingForNoWordsOrNoMatch(string query)
    {
        // Each query reduces to no words or matches nothing, so an article that mentions "key"
        // everywhere is still not returned.
        Assert.Empty(HelpSearch.Find([Art("a", "key", "key", body: "key")], query));
    }

    /// <summary>
    /// zeta scores 8 + 6 + 6 = 20, beta and Zed score 8 each. Ties sort by ordinal id, so "Zed"
    /// comes before "beta". A limit of zero or below still yields the single best hit.
    /// </summary>
    [Theory]
    [InlineData(5, "zeta|Zed|beta")]
    [InlineData(2, "zeta|Zed")]
    [InlineData(0, "zeta")]
    [InlineData(-3, "zeta")]
    public void FindOrdersByScoreThenOrdinalIdAfterNoiseFloorAndLimit(int limit, string ids)
    {
        // Best 20 → floor 7: title hits (8) stay, a tool-only hit (6) and body hits (2) are noise.
        HelpArticle[] articles =
        [
            Art("beta", "key"), Art("c", tools: "key"), Art("d", body: "key key"),
            Art("zeta", "key", tools: "key", tags: "key"), Art("Zed", "key"),
        ];
        Assert.Equal(L(ids), HelpSearch.Find(articles, "key", limit).Select(h => h.Article.Id));
    }

    /// <summary>
    /// A run of 100 'a's and 300 'b's for the excerpt cases.
    /// </summary>
    private static readonly string A100 = new('a', 100), B300 = new('b', 300);

    public static TheoryData<string, string, string, string> Excerpts => new()
    {
        // Empty body: the summary stands in.
        { "Tx", "", "tx", "sum" },
        // Short body: whole, newlines as spaces, no ellipsis.
        { "Tx", "line one\nline two", "two", "line one line two" },
        // Word deep in the body: 73 characters of lead-in, 220 in all, cut on both sides.
        { "Tx", A100 + " target " + B300, "target", "…" + new string('a', 72) + " target " + new string('b', 140) + "…" },
        // Word only in the title: the opening.
        { "Target", B300, "target", new string('b', 220) + "…" },
        // Around the heaviest word that occurs in the body (beta 9 > alpha 1).
        { "Beta", "alpha " + new string('b', 200) + " beta", "alpha beta", "…" + new string('b', 72) + " beta" },
    };

    /// <summary>
    /// The summary is "sum" in every case, which is what an empty body yields.
    /// </summary>
    [Theory]
    [MemberData(nameof(Excerpts))]
    public void ExcerptCutsAroundHeaviestBodyWord(string title, string body, string query, string excerpt)
    {
        // The long cases show the expected cut: 72 characters before the word, 220 in all, and "…"
        // on each side that was cut.
        var hit = Assert.Single(HelpSearch.Find([Art("a", title, "sum", body: body)], query));
        Assert.Equal(excerpt, hit.Excerpt);
    }

    [Fact]
    public void FromArticlesAcceptsEmptyAndRejectsIdsEqualIgnoringCase()
    {
        // An empty library is valid and simply finds nothing.
        var empty = HelpLibrary.FromArticles([]);
        Assert.Equal(0, empty.Count);
        Assert.Empty(empty.Find("key"));

        // Ids are compared ignoring case, and the error names the second article that claims the
        // id.
        var ex = Assert.Throws<InvalidOperationException>(() => HelpLibrary.FromArticles([Art("sketch"), Art("Sketch")]));
        Assert.Equal("Справочник: идентификатор «Sketch» занят двумя статьями.", ex.Message);
    }

    [Theory]
    [InlineData(" SKETCH ", "sketch")]
    [InlineData("arc", "Arc")]
    [InlineData("nope", null)]
    [InlineData("  ", null)]
    [InlineData(null, null)]
    public void GetTrimsAndIgnoresCase(string? topic, string? id)
    {
        // Get trims the topic and ignores case; null or blank gives null rather than an error.
        var library = HelpLibrary.FromArticles([Art("sketch"), Art("Arc")]);
        Assert.Equal(id, library.Get(topic!)?.Id);
    }

    [Theory]
    [InlineData(" Sk_Update ", "Zed|beta")]
    [InlineData("sk_update_x", "c")]
    [InlineData("sk", "")]
    [InlineData(" ", "")]
    public void ForToolMatchesWholeNameIgnoringCaseInOrdinalIdOrder(string tool, string ids)
    {
        // Only whole tool names match, ignoring case, so "sk" finds nothing. Results come in
        // ordinal id order, Zed before beta. The article with no tools never appears.
        var library = HelpLibrary.FromArticles(
            [Art("beta", tools: "sk_a|sk_update"), Art("c", tools: "sk_update_x"), Art("Zed", tools: "SK_UPDATE"), Art("d")]);
        Assert.Equal(L(ids), library.ForTool(tool).Select(a => a.Id));
    }
}
