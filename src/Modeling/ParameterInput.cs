using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// From parsing, either Value is finite and Expression is null, or Expression holds text and Value
/// is NaN.
/// </summary>
public readonly record struct ParameterInput(double Value, string? Expression)
{
    public bool IsExpression => Expression is not null;

    /// <summary>
    /// Unlike Parse, this conversion does no finiteness check.
    /// </summary>
    public static implicit operator ParameterInput(double value) => new(value, null);

    /// <summary>
    /// Numbers use invariant "G", so the decimal point is always '.'.
    /// </summary>
    public override string ToString() => Expression ?? Value.ToString("G", CultureInfo.InvariantCulture);
}

/// <summary>
/// Параметры операций — из JSON (числа 3, текст "3.5" и "0.5*sx()") и из кода (double, float, int, long, decimal, строка).
/// </summary>
public static class ParameterInputs
{
    public static ParameterInput Parse(object? raw, string parameter, double fallback = 0) =>
        ParseCore(raw, parameter, fallback);

    /// <summary>
    /// Задан ли параметр. Отсутствие встречается в обе стороны: как именованный аргумент, не указанный в JSON-запросе
    /// (в местах вызова приходит JsonElement с ValueKind=Undefined), так и необязательное поле, которое ассистент заполнил
    /// как null. И то и другое означает «взять значение по умолчанию», а не ошибку ввода.
    /// </summary>
    public static bool IsGiven(object? raw) =>
        raw is not null && !(raw is JsonElement element && element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null);

    /// <summary>
    /// Как <see cref="IsGiven"/>, но различает «не задано» (null) и «задано нулём».
    /// </summary>
    public static ParameterInput? ParseOptional(object? raw, string parameter) =>
        IsGiven(raw) ? ParseCore(raw, parameter, 0) : null;

    /// <summary>
    /// JSON Undefined and Null map to the fallback just like a C# null, matching IsGiven. Booleans,
    /// arrays and objects throw. Integer and decimal inputs skip the finiteness check because they
    /// are always finite.
    /// </summary>
    private static ParameterInput ParseCore(object? raw, string parameter, double fallback) => raw switch
    {
        null => new ParameterInput(fallback, null),
        JsonElement { ValueKind: JsonValueKind.Undefined } => new ParameterInput(fallback, null),
        JsonElement { ValueKind: JsonValueKind.Null } => new ParameterInput(fallback, null),
        JsonElement { ValueKind: JsonValueKind.Number } element => Number(element.GetDouble(), parameter),
        JsonElement { ValueKind: JsonValueKind.String } element => FromString(element.GetString(), parameter),
        JsonElement element => throw Bad(parameter, element.ValueKind.ToString()),
        string text => FromString(text, parameter),
        double number => Number(number, parameter),
        float number => Number(number, parameter),
        int number => new ParameterInput(number, null),
        long number => new ParameterInput(number, null),
        decimal number => new ParameterInput((double)number, null),
        _ => throw Bad(parameter, raw.GetType().Name)
    };

    private static ParameterInput FromString(string? value, string parameter)
    {
        var text = (value ?? "").Trim();
        if (text.Length == 0)
            throw new ArgumentException(
                $"Параметр «{parameter}» задан пустой строкой: нужно число (3) либо выражение (имя переменной детали или формула).",
                parameter);

        // With invariant culture and no thousands flag, "3,5" does not parse and is kept as an
        // expression. "Infinity" or "NaN" do parse, and then Number rejects them.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return Number(number, parameter);

        // Any other non-blank text becomes an expression. Value is NaN here, so callers must check
        // IsExpression before using Value.
        return new ParameterInput(double.NaN, text);
    }

    private static ParameterInput Number(double value, string parameter)
    {
        if (!double.IsFinite(value))
            throw new ArgumentException($"Параметр «{parameter}» должен быть конечным числом.", parameter);
        return new ParameterInput(value, null);
    }

    private static ArgumentException Bad(string parameter, string kind) => new(
        $"Параметр «{parameter}» имеет неподдерживаемый тип ({kind}): нужно число либо строка " +
        "с именем переменной или формулой.", parameter);
}

/// <summary>Запись о назначении параметру операции выражения. expression — имя переменной модели либо формула.</summary>
public sealed class ParameterLinkInput
{
    [JsonPropertyName("feature")]
    [Description("Операция: индекс узла, если строка целочисленная («2»), иначе имя узла дерева построения («Рельеф букв Badge»)")]
    public string Feature { get; set; } = "";

    [JsonPropertyName("parameter")]
    [Description("Параметр операции: «Расстояние 1» (глубина), «Угол 1», «Радиус», «Длина 1», «Координата X», «Длина», «Ширина» — как их зовёт список list_parameters")]
    public string Parameter { get; set; } = "";

    [JsonPropertyName("expression")]
    [Description("Выражение: имя переменной модели («badge_T»), формула («badge_T-base_T») или число")]
    public string Expression { get; set; } = "";
}
