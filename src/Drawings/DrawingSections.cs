namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Разделы ответа <c>read_drawing</c>. Параметр <c>sections</c> задаётся строкой
/// с именами разделов через запятую.
/// </summary>
public static class DrawingSections
{
    public const string Objects = "objects";
    public const string View = "view";
    public const string TitleBlock = "title_block";
    public const string Requirements = "requirements";

    private static readonly string[] Known =
    [
        Objects, View, TitleBlock, Requirements
    ];

    /// <summary>
    /// Разбирает спецификацию: пусто — только объекты; иначе имена
    /// перечисления; <c>all</c> — все разделы.
    /// </summary>
    public static IReadOnlySet<string> Parse(string spec)
    {
        // The same packed-JSON guard as for kind is applied to the sections parameter.
        EnumInput.RejectPackedJson(spec, "sections");
        // Ordinal — имена разделов приводятся к нижнему регистру перед добавлением.
        HashSet<string> sections =
            new(StringComparer.Ordinal);
        // An empty or whitespace-only spec yields only the objects section, not all sections.
        if (string.IsNullOrWhiteSpace(spec))
        {
            sections.Add(Objects);
            return sections;
        }

        // Commas, semicolons and spaces all separate names, and empty pieces are skipped, so
        // "view, objects" and "view;;objects" parse alike.
        foreach (string raw in spec.Split([',', ';', ' '],
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string section = raw.ToLowerInvariant();
            // "all" can be combined with other names; duplicates collapse in the set.
            if (section == "all")
            {
                sections.UnionWith(Known);
                continue;
            }
            // One unknown name rejects the whole spec; the message quotes the name as the user
            // wrote it.
            if (!Known.Contains(section))
                throw new ArgumentException(
                    $"Неизвестный раздел '{raw}'. Допустимо: " +
                    $"{string.Join(" | ", Known)} | all.");
            sections.Add(section);
        }
        return sections;
    }
}
