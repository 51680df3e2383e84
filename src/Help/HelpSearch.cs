using System;
using System.Collections.Generic;
using System.Linq;

namespace Kompas.Mcp.Core.Help;

public sealed record HelpHit(HelpArticle Article, int Score, string Excerpt);

/// <summary>
/// Ranked search over the справочник, without an index: a scored scan over the articles.
///
/// Ranking follows where the word stands: a match in the title, tags or tools
/// outweighs a match in the body, and a body that says the word several times
/// outweighs one that says it once.
/// </summary>
public static class HelpSearch
{
    /// <summary>An excerpt is enough to judge the article by and not to read it in place of it.</summary>
    public const int ExcerptLength = 220;

    /// <summary>
    /// Per word, the most it can score is 8 + 6 + 6 + 4 + 4 = 28.
    /// </summary>
    private const int TitleWeight = 8;
    private const int ToolWeight = 6;
    private const int TagWeight = 6;
    private const int SummaryWeight = 4;
    private const int BodyWeight = 1;
    /// <summary>
    /// Body mentions add 1 each, up to 4. Repetition alone therefore never outweighs a single title
    /// hit (4 &lt; 8).
    /// </summary>
    private const int BodyOccurrenceCap = 4;

    /// <summary>
    /// Answers that score well below the best one are noise.
    /// </summary>
    private const double RelevanceFloor = 0.35;

    public static IReadOnlyList<HelpHit> Find(
        IEnumerable<HelpArticle> articles,
        string query,
        int limit = 5)
    {
        ArgumentNullException.ThrowIfNull(articles);
        var words = Words(query);
        if (words.Count == 0)
        {
            return Array.Empty<HelpHit>();
        }

        var hits = new List<HelpHit>();
        foreach (var article in articles)
        {
            var score = Score(article, words, out var bestWord);
            if (score > 0)
            {
                hits.Add(new HelpHit(article, score, Excerpt(article, bestWord)));
            }
        }
        if (hits.Count == 0)
        {
            return Array.Empty<HelpHit>();
        }

        // The noise floor is applied first, and only then are the strongest
        // limit answers taken.
        var best = hits.Max(h => h.Score);
        // Example: best 20 gives a floor of (int)7.0 = 7. Best 2 would give 0, so Max lifts the
        // floor to 1.
        var floor = Math.Max(1, (int)(best * RelevanceFloor));
        return hits
            .Where(h => h.Score >= floor)
            .OrderByDescending(h => h.Score)
            .ThenBy(h => h.Article.Id, StringComparer.Ordinal)
            .Take(Math.Max(1, limit))
            .ToList();
    }

    /// <summary>
    /// The question as words: lower-cased, only letters, digits and underscores, at least
    /// two characters — one-letter particles ("и", "в") match everything and so rank
    /// nothing. Duplicates are folded.
    /// </summary>
    public static IReadOnlyList<string> Words(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<string>();
        }
        return query
            .ToLowerInvariant()
            .Split(w => !char.IsLetterOrDigit(w) && w != '_')
            .Where(w => w.Length >= 2)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Splits on separators; runs of separators read as one.</summary>
    private static IEnumerable<string> Split(this string text, Func<char, bool> isSeparator)
    {
        var start = 0;
        // The extra pass at i == Length emits the last word, which has no separator after it.
        for (var i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && !isSeparator(text[i]))
            {
                continue;
            }
            if (i > start)
            {
                yield return text[start..i];
            }
            start = i + 1;
        }
    }

    private static int Score(HelpArticle article, IReadOnlyList<string> words, out string? bestWord)
    {
        var score = 0;
        var bestWeight = 0;
        bestWord = null;

        // Query words are already lower-case, so ordinal Contains works. Matching is by substring:
        // "sketch" also hits "sketches".
        var title = article.Title.ToLowerInvariant();
        var summary = article.Summary.ToLowerInvariant();
        var body = article.Body.ToLowerInvariant();

        foreach (var word in words)
        {
            var wordScore = 0;
            if (title.Contains(word, StringComparison.Ordinal)) wordScore += TitleWeight;
            if (summary.Contains(word, StringComparison.Ordinal)) wordScore += SummaryWeight;
            if (article.Tags.Any(t => t.Contains(word, StringComparison.OrdinalIgnoreCase))) wordScore += TagWeight;
            if (article.Tools.Any(t => t.Contains(word, StringComparison.OrdinalIgnoreCase))) wordScore += ToolWeight;
            var occurrences = Math.Min(Count(body, word), BodyOccurrenceCap);
            wordScore += occurrences;

            if (wordScore == 0)
            {
                continue;
            }
            score += wordScore;
            // The excerpt is cut around the heaviest word that occurs in the body — a hit
            // only in the title or summary says nothing about where in the body the
            // question is answered.
            if (wordScore > bestWeight && occurrences > 0)
            {
                bestWeight = wordScore;
                bestWord = word;
            }
            // When no word occurs in the body, the first scoring word is kept. Excerpt then does
            // not find it and starts at the opening.
            bestWord ??= word;
        }
        return score;
    }

    private static int Count(string text, string word)
    {
        var count = 0;
        // The search resumes after each match, so overlaps are not counted: "aa" in "aaaa" counts
        // 2.
        for (var i = text.IndexOf(word, StringComparison.Ordinal); i >= 0;
             i = text.IndexOf(word, i + word.Length, StringComparison.Ordinal))
        {
            count++;
        }
        return count;
    }

    /// <summary>
    /// The place in the article the agent should read: around the question's word when
    /// one is known, around the opening otherwise.
    /// </summary>
    private static string Excerpt(HelpArticle article, string? word)
    {
        var body = article.Body;
        if (body.Length == 0)
        {
            return article.Summary;
        }

        var at = word == null ? -1 : body.IndexOf(word, StringComparison.OrdinalIgnoreCase);
        // The word sits about a third of the way in: 220 / 3 = 73 characters of lead-in.
        var start = at < 0 ? 0 : Math.Max(0, at - ExcerptLength / 3);
        var length = Math.Min(ExcerptLength, body.Length - start);
        // Length is measured before newlines are replaced and the ends trimmed, so the excerpt may
        // be shorter than 220.
        var text = body.Substring(start, length).Replace("\n", " ", StringComparison.Ordinal).Trim();
        var prefix = start > 0 ? "…" : "";
        // Each ellipsis marks body text cut off on that side.
        var suffix = start + length < body.Length ? "…" : "";
        return prefix + text + suffix;
    }
}
