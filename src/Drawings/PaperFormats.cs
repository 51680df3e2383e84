/*
 * Converts sheet formats in three directions: from the internal PaperFormat enum to the KOMPAS
 * ksDocumentFormatEnum constant, from that constant back to PaperFormat, and from a user-supplied
 * string to PaperFormat. ToKompas and FromKompas are exact inverses over the seven formats A0–A5
 * and User. Any other value throws ArgumentOutOfRangeException in either direction. Parse is the
 * entry point for tool input, and its result is then passed to ToKompas.
 */
using Kompas6Constants;

namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Соответствие формата листа (<see cref="PaperFormat"/>) константе КОМПАС
/// (<see cref="ksDocumentFormatEnum"/>). Чистый маппинг без зависимостей.
/// </summary>
public static class PaperFormats
{
    /// <summary>Формат листа → константа КОМПАС. Неизвестное значение = <see cref="ArgumentOutOfRangeException"/>.</summary>
    public static ksDocumentFormatEnum ToKompas(PaperFormat format) => format switch
    {
        PaperFormat.A0 => ksDocumentFormatEnum.ksFormatA0,
        PaperFormat.A1 => ksDocumentFormatEnum.ksFormatA1,
        PaperFormat.A2 => ksDocumentFormatEnum.ksFormatA2,
        PaperFormat.A3 => ksDocumentFormatEnum.ksFormatA3,
        PaperFormat.A4 => ksDocumentFormatEnum.ksFormatA4,
        PaperFormat.A5 => ksDocumentFormatEnum.ksFormatA5,
        PaperFormat.User => ksDocumentFormatEnum.ksFormatUser,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Неизвестный формат листа."),
    };

    /// <summary>Константа КОМПАС → формат листа (обратный ToKompas).</summary>
    public static PaperFormat FromKompas(ksDocumentFormatEnum format) => format switch
    {
        ksDocumentFormatEnum.ksFormatA0 => PaperFormat.A0,
        ksDocumentFormatEnum.ksFormatA1 => PaperFormat.A1,
        ksDocumentFormatEnum.ksFormatA2 => PaperFormat.A2,
        ksDocumentFormatEnum.ksFormatA3 => PaperFormat.A3,
        ksDocumentFormatEnum.ksFormatA4 => PaperFormat.A4,
        ksDocumentFormatEnum.ksFormatA5 => PaperFormat.A5,
        ksDocumentFormatEnum.ksFormatUser => PaperFormat.User,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Неизвестный формат листа КОМПАС."),
    };

    /// <summary>
    /// Разбор входной строки формата: ключ канонизируется через
    /// <see cref="EnumInput.Key"/>; неизвестное значение → ошибка.
    /// </summary>
    public static PaperFormat Parse(string value)
    {
        // A null string throws ArgumentNullException here, before canonicalisation.
        // ArrowSides.Parse and SectionKinds.Parse behave differently: they treat null as empty and
        // fall back to a default.
        ArgumentNullException.ThrowIfNull(value);
        // The match is made on the key from EnumInput.Key, but the error message quotes the raw
        // input. Three spellings, "user", "custom" and "пользовательский", all select User, and
        // User then needs a non-zero width and height in ValidateFormatDimensions.
        return EnumInput.Key(value, "format") switch
        {
            "a0" => PaperFormat.A0,
            "a1" => PaperFormat.A1,
            "a2" => PaperFormat.A2,
            "a3" => PaperFormat.A3,
            "a4" => PaperFormat.A4,
            "a5" => PaperFormat.A5,
            "user" or "custom" or "пользовательский"
                => PaperFormat.User,
            _ => throw new ArgumentException(
                $"Неизвестный формат листа '{value}'. Допустимо: A0, A1, A2, A3, A4, A5, user.",
                nameof(value)),
        };
    }
}
