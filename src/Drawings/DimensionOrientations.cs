using Kompas6Constants;

namespace Kompas.Mcp.Core.Drawings;

/// <summary>The single place the orientation model becomes
/// <c>ksLineDimensionOrientationEnum</c>, and <see cref="Parse"/> the single place a caller's own
/// vocabulary becomes the model. Malformed input fails the same way for every caller.</summary>
public static class DimensionOrientations
{
    /// <summary>Throws on an unknown value rather than falling back to a default orientation.</summary>
    public static ksLineDimensionOrientationEnum ToKompas(DimensionOrientation orientation) => orientation switch
    {
        DimensionOrientation.Horizontal => ksLineDimensionOrientationEnum.ksDimPositionHorisontal,
        DimensionOrientation.Vertical => ksLineDimensionOrientationEnum.ksDimPositionVertical,
        DimensionOrientation.Parallel => ksLineDimensionOrientationEnum.ksDimPositionParallel,
        _ => throw new ArgumentOutOfRangeException(nameof(orientation), orientation, "Неизвестная ориентация размера."),
    };

    /// <summary>Every spelling a caller is known to use: English, Russian and one-letter forms.
    /// An unknown value is a refusal, never a snap to the nearest orientation.</summary>
    public static DimensionOrientation Parse(string value)
    {
        // Null fails with ArgumentNullException before any matching; only non-null unknown text
        // gets the list of accepted values.
        ArgumentNullException.ThrowIfNull(value);
        // Matching runs on the key returned by EnumInput.Key. Russian input is accepted in both
        // masculine and feminine adjective forms, plus the single letters h, v and p.
        return EnumInput.Key(value, "orientation") switch
        {
            "horizontal" or "горизонтальный" or "горизонтальная" or "h" => DimensionOrientation.Horizontal,
            "vertical" or "вертикальный" or "вертикальная" or "v" => DimensionOrientation.Vertical,
            "parallel" or "параллельный" or "параллельная" or "p" => DimensionOrientation.Parallel,
            _ => throw new ArgumentException(
                $"Неизвестная ориентация размера '{value}'. Допустимо: horizontal, vertical, parallel.", nameof(value)),
        };
    }
}
