using System.Globalization;
using System.Text.Json;
using System.Linq;

#pragma warning disable CA1031

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Граница контракта «номер → хендл»: разбор входа инструмента для полей-хендлов.
/// Не хендл и не пусто — отказ с причиной и подсказкой.
/// Разбор строгий: «42.7» — не хендл, а прежняя числовая адресация.
/// </summary>
public static class BuildHandleInputs
{
    /// <summary>
    /// Обязательный хендл: пусто или отсутствие — отказ с описанием формата хендла.
    /// </summary>
    public static string Parse(object? raw, string parameter)
    {
        // Only absent or blank input reaches this message. Values of the wrong kind throw earlier,
        // inside TryText, with their own message.
        return BuildHandleInputs.TryText(raw, parameter, out var text)
            ? text!
            : throw new ArgumentException(
                $"Параметр {parameter} не задан: нужен хендл — {BuildHandles.Shape}. " +
                $"{BuildHandles.Describe}", parameter);
    }

    /// <summary>Необязательный хендл: пусто и отсутствие — <c>null</c>.</summary>
    public static string? ParseOptional(object? raw, string parameter)
    {
        return TryText(raw, parameter, out var text) ? text : null;
    }

    /// <summary>Множественное поле (<c>string[]</c>): каждый элемент разбирается как одиночный хендл.</summary>
    public static IReadOnlyList<string> ParseMany(object?[]? raw, string parameter)
    {
        // A null or empty array gives an empty result, not an error. Whether at least one handle
        // is required is up to the caller.
        if (raw is null || raw.Length == 0)
        {
            return [];
        }

        var list = new List<string>(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            // The element label "name[i]" goes into the numeric, list and wrapper messages, while
            // the exception's paramName stays the whole parameter.
            if (!TryText(raw[i], $"{parameter}[{i}]", out var text))
            {
                throw new ArgumentException(
                    $"Элемент {parameter}[{i}] пуст: нужен хендл — {BuildHandles.Shape}.",
                    parameter);
            }
            list.Add(text!);
        }
        return list;
    }

    /// <summary>
    /// Текст хендла из входа: строка или строковый JSON-элемент. Числа, списки, объекты
    /// и прочие значения — отказ с подсказкой; пусто и отсутствие — <c>false</c>.
    /// </summary>
    private static bool TryText(object? raw, string parameter, out string? text)
    {
        text = null;
        switch (raw)
        {
            case null:
                return false;
            // JSON null and undefined count as absent, like a CLR null. The optional form yields
            // null, and the required form gives its "not set" message.
            case JsonElement { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null }:
                return false;
            case JsonElement json:
                // A JSON string goes back through the string branch, so it gets the same trimming,
                // unwrapping and numeric checks as a plain string.
                return TryText(json.ValueKind switch
                {
                    JsonValueKind.Undefined or JsonValueKind.Null => null,
                    JsonValueKind.String => json.GetString(),
                    // Число без кавычек — прежняя адресация по id, не хендл.
                    JsonValueKind.Number => throw BuildHandleInputs.Numeric(parameter, json.GetRawText()),
                    // Список вместо одного хендла.
                    JsonValueKind.Array => throw BuildHandleInputs.ListInSingle(parameter, json),
                    // Объект-обёртка вместо хендла.
                    JsonValueKind.Object => throw BuildHandleInputs.Wrapped(parameter, json),
                    // Прочие значения (true, false) — не хендл.
                    _ => throw BuildHandleInputs.NotAHandle(parameter, json.GetRawText())
                }, parameter, out text);
            case string raw1:
            {
                var trimmed = raw1.Trim();
                if (trimmed.Length == 0)
                {
                    return false;
                }
                // Text starting with '[' or '{' that parses as JSON is unwrapped and checked
                // again, so a list or object sent as a string gets the list or wrapper message.
                // Text that fails to parse goes on as ordinary text.
                var structured = trimmed[0] is '[' or '{';
                if (structured && TryJson(trimmed, out var wrapped))
                {
                    return TryText(wrapped, parameter, out text);
                }
                // Число в строке отвергается так же, как число без кавычек.
                if (BuildHandleInputs.IsNumeric(trimmed))
                {
                    throw BuildHandleInputs.Numeric(parameter, trimmed);
                }
                // Any other non-empty text is returned trimmed; it is not matched against the
                // handle grammar here.
                text = trimmed;
                return true;
            }
            // Boxed CLR numbers get the same refusal as JSON numbers. The invariant culture keeps
            // "42.7" in the message whatever the locale.
            case sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal:
                throw BuildHandleInputs.Numeric(parameter, Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "");
            default:
                throw BuildHandleInputs.NotAHandle(parameter, raw.ToString() ?? "");
        }
    }

    /// <summary>
    /// Разбор строки, похожей на JSON-массив или объект; не JSON — <c>false</c>.
    /// </summary>
    private static bool TryJson(string text, out JsonElement value)
    {
        try
        {
            // Clone detaches the element from the document, whose buffers are released when the
            // using scope ends.
            using var document = System.Text.Json.JsonDocument.Parse(text);
            value = document.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            value = default;
            return false;
        }
    }

    /// <summary>Строка — число (инвариантная культура).</summary>
    private static bool IsNumeric(string value)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Отказ для числового входа: адресация по числовым id заменена хендлами.
    /// </summary>
    private static ArgumentException Numeric(string parameter, string value)
    {
        // A dedicated subtype lets callers tell legacy numeric addressing apart from other bad
        // input. Its constructor takes the parameter first, the reverse of ArgumentException.
        return new BuildHandleInputException(
            parameter,
            $"Адресация по числовым id заменена хендлами: {parameter}={value} больше не действует. " +
            $"Возьмите хендл из ответа инструмента, который объект создал (sketch_create, extrude, " +
            $"revolve, fillet_edge, …) — {BuildHandles.Shape}. Если ответ утерян, перечитайте дерево " +
            "через describe_model(sections=tree) и постройте нужное заново: хендлы живут только " +
            "внутри текущей сессии построения (help(topic=\"build-handles\")).");
    }

    /// <summary>Отказ для списка на месте одного хендла, с подсказкой первого найденного хендла.</summary>
    private static ArgumentException ListInSingle(string parameter, JsonElement array)
    {
        var count = array.GetArrayLength();
        // Only strings that pass BuildHandles.TryParse count, so the suggestion is always a
        // well-formed handle. The search stops at the first hit.
        var handle = array.EnumerateArray().Select(BuildHandleInputs.FirstHandle).FirstOrDefault(h => h is not null);
        var suggestion = handle is null ? $"нужен {BuildHandles.Shape}" : $"{parameter}=\"{handle}\"";
        return new ArgumentException(
            $"Параметр {parameter} принимает ОДИН хендл строкой, а получил список из {count}: " +
            $"{BuildHandleInputs.Preview(array)}. Несколько объектов передаются парным параметром во " +
            $"множественном числе (ids, sketchIds, featureIds — смотрите схему инструмента); по одному — так: " +
            $"{suggestion}.",
            parameter);
    }

    /// <summary>Отказ для объекта-обёртки вокруг хендла, с подсказкой найденного хендла.</summary>
    private static ArgumentException Wrapped(string parameter, JsonElement obj)
    {
        var handle = BuildHandleInputs.FirstHandle(obj);
        var suggestion = handle is null
            ? $"нужен сам хендл строкой — {BuildHandles.Shape}"
            : $"уберите обёртку: {parameter}=\"{handle}\"";
        return new ArgumentException(
            $"Параметр {parameter}={BuildHandleInputs.Preview(obj)} обёрнут в объект: {suggestion}.",
            parameter);
    }

    /// <summary>Первый хендл в значении любой вложенности; не найден — <c>null</c>.</summary>
    private static string? FirstHandle(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => BuildHandles.TryParse(value.GetString(), out var handle) ? handle.Text : null,
            JsonValueKind.Object => value.EnumerateObject()
                .Select(property => BuildHandleInputs.FirstHandle(property.Value))
                .FirstOrDefault(h => h is not null),
            JsonValueKind.Array => value.EnumerateArray()
                .Select(BuildHandleInputs.FirstHandle)
                .FirstOrDefault(h => h is not null),
            _ => null
        };
    }

    /// <summary>Первые 120 символов сырого JSON-фрагмента для сообщения.</summary>
    private static string Preview(JsonElement value)
    {
        string text = value.GetRawText();
        // Example: a 300-char fragment becomes its first 120 chars plus "…".
        return text.Length > 120 ? text.Substring(0, 120) + "…" : text;
    }

    /// <summary>
    /// Отказ для значения, не похожего на хендл.
    /// </summary>
    private static ArgumentException NotAHandle(string parameter, string value)
    {
        return new ArgumentException(
            $"Параметр {parameter}={value} не похож на хендл: ожидается {BuildHandles.Shape}. " +
            $"{BuildHandles.Describe}",
            parameter);
    }
}

/// <summary>
/// Числовой вход на месте хендла.
/// </summary>
public sealed class BuildHandleInputException(string parameter, string message)
    : ArgumentException(message, parameter);
