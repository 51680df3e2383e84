using System.Text;
using System.Text.Json;

namespace Kompas.Mcp.Core;

/// <summary>
/// Нормализация вводимых агентом значений-перечислений: регистр и пробелы.
/// </summary>
public static class EnumInput
{
    public static string Key(string? value, string parameter)
    {
        RejectPackedJson(value, parameter);
        return (value ?? "").Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Верхний регистр — для ключей каталогов библиотек (там значения вроде RGB
    /// или GOST_2_302): без перевода агент, переписавший значение вниз,
    /// не находил его в каталоге.
    /// </summary>
    public static string KeyUpper(string? value, string parameter)
    {
        RejectPackedJson(value, parameter);
        return (value ?? "").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// В параметр — одно значение (слово или список через запятую), что бы ни
    /// говорил текст модели. Всё, что начинается как JSON-объект или массив, —
    /// всегда чужое, сколько бы ключей оно ни содержало.
    /// </summary>
    public static void RejectPackedJson(string? value, string parameter)
    {
        var text = value?.TrimStart();
        if (string.IsNullOrEmpty(text) || (text[0] != '{' && text[0] != '['))
            return;
        throw new ArgumentException(
            $"в {parameter} пришёл JSON с аргументами — передайте их отдельными полями: {Example(text)}.");
    }

    private static string Example(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                var pairs = doc.RootElement.EnumerateObject()
                    .Select(p => p.Value.ValueKind == JsonValueKind.String
                        ? $"{p.Name}=\"{p.Value.GetString()}\""
                        : $"{p.Name}={p.Value.GetRawText()}")
                    .ToList();
                if (pairs.Count > 0) return string.Join(", ", pairs);
            }
        }
        catch (JsonException)
        {
            // Недоступный разбору фрагмент не должен ломать сам отказ.
        }
        return "в параметр — только его значение (слово или список через запятую), остальные аргументы — своими полями";
    }
}
