namespace Kompas.Mcp.Core.Modeling;

/// <summary>Сверка признаков переменных после применения: возвращает имена переменных,
/// у которых признак не совпал с запрошенным.</summary>
public static class VariableFlagCheck
{
    /// <summary>Имена, чей признак «справочная» (<see cref="VariableResult.Information"/>) после
    /// применения не совпал с запрошенным в <see cref="VariableSpec.Information"/>. Имена, которых нет
    /// в <paramref name="specs"/> с явным признаком, пропускаются; в <paramref name="specs"/> есть
    /// дубликаты — последняя запись побеждает.</summary>
    public static IReadOnlyList<string> NotApplied(
        IReadOnlyList<VariableSpec> specs, IReadOnlyList<VariableResult> applied) =>
        Mismatched(specs, applied, static s => s.Information, static r => r.Information);

    /// <summary>Имена, чей признак «внешняя» (<see cref="VariableResult.External"/>) после применения
    /// не совпал с запрошенным в <see cref="VariableSpec.External"/> — тот же контракт, что и у
    /// <see cref="NotApplied(IReadOnlyList{VariableSpec}, IReadOnlyList{VariableResult})"/>.</summary>
    public static IReadOnlyList<string> ExternalNotApplied(
        IReadOnlyList<VariableSpec> specs, IReadOnlyList<VariableResult> applied) =>
        Mismatched(specs, applied, static s => s.External, static r => r.External);

    private static IReadOnlyList<string> Mismatched(
        IReadOnlyList<VariableSpec> specs,
        IReadOnlyList<VariableResult> applied,
        Func<VariableSpec, bool?> wanted,
        Func<VariableResult, bool> got)
    {
        ArgumentNullException.ThrowIfNull(specs);
        ArgumentNullException.ThrowIfNull(applied);

        // Ordinal comparison means names match case-sensitively.
        var asked = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var spec in specs)
        {
            // A null flag means "leave unchanged", so that spec is never checked.
            if (wanted(spec) is not { } value)
                continue;
            // The indexer overwrites, so the last duplicate spec wins.
            asked[spec.Name] = value;
        }
        if (asked.Count == 0)
            return [];

        // Result order follows applied, and duplicate entries in applied are reported repeatedly.
        // Specs whose names never appear in applied are not reported.
        return applied
            .Where(r => asked.TryGetValue(r.Name, out var want) && got(r) != want)
            .Select(static r => r.Name)
            .ToList();
    }
}
