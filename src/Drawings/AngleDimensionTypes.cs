/*
 * Converts the AngleDimensionType enum to the KOMPAS ksAngleDimTypeEnum constants and parses
 * user-supplied names into it. ToKompas maps each of the three known members one to one. Parse
 * accepts several English and Russian aliases per type and throws ArgumentException, listing min,
 * max and more, for anything else.
 */
using Kompas6Constants;

namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Тип углового размера: перевод в <c>ksAngleDimTypeEnum</c> и разбор названия.
/// </summary>
public static class AngleDimensionTypes
{
    /// <summary>Перевод типа в значение <c>ksAngleDimTypeEnum</c>.</summary>
    public static ksAngleDimTypeEnum ToKompas(AngleDimensionType type) => type switch
    {
        AngleDimensionType.Min => ksAngleDimTypeEnum.ksAngleMin,
        AngleDimensionType.Max => ksAngleDimTypeEnum.ksAngleMax,
        AngleDimensionType.More => ksAngleDimTypeEnum.ksAngleMore,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Неизвестный тип углового размера."),
    };

    /// <summary>Разбор названия типа (англ./рус.).</summary>
    public static AngleDimensionType Parse(string value)
    {
        // Null is rejected up front with ArgumentNullException; the aliases below are matched only
        // against the key that EnumInput.Key derives from the input.
        ArgumentNullException.ThrowIfNull(value);
        return EnumInput.Key(value, "angleType") switch
        {
            "min" or "minimal" or "минимальный" or "острый" => AngleDimensionType.Min,
            "max" or "maximal" or "максимальный" or "тупой" => AngleDimensionType.Max,
            "more180" or "more" or "больше180" or "рефлексный" => AngleDimensionType.More,
            _ => throw new ArgumentException(
                $"Неизвестный тип углового размера '{value}'. Допустимо: min, max, more.", nameof(value)),
        };
    }
}
