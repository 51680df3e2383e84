/*
 * Checks a list of link inputs before any COM call and turns them into trimmed ParameterLinkSpec
 * records, in input order. The first problem found throws an ArgumentException that names the
 * entry's index and carries parameterName. Problems are an empty list, a null entry, or a blank
 * feature, parameter or expression. A feature that BuildHandles accepts as a session handle and a
 * repeated feature/parameter pair are also rejected.
 */
namespace Kompas.Mcp.Core.Modeling;

/// <summary>Ввод связей (no-COM), вынесенный в Core, чтобы тестировался без КОМПАС.</summary>
public static class ParameterLinkInputs
{
    /// <summary>Разобрать и отсечь заведомо неверное до COM.</summary>
    public static IReadOnlyList<ParameterLinkSpec> Parse(
        IReadOnlyList<ParameterLinkInput> links, string parameterName = "links")
    {
        if (links is null || links.Count == 0)
            throw new ArgumentException("Список links пуст — нечего связывать.", parameterName);

        var specs = new List<ParameterLinkSpec>(links.Count);
        // Maps each (feature, parameter) key to the index where it first appeared, so a duplicate
        // error can point back to that position.
        var seen = new Dictionary<(string F, string P), int>();
        for (var i = 0; i < links.Count; i++)
        {
            var link = links[i];
            if (link is null)
                throw new ArgumentException($"Связь [{i}] пустая.", parameterName);

            // A null value and a whitespace-only value are both treated as missing, and the
            // trimmed text is what gets stored.
            var feature = link.Feature?.Trim() ?? "";
            if (feature.Length == 0)
                throw new ArgumentException(
                    $"Связь [{i}]: операция не задана (имя узла дерева или его индекс).",
                    parameterName);

            // Хендл сессии построения — не операция: дерево принадлежит модели, а не сессии.
            if (BuildHandles.TryParse(feature, out _))
                throw new ArgumentException(
                    $"Связь [{i}]: «{feature}» — это хендл сессии построения, а здесь " +
                    $"адресуется узел ДЕРЕВА ПОСТРОЕНИЯ: его имя («Рельеф букв OldMan») или индекс " +
                    $"(«2») из describe_model(sections=tree) либо list_parameters. Дерево " +
                    $"принадлежит модели, а не сессии, поэтому хендлы там не действуют.",
                    parameterName);

            var parameter = link.Parameter?.Trim() ?? "";
            if (parameter.Length == 0)
                throw new ArgumentException(
                    $"Связь [{i}] «{feature}»: параметр не задан (например, «Расстояние 1» или «Радиус»).",
                    parameterName);

            var expression = link.Expression?.Trim() ?? "";
            if (expression.Length == 0)
                throw new ArgumentException(
                    $"Связь [{i}] «{feature}»/«{parameter}»: выражение не может быть пустым " +
                    $"(имя переменной «badge_T», формула «badge_T-base_T» или число).",
                    parameterName);

            // Keys are upper-cased with the invariant culture, so pairs that differ only in letter
            // case collide. For example, entries 0 and 3 with the same pair in different case fail
            // at [3] and cite [0]. The spec itself keeps the original casing.
            var key = (feature.ToUpperInvariant(), parameter.ToUpperInvariant());
            if (seen.TryGetValue(key, out var first))
                throw new ArgumentException(
                    $"Связь [{i}] «{feature}»/«{parameter}» повторяется — она уже задана в позиции [{first}]. " +
                    $"Оставьте одно выражение.",
                    parameterName);
            // The index is recorded only after every check on this entry has passed.
            seen[key] = i;

            specs.Add(new ParameterLinkSpec(feature, parameter, expression));
        }
        // Holds exactly one spec per input. No partial list is returned, because any failure
        // throws first.
        return specs;
    }
}
