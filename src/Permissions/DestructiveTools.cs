using System.Text.Json;

namespace Kompas.Mcp.Core.Permissions;

/// <summary>
/// Костяк вопроса "разрешаем ли разрушающее действие". Чистая логика,
/// решение на вход, вердикт на выход, никаких окон и потоков.
/// </summary>
public sealed record DestructiveVerdict(bool NeedsConfirmation, string? Reason)
{
    public static DestructiveVerdict Confirm(string reason) => new(true, reason);

    /// <summary>Пропуск без вопросов: имя не из этого списка,
    /// или вызов не про удаление.</summary>
    public static readonly DestructiveVerdict Harmless = new(false, null);
}

/// <summary>
/// Какие вызовы инструментов требуют подтверждения пользователя:
/// удаление операций, компонентов, объектов чертежа и переменных,
/// закрытие всех документов без сохранения, удаление исполнения.
/// Список сознательно короткий: лишний вопрос обременяет.
/// </summary>
public static class DestructiveTools
{
    /// <summary>Снимает префикс имени сервера без учёта регистра:
    /// kompas_feature_delete даёт feature_delete.</summary>
    public static string Normalize(string toolName, string mcpServerName = "kompas")
    {
        var prefix = mcpServerName + "_";
        return toolName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? toolName[prefix.Length..]
            : toolName;
    }

    /// <summary>Удаления, о которых спрашиваем всегда.</summary>
    static readonly Dictionary<string, string> AlwaysDestructive =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["feature_delete"] = "удаление операции из дерева",
            ["assembly_delete"] = "удаление компонента или сопряжения",
            ["drawing_delete"] = "удаление вида или объекта чертежа",
            ["delete_variable"] = "удаление переменной",
        };

    /// <summary>
    /// Checks run in order: the fixed list first, then document_close, then embodiment. Every other
    /// name is harmless. Names are always normalized with the default server name.
    /// </summary>
    public static DestructiveVerdict Judge(string toolName, JsonElement arguments)
    {
        var name = Normalize(toolName);
        if (AlwaysDestructive.TryGetValue(name, out var always))
        {
            return DestructiveVerdict.Confirm(always);
        }
        if (name.Equals("document_close", StringComparison.OrdinalIgnoreCase))
        {
            // Only a JSON true counts. A string "true", a number, or a missing flag all let the
            // close pass without a question.
            return Flag(arguments, "all")
                ? DestructiveVerdict.Confirm("закрытие ВСЕХ документов без сохранения")
                : DestructiveVerdict.Harmless;
        }
        // A missing or non-string action means no confirmation is asked. The action is read as
        // the tool reads it (EnumInput.Key: trimmed, any case).
        if (name.Equals("embodiment", StringComparison.OrdinalIgnoreCase)
            && Text(arguments, "action") is { } action
            && EnumInput.Key(action, "action") == "delete")
        {
            return DestructiveVerdict.Confirm("удаление исполнения");
        }
        return DestructiveVerdict.Harmless;
    }

    /// <summary>
    /// Arguments that are not an object, such as null or an array, read as absent instead of
    /// throwing.
    /// </summary>
    static bool Flag(JsonElement arguments, string name) =>
        arguments.ValueKind == JsonValueKind.Object
        && arguments.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.True;

    static string? Text(JsonElement arguments, string name) =>
        arguments.ValueKind == JsonValueKind.Object
        && arguments.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
