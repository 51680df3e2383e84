namespace Kompas.Mcp.Core.Assemblies;

/// <summary>
/// Разбор значений <see cref="AssemblyDeleteTarget"/>: <c>component</c>/<c>mate</c>,
/// а также их синонимы и русские названия.
/// </summary>
public static class AssemblyDeleteTargets
{
    /// <summary>
    /// Разбор введённого значения <paramref name="value"/> как
    /// <see cref="AssemblyDeleteTarget"/>: не задано — <see cref="ArgumentException"/>.
    /// </summary>
    public static AssemblyDeleteTarget Parse(string value)
    {
        // Null, empty or whitespace-only input is rejected before matching, with a message naming
        // both accepted targets.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(
                $"Не задано, что удалять: target='component' (компонент) или target='mate' (сопряжение).",
                nameof(value));
        }

        // Each target accepts an English name, a synonym and a Russian word; anything else throws,
        // quoting the raw input.
        return EnumInput.Key(value, "target") switch
        {
            "component" or "part" or "компонент" => AssemblyDeleteTarget.Component,
            "mate" or "constraint" or "сопряжение" => AssemblyDeleteTarget.Mate,
            _ => throw new ArgumentException(
                $"Неизвестное значение target='{value}'. Поддержаны: component (компонент), mate (сопряжение).",
                nameof(value))
        };
    }
}
