namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Разбор поля «вид разреза» (<see cref="SectionKind.Cut"/>/<see cref="SectionKind.Section"/>)
/// в флаг <c>iSection</c> и русский термин в отдаче.
/// </summary>
public static class SectionKinds
{
    /// <summary>Допустимые значения поля — для текста ошибки.</summary>
    public const string Known = "cut (разрез) | section (сечение)";

    /// <summary>
    /// Вид: пустое → <see cref="SectionKind.Cut"/> (разрез); сравнение без учёта регистра;
    /// неизвестное → ошибка до обращения к КОМПАС.
    /// </summary>
    public static SectionKind Parse(string value)
    {
        // Receives the value untrimmed and possibly null, before null is replaced by empty.
        EnumInput.RejectPackedJson(value, "kind");
        // Null, empty and whitespace-only input all default to Cut (разрез).
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0)
            return SectionKind.Cut;

        // Lowercased directly instead of going through EnumInput.Key. Invariant lowering also
        // folds Cyrillic, so "РАЗРЕЗ" matches "разрез".
        return raw.ToLowerInvariant() switch
        {
            "cut" or "разрез" => SectionKind.Cut,
            "section" or "сечение" => SectionKind.Section,
            _ => throw new ArgumentException(
                $"Неизвестный вид разреза '{value}'. Допустимо: {Known}.", nameof(value)),
        };
    }

    /// <summary>
    /// <value>true</value> — сечение (iSection=1), <value>false</value> — разрез (iSection=0).
    /// </summary>
    public static bool ToKompas(SectionKind kind) => kind == SectionKind.Section;

    /// <summary>Русское имя вида разреза для отдачи.</summary>
    public static string Describe(SectionKind kind) => kind == SectionKind.Section ? "сечение" : "разрез";
}
