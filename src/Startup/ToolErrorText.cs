using System.Text.Json;
using System.Text.RegularExpressions;

namespace Kompas.Mcp.Core.Startup;

/// <summary>
/// Собирает текст ошибки инструмента из цепочки исключений, чтобы модель видела причину отказа,
/// а не общий ответ без подробностей.
/// </summary>
public static partial class ToolErrorText
{
    internal const string InternalFailure =
        "внутренний сбой сервера; повтор с теми же аргументами не поможет — проверьте document_list " +
        "(есть ли активный документ нужного типа) или сообщите о сбое";

    /// <summary>
    /// HResult <c>RPC_S_SERVER_UNAVAILABLE</c> (0x800706BA): им рантайм отзывается на обращение
    /// к завершившемуся процессу КОМПАС.
    /// </summary>
    private const int RpcServerUnavailable = unchecked((int)0x800706BA);

    /// <summary>
    /// Подсказка, которой заканчивается ответ, когда процесс КОМПАС перестал отвечать.
    /// </summary>
    private const string LostServerAdvice =
        "процесс КОМПАС не отвечает: скорее всего, он завершился, и подключение мертво. Вызовите " +
        "kompas_connect — он поднимет новый экземпляр; несохранённая работа потеряна вместе со старым.";

    /// <summary>
    /// Текст отказа инструмента: до трёх различных причин по цепочке исключений и, если процесс
    /// КОМПАС пропал, подсказка о переподключении.
    /// </summary>
    public static string Describe(string toolName, Exception exception)
    {
        // toolName may be null or blank; the exception may not be null.
        ArgumentNullException.ThrowIfNull(exception);

        var reasons = new List<string>(3);
        // Follows InnerException from the unwrapped exception and keeps at most three reasons.
        // Aggregate links never give text, empty reasons are skipped, and a message repeated down
        // the chain counts once.
        for (var e = Unwrap(exception); e is not null && reasons.Count < 3; e = e.InnerException)
        {
            var reason = ReasonOf(e);
            if (reason.Length > 0 &&
                e is not AggregateException &&
                !reasons.Contains(reason))
                reasons.Add(reason);
        }

        // Ни одно звено не дало текста — остаётся только имя типа исключения.
        if (reasons.Count == 0)
            reasons.Add(exception.GetType().Name);

        // The lost-server advice is appended after the three-reason cap, so the text can hold four
        // parts. The check starts from the original exception, not the unwrapped one, and also
        // looks inside aggregates with several inner exceptions, which Unwrap leaves as they are.
        if (MentionsLostServer(exception)) reasons.Add(LostServerAdvice);

        var tool = string.IsNullOrWhiteSpace(toolName) ? "Инструмент" : $"Инструмент «{toolName}»";
        return $"{tool} не выполнен: {string.Join(" ← ", reasons)}";
    }

    /// <summary>
    /// Причина одного звена. Внутренние сбои (<c>NullReferenceException</c>,
    /// <c>InvalidCastException</c>) заменяются общим текстом; у <c>ArgumentException</c>
    /// хвост «(Parameter '...')» убирается, а имя параметра добавляется, если его нет в тексте.
    /// </summary>
    internal static string ReasonOf(Exception e)
    {
        // HiddenDetail matches these same two types to recover the real type and message. Change
        // both places together, or hidden faults lose their detail.
        if (e is NullReferenceException or InvalidCastException) return InternalFailure;
        if (e is JsonException bad) return DescribeJson(bad);

        if (e is ArgumentException argumentError)
        {
            // For example, "Value cannot be null. (Parameter 'path')" becomes "Value cannot be
            // null." with " [параметр path]" added.
            var cleaned = ParameterTail().Replace(argumentError.Message ?? "", "").Trim();
            // Имена параметров разбора значения (value, text, spec, v) к причине не добавляются.
            var suffix = !string.IsNullOrEmpty(argumentError.ParamName) &&
                argumentError.ParamName is not ("value" or "text" or "spec" or "v") &&
                !cleaned.Contains(argumentError.ParamName, StringComparison.OrdinalIgnoreCase)
                    ? $" [параметр {argumentError.ParamName}]" : "";
            return cleaned + suffix;
        }

        return (e.Message ?? "").Trim();
    }

    /// <summary>
    /// Тип и текст первого внутреннего сбоя в цепочке или <c>null</c>, если его нет.
    /// </summary>
    public static string? HiddenDetail(Exception exception)
    {
        for (var e = Unwrap(exception); e is not null; e = e.InnerException)
            if (e is NullReferenceException or InvalidCastException)
                return $"{e.GetType().Name}: {e.Message}";
        return null;
    }

    [GeneratedRegex(@"\s*\(Parameter '[^']*'\)")]
    private static partial Regex ParameterTail();

    [GeneratedRegex(@"converted to ([\w\.\+`\[\],]+)")]
    private static partial Regex ConvertedTo();

    /// <remarks>
    /// Путь берётся из <see cref="JsonException.Path"/>; если в тексте есть «converted to ...»,
    /// ожидаемый тип называется коротко, иначе берётся первое предложение сообщения.
    /// </remarks>
    private static string DescribeJson(JsonException e)
    {
        var where = string.IsNullOrEmpty(e.Path) ? "" : $" по пути {e.Path}";
        // TrimEnd is needed because the captured class includes '.', so a sentence-ending period
        // is caught too. For example, "converted to System.Int32." gives "System.Int32", which
        // reads as "целое число".
        var expected = ConvertedTo().Match(e.Message ?? "") is { Success: true } hit
            ? ShortType(hit.Groups[1].Value.TrimEnd('.')) : null;

        return expected is null
            ? $"неверная форма аргумента{where}: {(e.Message ?? "").Split('.')[0].Trim()}; " +
              "сверьтесь со схемой инструмента"
            : $"неверная форма аргумента{where}: ожидается {expected}; сверьтесь со схемой " +
              "инструмента";
    }

    /// <summary>
    /// LastIndexOfAny returns -1 when there is no separator, so +1 keeps the whole name. '+' cuts
    /// nested type names. For example, "System.String[]" gives "массив String".
    /// </summary>
    private static string ShortType(string full) =>
        full[(full.LastIndexOfAny(['.', '+']) + 1)..] switch
        {
            "Int32" or "Int64" or "Int16" => "целое число",
            "Double" or "Single" or "Decimal" => "число",
            "String" => "строка",
            "Boolean" => "true/false",
            var other when other.EndsWith("[]", StringComparison.Ordinal) =>
                $"массив {other[..^2]}",
            var other => $"объект {other}",
        };

    /// <remarks>
    /// Ищет <c>RPC_S_SERVER_UNAVAILABLE</c> в любом звене цепочки, заходя и внутрь
    /// <c>AggregateException</c>.
    /// </remarks>
    private static bool MentionsLostServer(Exception exception)
    {
        for (var e = exception; e is not null; e = e.InnerException)
        {
            if (e.HResult == RpcServerUnavailable) return true;
            // Each inner exception of an aggregate is searched in full, so the server loss is
            // found at any depth.
            if (e is AggregateException aggregate && aggregate.InnerExceptions.Any(MentionsLostServer))
                return true;
        }
        return false;
    }

    /// <remarks>
    /// Агрегат с единственным внутренним исключением разворачивается до этого исключения.
    /// </remarks>
    private static Exception Unwrap(Exception exception) =>
        exception is AggregateException { InnerExceptions.Count: 1 } aggregate
            ? Unwrap(aggregate.InnerExceptions[0])
            : exception;

    /// <summary>
    /// Текст отказа для инструмента, модуль которого выключен целиком.
    /// </summary>
    public static string DescribeDisabledModule(string toolName, string moduleName, string envVarName)
    {
        var module = string.IsNullOrEmpty(moduleName) ? "неизвестный" : moduleName;
        var how = string.IsNullOrEmpty(envVarName)
            ? "включите его модуль и перезапустите сервер"
            : $"установите {envVarName}=true (или уберите переменную) и перезапустите сервер";

        return $"Инструмент «{toolName}» полностью отключён (модуль «{module}»): {how}.";
    }
}
