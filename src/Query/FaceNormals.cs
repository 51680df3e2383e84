using System.Globalization;

namespace Kompas.Mcp.Core.Query;

/// <summary>Разбор направления нормали грани: либо ось со знаком («+X», «X», «-Z»), либо три числа через
/// запятую, точку с запятой или пробел («0,0,-1»). Возвращает вектор как задан; null — пустая строка; ArgumentException — вектор нулевой, нечисловой или не разобран.
/// Живёт в Core без COM — разбор чистый.</summary>
public static class FaceNormals
{
    public static (double X, double Y, double Z)? Parse(string value)
    {
        // A null input is treated like an empty string and returns null rather than throwing.
        var text = (value ?? "").Trim();
        if (text.Length == 0) return null;
        // Axis names are checked before numbers and are case-insensitive, so "-z" works.
        switch (text.ToUpperInvariant())
        {
            case "+X" or "X": return (1, 0, 0);
            case "-X": return (-1, 0, 0);
            case "+Y" or "Y": return (0, 1, 0);
            case "-Y": return (0, -1, 0);
            case "+Z" or "Z": return (0, 0, 1);
            case "-Z": return (0, 0, -1);
        }
        // The comma is a separator, so decimals need a dot: "0,5" splits into two parts, and
        // "0.5,0,1" parses.
        var parts = text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 3 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                              && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                              && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
        {
            var length = Math.Sqrt(x * x + y * y + z * z);
            // Squares can overflow: "1e200,0,0" has finite components but infinite length, and is
            // rejected.
            if (!double.IsFinite(length) || length <= 0)
                throw new ArgumentException("Вектор нормали должен быть конечным и ненулевым (NaN/Infinity направления не задают).", nameof(value));
            // The vector is not normalised; WithinAngle normalises both sides.
            return (x, y, z);
        }
        throw new ArgumentException(
            $"Не разобрано направление нормали '{value}'. Допустимо: ось со знаком (X|-X|Y|-Y|Z|-Z) или три числа через запятую («0,0,-1»).", nameof(value));
    }
}
