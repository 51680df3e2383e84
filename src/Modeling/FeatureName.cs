namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Имя операции построения в дереве — то, по чему её находит человек.
/// </summary>
public static class FeatureName
{
    /// <summary>Предел длины имени операции.</summary>
    public const int MaxLength = 100;

    /// <summary>
    /// Имя, обрезанное с краёв; пустое или <c>null</c> — значит без имени. Слишком длинное имя
    /// и имя с управляющими символами отвергаются.
    /// </summary>
    public static string? Normalize(string? name, string parameterName = "name")
    {
        if (name is null)
        {
            return null;
        }

        // Trimming comes first, so surrounding whitespace does not count toward MaxLength.
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // A name of exactly MaxLength characters is accepted.
        if (trimmed.Length > MaxLength)
        {
            throw new ArgumentException($"Имя операции длиннее {MaxLength} символов ({trimmed.Length}). " +
                "Дайте короткое имя — оно должно читаться в дереве построения.", parameterName);
        }

        // Runs after trimming, so a leading or trailing newline or tab is removed and accepted.
        // Only interior control characters are rejected.
        if (trimmed.Any(char.IsControl))
        {
            throw new ArgumentException("Имя операции не должно содержать перевод строки и управляющие символы.",
                parameterName);
        }

        return trimmed;
    }

    /// <summary>
    /// Имя одного из узлов серии. Номер приписывается, когда узлов больше одного, чтобы узлы не получали
    /// одинаковые имена; имя с номером не должно превышать предел.
    /// </summary>
    public static string? Series(string? name, int ordinal, int total, string parameterName = "name")
    {
        var stem = Normalize(name, parameterName);
        // A single-node series keeps the bare name. A null stem stays null whatever the total.
        if (stem is null || total <= 1)
        {
            return stem;
        }

        // The length depends on the ordinal's digits. A 98-character stem passes with ordinal 9
        // (100 characters) but throws with ordinal 10 (101 characters). Ordinal is not checked
        // against total.
        var full = $"{stem} {ordinal}";
        if (full.Length > MaxLength)
        {
            throw new ArgumentException(
                $"Имя «{stem}» ({stem.Length} символов) не помещается в серию: к каждому из {total} узлов приписывается номер, " +
                $"а предел — {MaxLength} символов. Сократите имя на {full.Length - MaxLength}.", parameterName);
        }

        return full;
    }
}
