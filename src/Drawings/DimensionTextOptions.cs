using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using Kompas.Mcp.Core.Interop;
using Kompas6Constants;
using KompasAPI7;

namespace Kompas.Mcp.Core.Drawings;

/// <summary>A parsed tolerance: a quality designation (<c>H7</c>, <c>H7/h6</c>) or an
/// upper/lower deviation pair.</summary>
public sealed record ToleranceSpec(ToleranceKind Kind, string Quality, double Upper, double Lower)
{
    /// <summary>
    /// IsEmpty looks only at Kind. The empty quality and zero deviations are placeholders that
    /// Apply never writes.
    /// </summary>
    public static readonly ToleranceSpec None = new(ToleranceKind.None, "", 0, 0);
}

/// <summary>Tolerance, prefix, suffix and nominal text override of a dimension as one immutable,
/// validated option record.</summary>
public sealed record DimensionTextOptions()
{
    public static readonly DimensionTextOptions Empty = new();

    public ToleranceSpec Tolerance { get; init; } = ToleranceSpec.None;
    public string? Prefix { get; init; }
    public string? Suffix { get; init; }
    public string? TextOverride { get; init; }

    /// <summary>
    /// True only when all four parts are absent, and Apply then leaves the dimension untouched.
    /// </summary>
    public bool IsEmpty => Tolerance.Kind == ToleranceKind.None && Prefix is null && Suffix is null && TextOverride is null;

    /// <summary>Validates the four raw inputs into the record. Throws <see cref="ArgumentException"/> naming
    /// the accepted shapes.</summary>
    public static DimensionTextOptions Parse(string? tolerance, string? prefix, string? suffix, string? textOverride) => new()
    {
        Tolerance = ParseTolerance(tolerance),
        Prefix = Clean(prefix),
        Suffix = Clean(suffix),
        TextOverride = Clean(textOverride),
    };

    /// <summary>Empty and all-whitespace text is "not given"; supplied text is trimmed.</summary>
    private static string? Clean(string? value) => value is null ? null : value.Trim() is { Length: > 0 } trimmed ? trimmed : null;

    /// <summary>Quality designation: letters and a grade, optionally a fit pair such as <c>H7/h6</c>.</summary>
    private static readonly Regex QualityPattern = new(
        @"^[A-Za-z]{1,2}[0-9]{1,2}(/[A-Za-z]{1,2}[0-9]{1,2})?$", RegexOptions.CultureInvariant);

    /// <summary>A deviation token: one explicitly signed decimal.</summary>
    private static readonly Regex SignedNumber = new(@"^[+\-][0-9]+([.][0-9]+)?$", RegexOptions.CultureInvariant);

    public static ToleranceSpec ParseTolerance(string? tolerance)
    {
        string? raw = Clean(tolerance);
        if (raw is null)
            return ToleranceSpec.None;

        // A decimal comma and the Unicode minus are normalized, so "±0,1" parses. raw keeps the
        // caller's spelling for the error text.
        string text = raw.Replace(',', '.').Replace('−', '-');
        // Symmetric form: ±0.1, +/-0.1, +-0.1.
        foreach (string symmetric in new[] { "±", "+/-", "+-" })
        {
            if (!text.StartsWith(symmetric, StringComparison.Ordinal))
                continue;

            // The magnitude must be non-negative. "±0.1" becomes +0.1/-0.1, and "±-0.1" is
            // refused.
            if (!TryNumber(text[symmetric.Length..].Trim(), out double magnitude) || magnitude < 0)
                throw Reject(raw, $"после «{symmetric}» ожидается неотрицательное число.");

            return new ToleranceSpec(ToleranceKind.Deviations, Quality: "", Upper: magnitude, Lower: -magnitude);
        }

        // '/' is a separator, so "+0.2/-0.1" and "+0.2 -0.1" both give two tokens. "H7/h6" also
        // splits, but it fails SignedNumber and reaches the quality check.
        string[] tokens = text.Split(['/', ' ', ';', '\t', '\n'], StringSplitOptions.RemoveEmptyEntries);
        // Both tokens need an explicit sign, so "0.2/-0.1" is not read as deviations.
        if (tokens.Length == 2 && SignedNumber.IsMatch(tokens[0]) && SignedNumber.IsMatch(tokens[1]))
        {
            // An overlong digit run can parse to infinity, and TryNumber refuses that.
            if (!TryNumber(tokens[0], out double upperDev) || !TryNumber(tokens[1], out double lowerDev))
                throw Reject(raw, "отклонения должны быть конечными числами.");
            // Equal deviations are allowed, for example "+0.1/+0.1".
            if (upperDev < lowerDev)
                throw Reject(raw, $"верхнее отклонение ({Num(upperDev, true)}) меньше нижнего ({Num(lowerDev, true)}).");
            return new ToleranceSpec(ToleranceKind.Deviations, Quality: "", Upper: upperDev, Lower: lowerDev);
        }

        // The pattern is matched against the whole text, so "H7 / h6" with spaces is refused.
        if (QualityPattern.IsMatch(text))
            return new ToleranceSpec(ToleranceKind.Quality, Quality: text, Upper: 0, Lower: 0);

        throw Reject(raw, "не распознано.");
    }

    /// <summary>Whole-string, culture-invariant <see cref="NumberStyles.Float"/> parse; infinities refused.</summary>
    private static bool TryNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    private static ArgumentException Reject(string value, string why) => new(
        $"Не удалось разобрать допуск «{value}»: {why} " +
        $"Допустимые формы: обозначение поля допуска («H9», «h7», «H7/h6»); " +
        $"симметричное отклонение («±0.1»); пара знаковых отклонений («+0.2/-0.1»).",
        "tolerance");

    /// <summary>Human wording of what will be written, for honest reporting.</summary>
    public string Describe()
    {
        var parts = new List<string>();
        if (TextOverride is not null)
            parts.Add($"текст номинала заменён на «{TextOverride}» (авто-измерение отключено)");
        if (Prefix is not null)
            parts.Add($"приставка «{Prefix}»");
        if (Suffix is not null)
            parts.Add($"суффикс «{Suffix}»");
        if (Tolerance.Kind == ToleranceKind.Quality)
            parts.Add($"допуск {Tolerance.Quality}");
        else if (Tolerance.Kind == ToleranceKind.Deviations)
            parts.Add($"отклонения {Num(Tolerance.Upper, sign: true)}/{Num(Tolerance.Lower, sign: true)}");
        return string.Join(", ", parts);
    }

    /// <summary>Up to three decimals; with <paramref name="sign"/>, non-negative values get a leading '+'.</summary>
    internal static string Num(double value, bool sign)
    {
        // For example, 0.2 prints as "+0.2", -0.1 as "-0.1" and 0 as "+0" when sign is set.
        string text = value.ToString("0.###", CultureInfo.InvariantCulture);
        return sign && !text.StartsWith('-') ? "+" + text : text;
    }

    /// <summary>Read-back line from the SDK's own properties: the quality designation and, when
    /// deviations are on, the upper/lower deviation pair.</summary>
    public static string DescribeReadBack(bool hasTolerance, string? quality, bool deviationOn, double upper, double lower)
    {
        var parts = new StringBuilder();
        // The quality is shown only when the SDK reports a tolerance and the string is non-blank.
        if (hasTolerance && !string.IsNullOrWhiteSpace(quality))
            parts.Append("допуск ").Append(quality.Trim());
        if (deviationOn)
        {
            if (parts.Length > 0) parts.Append(", ");
            parts.Append("отклонения ").Append(Num(upper, true)).Append('/').Append(Num(lower, true));
        }
        return parts.ToString();
    }
}

/// <summary>Writes <see cref="DimensionTextOptions"/> to a live <c>IDimensionText</c> and reads the
/// result back.</summary>
[SupportedOSPlatform("windows")]
internal static class DimensionTextWriter
{
    /// <summary>Applies <paramref name="options"/> to a live <c>IDimensionText</c>.</summary>
    public static void Apply(IDimensionText text, DimensionTextOptions options)
    {
        if (options.IsEmpty)
            return;

        // Order is load-bearing: a manual NominalText must land on a dimension whose nominal is no
        // longer auto-measured.
        if (options.TextOverride is not null)
        {
            text.AutoNominalValue = false;
            WriteLine(() => text.NominalText, options.TextOverride, "номинал (NominalText)");
        }

        if (options.Prefix is not null)
            WriteLine(() => text.Prefix, options.Prefix, "приставка (Prefix)");
        if (options.Suffix is not null)
            WriteLine(() => text.Suffix, options.Suffix, "суффикс (Suffix)");

        switch (options.Tolerance.Kind)
        {
            case ToleranceKind.Quality:
                text.Tolerance = options.Tolerance.Quality;
                text.ToleranceOn = true;
                break;

            case ToleranceKind.Deviations:
                // On failure this throws after the nominal, prefix and suffix were already
                // written, and those writes stay.
                if (!text.InitDeviations(options.Tolerance.Upper, options.Tolerance.Lower))
                    throw new InvalidOperationException("InitDeviations вернул FALSE — предельные отклонения размеру не заданы.");
                // Both upper and lower deviations are displayed, matching the pair that was
                // parsed.
                text.DeviationType = ksDimensionDeviationEnum.ksDimDeviationBoth;
                text.DeviationOn = true;
                break;
        }
    }

    /// <summary>Honest read-back from the SDK's own properties (e.g. <c>"H7/h6"</c>, <c>"+0.2/-0.1"</c>).</summary>
    public static string ReadBack(IDimensionText text)
    {
        // Only COM failures become a message. Any other exception still propagates.
        try
        {
            return DimensionTextOptions.DescribeReadBack(
                text.HasTolerance, text.Tolerance, text.DeviationOn, text.HighDeviationValue, text.LowDeviationValue);
        }
        catch (COMException exception)
        {
            // Never pretend a written tolerance could not be verified (no silent dead end).
            return "(допуск не прочитан обратно: " + exception.Message.Trim() + ")";
        }
    }

    private static void WriteLine(Func<TextLine> get, string value, string what)
    {
        // The line is declared outside try so finally releases it even when assigning Str throws.
        object? line = null;
        try
        {
            // A null text line is an error that names the field, not a skipped write.
            line = get() ?? throw new InvalidOperationException($"Текстовая строка размера недоступна: {what}.");
            ((ITextLine)line).Str = value;
        }
        finally
        {
            ComHelper.Release(line);
        }
    }
}
