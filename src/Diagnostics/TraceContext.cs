using System.Text.Json.Nodes;

namespace Kompas.Mcp.Core.Diagnostics;

/// <summary>
/// Подхват <c>traceparent</c> из <c>_meta</c> входящего вызова инструмента,
/// чтобы связать логи клиента и сервера одним идентификатором трассы.
/// </summary>
public static class TraceContext
{
    /// <summary>
    /// Ищет <c>traceparent</c> в <c>_meta</c>; регистр и разделители ключа — любые.
    /// Берётся первый подходящий ключ; если его значение не строка или пустое — <see langword="null"/>.
    /// </summary>
    public static string? Traceparent(JsonObject? meta)
    {
        if (meta is null)
        {
            return null;
        }

        // Only the first key that matches is examined; a later duplicate spelling such as
        // "trace_parent" after "traceparent" is never read, even when the first value is unusable.
        foreach (var (key, node) in meta)
        {
            if (Matches(key))
            {
                // A non-string or whitespace-only value gives null, and a usable value is returned
                // trimmed, so "  00-ab  " comes back as "00-ab".
                return node is JsonValue value
                    && value.TryGetValue<string>(out var text)
                    && text.Trim().Length > 0
                    ? text.Trim()
                    : null;
            }
        }
        return null;
    }

    // traceparent / trace-parent / trace_parent — регистр любой.
    private static bool Matches(string key) =>
        key.Replace("-", "", StringComparison.Ordinal)
           .Replace("_", "", StringComparison.Ordinal)
           .Equals("traceparent", StringComparison.OrdinalIgnoreCase);
}
