using System.Text.RegularExpressions;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Exempt entries are never reported as unused, but their expressions still count as references to
/// other variables.
/// </summary>
public readonly record struct VariableUsageEntry(string Name, string Expression, bool Exempt);

/// <summary>Решает, какие переменные параметризации используются, а какие нет. Чистая логика без COM.</summary>
public static class VariableUsage
{
    /// <summary>Переменная не проверяется на использование, если External не равно false или если
    /// Information не равно false.</summary>
    public static bool IsExempt(bool? external, bool? information) => external != false || information != false;

    /// <summary>Справочный параметр: информационный, а выражение у него пустое или чистая константа.</summary>
    public static bool IsReference(bool information, string expression)
        => information && (string.IsNullOrWhiteSpace(expression) || IsConstant(expression));

    /// <summary>Чистая константа без имён (например «8» или «10*2»); вызовы функций именами не считаются.</summary>
    public static bool IsConstant(string expression)
        => !Regex.IsMatch(
            Regex.Replace(Regex.Replace(expression, @"\d+(?:[.,]\d+)?(?:[eE][+-]?\d+)?", "0"), @"[\p{L}_][\p{L}\p{N}_]*\s*\(", "("),
            @"[\p{L}_]");

    /// <summary>Имена переменных, которые не упоминает ни одно выражение параметров и ни одно выражение
    /// других переменных (ссылка переменной на саму себя не считается). Освобождённые от проверки не
    /// возвращаются.</summary>
    public static IReadOnlyList<string> FindUnused(
        IReadOnlyList<VariableUsageEntry> variables, IEnumerable<string> parameterExpressions)
    {
        ArgumentNullException.ThrowIfNull(variables);
        ArgumentNullException.ThrowIfNull(parameterExpressions);
        // Ordinal comparison makes names case-sensitive, so "Len" in an expression does not mark
        // "len" as used.
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var expression in parameterExpressions) ExpressionNames.CollectInto(expression, used);
        foreach (var v in variables)
        {
            var refs = new HashSet<string>(StringComparer.Ordinal);
            ExpressionNames.CollectInto(v.Expression, refs);
            // This drops only the self-reference, so "a = a + 1" does not keep "a" alive. A
            // reference from any other variable or parameter still does.
            refs.Remove(v.Name);
            used.UnionWith(refs);
        }
        // Results keep the input order, and a name that appears twice is reported twice.
        return variables.Where(v => !v.Exempt && !used.Contains(v.Name)).Select(v => v.Name).ToList();
    }
}
