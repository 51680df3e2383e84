/*
 * Converts user-supplied colour text into the COLORREF integer layout, and converts that integer
 * back into a hex string for replies. Parse trims the input and resolves a case-insensitive name
 * through the Named table to hex text. It then expands three-digit shorthand, checks for six hex
 * digits and hands the split channels to FromRgb. FromRgb puts red in the low byte and blue in the
 * third byte. Format reverses that byte order for any value that fits in 24 bits.
 */
using System.Globalization;

namespace Kompas.Mcp.Core.Appearance;

/// <summary>
/// Цвет в виде COLORREF: <c>0x00BBGGRR</c> (<c>Red + 256·Green + 65536·Blue</c>). Принимает «#RRGGBB», «#RGB» или имя цвета.
/// </summary>
public static class AppearanceColor
{
    /// <summary>Цвет КОМПАС по умолчанию: серый 0x909090.</summary>
    public const int KompasDefault = 0x909090;

    /// <summary>«#RRGGBB» / «#RGB» / именованный цвет → COLORREF (0x00BBGGRR).</summary>
    public static int Parse(string text, string parameter = "color")
    {
        // Null, empty and whitespace-only input are rejected before Trim is called. The parameter
        // argument names the offending argument in the exception.
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Цвет не задан: нужен «#RRGGBB» (например «#C0392B») или имя.", parameter);
        var t = text.Trim();
        // The name lookup runs before hex handling and replaces t with the table's "#RRGGBB" text.
        // Named colours therefore go through the same validation and conversion as typed hex, and
        // the lookup ignores case.
        if (Named.TryGetValue(t, out var named)) t = named;
        // The leading '#' is optional, so "C0392B" and "#C0392B" give the same result.
        var hex = t.StartsWith('#') ? t[1..] : t;
        // Each of three hex digits is doubled, so "abc" becomes "aabbcc". A three-character string
        // that is not hex skips this step and fails the check below.
        if (hex.Length == 3 && hex.All(Uri.IsHexDigit))
            hex = string.Concat(hex.Select(c => new string(c, 2))); // «#RGB» → «#RRGGBB»
        // The hint lists only names whose characters are all below 128, so the Cyrillic aliases
        // are left out of the message.
        if (hex.Length != 6 || !hex.All(Uri.IsHexDigit))
            throw new ArgumentException(
                $"Не понимаю цвет «{text}». Допустимо: «#RRGGBB» (например «#C0392B»), «#RGB» или имя: {string.Join(", ", Named.Keys.Where(k => k.All(c => c < 128)))}.", parameter);
        // Six hex digits are at most 0xFFFFFF, so the value always fits in an int as a
        // non-negative number.
        var rgb = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // For "#C0392B", rgb is 0xC0392B, so r = 0xC0, g = 0x39 and b = 0x2B. FromRgb then returns
        // 0x2B39C0, with the channel bytes reversed relative to the text.
        return FromRgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }

    /// <summary>RGB (0–255 каждый) → COLORREF.</summary>
    public static int FromRgb(int r, int g, int b) => (b << 16) | (g << 8) | r;

    /// <summary>COLORREF → «#RRGGBB» — для ответов.</summary>
    public static string Format(int colorRef) =>
        colorRef < 0 || colorRef > 0xFFFFFF
            ? "0x" + colorRef.ToString("X8", CultureInfo.InvariantCulture) // вне 24 бит — как есть
            : System.FormattableString.Invariant($"#{colorRef & 0xFF:X2}{(colorRef >> 8) & 0xFF:X2}{(colorRef >> 16) & 0xFF:X2}");

    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase. Several keys share one value, such as English
    /// names and Cyrillic spellings with and without ё. Values are "#RRGGBB" strings that Parse
    /// validates again after the lookup.
    /// </summary>
    private static readonly Dictionary<string, string> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = "#FF0000", ["красный"] = "#FF0000",
        ["green"] = "#008000", ["зелёный"] = "#008000", ["зеленый"] = "#008000",
        ["blue"] = "#0000FF", ["синий"] = "#0000FF",
        ["lightblue"] = "#87CEEB", ["голубой"] = "#87CEEB",
        ["yellow"] = "#FFD700", ["жёлтый"] = "#FFD700", ["желтый"] = "#FFD700",
        ["orange"] = "#FF8C00", ["оранжевый"] = "#FF8C00",
        ["white"] = "#FFFFFF", ["белый"] = "#FFFFFF",
        ["black"] = "#202020", ["чёрный"] = "#202020", ["черный"] = "#202020",
        ["gray"] = "#909090", ["grey"] = "#909090", ["серый"] = "#909090",
        ["darkgray"] = "#505050", ["darkgrey"] = "#505050", ["тёмно-серый"] = "#505050", ["темно-серый"] = "#505050",
        ["lightgray"] = "#D0D0D0", ["lightgrey"] = "#D0D0D0", ["светло-серый"] = "#D0D0D0",
        ["brown"] = "#8B4513", ["коричневый"] = "#8B4513",
        ["purple"] = "#800080", ["фиолетовый"] = "#800080",
        ["pink"] = "#FF69B4", ["розовый"] = "#FF69B4",
        ["cyan"] = "#00CED1", ["бирюзовый"] = "#00CED1",
        ["navy"] = "#1F3A93", ["тёмно-синий"] = "#1F3A93", ["темно-синий"] = "#1F3A93",
        ["gold"] = "#D4AF37", ["золотой"] = "#D4AF37",
        ["silver"] = "#C0C0C0", ["серебристый"] = "#C0C0C0",
    };
}
