/*
 * Holds the data of one tool call and renders it as a compact single-line JSON object with short
 * keys. Fixed fields come first, and optional ones are written only when they carry a value. Long
 * strings are cut by Truncate to the limits declared at the top, so each record stays bounded in
 * size.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Kompas.Mcp.Core.Diagnostics;

/// <summary>Одна запись журнала операций — вызов инструмента.</summary>
public sealed record OperationLogEntry
{
    /// <summary>
    /// Limits count UTF-16 characters: result text, serialized arguments, and each of the
    /// trace-like strings.
    /// </summary>
    public const int ResultLimit = 500;
    public const int ArgumentsLimit = 8000;
    public const int TraceLimit = 200;

    public required DateTimeOffset Timestamp { get; init; }

    public required string Tool { get; init; }

    public IReadOnlyDictionary<string, JsonElement>? Arguments { get; init; }

    public string? Session { get; init; }

    public string? Client { get; init; }

    public string? Trace { get; init; }

    public string? Protocol { get; init; }

    public string? Negotiated { get; init; }

    public string? Elicitation { get; init; }

    public bool? Mrtr { get; init; }

    public bool? ProgressRequested { get; init; }

    public TimeSpan Duration { get; init; }

    public required bool Ok { get; init; }

    public string? Result { get; init; }

    public string? Error { get; init; }

    public string ToJson()
    {
        using var stream = new MemoryStream(512);
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            writer.WriteStartObject();
            // Converted to UTC with millisecond precision and the invariant culture, so every line
            // has the same timestamp format regardless of offset or locale.
            writer.WriteString("ts", Timestamp.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteString("tool", Tool);
            // Rounded to whole milliseconds, e.g. 12.6 ms is written as 13.
            writer.WriteNumber("ms", (long)Math.Round(Duration.TotalMilliseconds));
            writer.WriteBoolean("ok", Ok);
            if (!string.IsNullOrEmpty(Session))
                writer.WriteString("session", Session);
            if (!string.IsNullOrEmpty(Client))
                writer.WriteString("client", Client);
            if (Trace is { Length: > 0 } trace)
                writer.WriteString("traceparent", Truncate(trace, TraceLimit));
            if (Protocol is { Length: > 0 } protocol)
                writer.WriteString("protocol", Truncate(protocol, TraceLimit));
            if (Negotiated is { Length: > 0 } negotiated)
                writer.WriteString("negotiated", Truncate(negotiated, TraceLimit));
            if (Elicitation is { Length: > 0 } elicitation)
                writer.WriteString("elicitation", Truncate(elicitation, TraceLimit));
            // Mrtr is written whenever it is set, false included, while progress appears only when
            // true.
            if (Mrtr is { } mrtr)
                writer.WriteBoolean("mrtr", mrtr);
            if (ProgressRequested == true)
                writer.WriteBoolean("progress", true);
            WriteArguments(writer);
            // A non-empty error suppresses the result; resultChars keeps the full length so the
            // size of a truncated result is still known.
            if (!string.IsNullOrEmpty(Error))
            {
                writer.WriteString("error", Error);
            }
            else if (Result is not null)
            {
                writer.WriteString("result", Truncate(Result, ResultLimit));
                writer.WriteNumber("resultChars", Result.Length);
            }
            writer.WriteEndObject();
        }

        // Read after the using block ends, so the writer has flushed into the stream.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Аргументы пишутся как JSON, а слишком длинные — обрезанной строкой.</summary>
    private void WriteArguments(Utf8JsonWriter writer)
    {
        if (Arguments is null || Arguments.Count == 0)
            return;

        string json = SerializeArguments(Arguments);
        writer.WritePropertyName("args");
        // Short arguments are embedded as a raw JSON object without re-validation, since the
        // writer above produced them; longer ones become a truncated string, so readers must
        // accept either type for args.
        if (json.Length <= ArgumentsLimit)
        {
            writer.WriteRawValue(json, skipInputValidation: true);
            return;
        }
        writer.WriteStringValue(Truncate(json, ArgumentsLimit));
    }

    private static string SerializeArguments(IReadOnlyDictionary<string, JsonElement> arguments)
    {
        using var stream = new MemoryStream(256);
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            writer.WriteStartObject();
            foreach ((string name, JsonElement value) in arguments)
            {
                writer.WritePropertyName(name);
                value.WriteTo(writer);
            }
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static string Truncate(string text, int limit)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A non-positive limit disables truncation. Example: 510 characters with limit 500 give
        // the first 500 plus the marker …[+10 симв.].
        if (limit <= 0 || text.Length <= limit)
            return text;
        return text.Substring(0, limit) + $"…[+{text.Length - limit} симв.]";
    }

    /// <summary>
    /// Indented = false keeps each entry on one line, and relaxed escaping leaves non-ASCII text
    /// such as Cyrillic readable instead of escaped.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false,
    };
}
