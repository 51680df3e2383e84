namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Адресация ОБЪЕКТА ОПЕРАЦИИ: из нескольких способов адресации должен быть задан
/// ровно один.
/// </summary>
public static class TargetSelection
{
    /// <summary>
    /// Какой из способов адресации операции взят: ровно один — иначе исключение.
    /// </summary>
    public static string RequireOne(params (bool Set, string Name)[] ways)
    {
        // An empty list is rejected separately; otherwise the "none set" message would list no
        // ways at all.
        ArgumentNullException.ThrowIfNull(ways);
        if (ways.Length == 0) throw new ArgumentException("Список способов адресации пуст.", nameof(ways));

        // Duplicate names are counted separately, so two set entries with one name still count as
        // several ways.
        var taken = ways.Where(w => w.Set).Select(w => w.Name).ToList();
        var all = string.Join(" | ", ways.Select(w => w.Name));
        return taken.Count switch
        {
            1 => taken[0],
            0 => throw new ArgumentException($"Не задан объект операции. Используйте ровно один способ адресации: {all}."),
            _ => throw new ArgumentException(
                $"Объект операции задан несколькими способами сразу ({string.Join(", ", taken)}). " +
                $"Оставьте ровно один: {all}."),
        };
    }
}
