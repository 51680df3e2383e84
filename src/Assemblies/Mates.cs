/*
 * Maps mate type and orientation text to MateType and MateAlignment, then to KOMPAS 3D constraint
 * constants, and maps constants back to names for replies. Parse and ParseAlignment pass input
 * through EnumInput.Key and accept English and Russian aliases. ToConstraintType and
 * ToAlignmentEnum turn the parsed values into API constants. FromConstraintType is the inverse for
 * the seven creatable types and returns null for everything else. DescribeConstraintType then
 * labels those other types by their raw value.
 */
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Assemblies;

/// <summary>
/// Сопряжения: разбор названия типа и ориентации, перевод в константы КОМПАС и обратно.
/// </summary>
public static class Mates
{
    /// <summary>
    /// This text is inserted into Parse's error message. It names the same seven types that
    /// ToConstraintType accepts.
    /// </summary>
    public const string SupportedTypes =
        "coincidence (совпадение), distance (расстояние, value мм), concentric (соосность), parallel (параллельность), perpendicular (перпендикулярность), angle (угол, value градусов), tangency (касание)";

    /// <summary>
    /// Only Distance and Angle carry a numeric value, and these are the same two types for which
    /// ValueUnit returns a unit.
    /// </summary>
    public static bool RequiresValue(MateType type) =>
        type is MateType.Distance or MateType.Angle;

    /// <summary>Единица значения сопряжения: «мм» для расстояния, «°» для угла, пусто для остальных.</summary>
    public static string ValueUnit(MateType type) => type switch
    {
        MateType.Distance => "мм",
        MateType.Angle => "°",
        _ => "",
    };

    /// <summary>Значение параметра сопряжения передаётся без пересчёта.</summary>
    public static double ToParamValue(MateType type, double value) => value;

    /// <summary>
    /// Each of the seven MateType values maps to exactly one constant. Any other value, such as an
    /// integer cast to MateType, throws.
    /// </summary>
    public static Kompas6Constants3D.MateConstraintType ToConstraintType(MateType type) => type switch
    {
        MateType.Coincidence => Kompas6Constants3D.MateConstraintType.mc_Coincidence,
        MateType.Distance => Kompas6Constants3D.MateConstraintType.mc_Distance,
        MateType.Concentric => Kompas6Constants3D.MateConstraintType.mc_Concentric,
        MateType.Parallel => Kompas6Constants3D.MateConstraintType.mc_Parallel,
        MateType.Perpendicular => Kompas6Constants3D.MateConstraintType.mc_Perpendicular,
        MateType.Angle => Kompas6Constants3D.MateConstraintType.mc_Angle,
        MateType.Tangency => Kompas6Constants3D.MateConstraintType.mc_Tangency,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Неизвестный тип сопряжения."),
    };

    /// <summary>
    /// This is the inverse of ToConstraintType. It returns null instead of throwing, so constraint
    /// types this code cannot create can still be described.
    /// </summary>
    public static MateType? FromConstraintType(Kompas6Constants3D.MateConstraintType type) => type switch
    {
        Kompas6Constants3D.MateConstraintType.mc_Coincidence => MateType.Coincidence,
        Kompas6Constants3D.MateConstraintType.mc_Distance => MateType.Distance,
        Kompas6Constants3D.MateConstraintType.mc_Concentric => MateType.Concentric,
        Kompas6Constants3D.MateConstraintType.mc_Parallel => MateType.Parallel,
        Kompas6Constants3D.MateConstraintType.mc_Perpendicular => MateType.Perpendicular,
        Kompas6Constants3D.MateConstraintType.mc_Angle => MateType.Angle,
        Kompas6Constants3D.MateConstraintType.mc_Tangency => MateType.Tangency,
        _ => null,
    };

    /// <summary>Название типа сопряжения для ответа; -1 — КОМПАС тип не назвал.</summary>
    public static string DescribeConstraintType(Kompas6Constants3D.MateConstraintType type)
    {
        // Known types come back through the same mapping that creation uses.
        var known = FromConstraintType(type);
        // A known type is reported as its lower-cased enum name, for example MateType.Distance
        // becomes "distance". Every such name is also a key that Parse accepts, so the description
        // can be fed back as input.
        if (known is not null) return known.Value.ToString().ToLowerInvariant();
        // Matching on the integer lets -1 be handled alongside the named constants. Any other
        // unmatched value produces a message containing the raw number.
        return (int)type switch
        {
            -1 => "неизвестное (КОМПАС не назвал тип)",
            (int)Kompas6Constants3D.MateConstraintType.mc_SymmetricalPlanes => "symmetric (симметрия; создать нельзя)",
            (int)Kompas6Constants3D.MateConstraintType.mc_InPlace => "in_place (по месту; создать нельзя)",
            (int)Kompas6Constants3D.MateConstraintType.mc_Transmission => "transmission (передача вращения; создать нельзя)",
            (int)Kompas6Constants3D.MateConstraintType.mc_CamGear => "cam_gear (кулачковый механизм; создать нельзя)",
            (int)Kompas6Constants3D.MateConstraintType.mc_ConstraintDependent => "dependent (зависимое; создать нельзя)",
            _ => $"вне схемы ({(int)type})",
        };
    }

    public static MateType Parse(string value)
    {
        // Null throws ArgumentNullException here, whereas an unrecognised string throws
        // ArgumentException in the switch below.
        ArgumentNullException.ThrowIfNull(value);
        // The lower-case aliases are compared exactly as written against the key EnumInput.Key
        // returns. "coincident", "coaxial" and "tangent" are extra English aliases.
        return EnumInput.Key(value, "mateType") switch
        {
            "coincidence" or "coincident" or "совпадение" => MateType.Coincidence,
            "расстояние" or "distance" => MateType.Distance,
            "concentric" or "coaxial" or "соосность" => MateType.Concentric,
            "parallel" or "параллельность" => MateType.Parallel,
            "perpendicular" or "перпендикулярность" => MateType.Perpendicular,
            "angle" or "угол" => MateType.Angle,
            "tangency" or "tangent" or "касание" => MateType.Tangency,
            _ => throw new ArgumentException($"Неизвестный/неподдерживаемый тип сопряжения '{value}'. Поддержаны: {SupportedTypes}.", nameof(value)),
        };
    }

    public static MateAlignment ParseAlignment(string? value)
    {
        // Null, empty or whitespace input yields Closest, so orientation is optional, unlike the
        // mate type in Parse.
        if (string.IsNullOrWhiteSpace(value)) return MateAlignment.Closest;
        // "auto" is an alias of Closest. "reverse" and "opposite" both give Opposite.
        return EnumInput.Key(value, "orientation") switch
        {
            "closest" or "auto" or "ближайшая" => MateAlignment.Closest,
            "same" or "cooriented" or "сонаправленно" => MateAlignment.Same,
            "reverse" or "opposite" or "противоположно" => MateAlignment.Opposite,
            _ => throw new ArgumentException($"Неизвестная ориентация сопряжения '{value}'. Поддержаны: closest (по умолчанию, решает КОМПАС), same (сонаправленно), opposite (навстречу — переворот на 180°).", nameof(value)),
        };
    }

    /// <summary>
    /// The three alignments map one-to-one onto the KOMPAS constants, and any undefined value
    /// throws.
    /// </summary>
    public static ksMateConstraintAlignmentEnum ToAlignmentEnum(MateAlignment alignment) => alignment switch
    {
        MateAlignment.Closest => ksMateConstraintAlignmentEnum.ksMCA_Closest,
        MateAlignment.Same => ksMateConstraintAlignmentEnum.ksMCA_Same,
        MateAlignment.Opposite => ksMateConstraintAlignmentEnum.ksMCA_Opposite,
        _ => throw new ArgumentOutOfRangeException(nameof(alignment), alignment, "Неизвестная ориентация."),
    };
}
