/*
 * Wraps every MCP tool call in a single filter. It serializes the arguments and asks
 * DestructiveTools whether the call needs confirmation, then asks the user through elicitation
 * when it does. It then either runs the next handler or returns an error result without running
 * it. Exceptions other than a cancellation of this call's own token become an error result with
 * text from ToolErrorText. Each call that is not cancelled that way writes one operation log entry
 * with timing, client and protocol details, and either the result text or the error.
 */
using System.Diagnostics;
using System.Text.Json;
using Kompas.Mcp.Core.Diagnostics;
using Kompas.Mcp.Core.Permissions;
using Kompas.Mcp.Core.Startup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server;

/// <summary>
/// Обёртка каждого вызова инструмента: трассировка из <c>_meta</c>, подтверждение разрушающих
/// действий (DestructiveTools, элицитация MCP), текст ошибки (ToolErrorText) и одна запись журнала операций.
/// </summary>
public static class ToolCallWrapper
{
    /// <summary>
    /// Each invocation of the returned closure has its own locals, so concurrent calls share only
    /// KompasServices and its OperationLog.
    /// </summary>
    public static McpRequestHandler<CallToolRequestParams, CallToolResult> Filter(
        McpRequestHandler<CallToolRequestParams, CallToolResult> next) => async (context, ct) =>
    {
        // The wall-clock time is kept only for the log timestamp, while the stopwatch measures
        // Duration independently of clock changes.
        var started = DateTimeOffset.Now;
        var clock = Stopwatch.StartNew();
        var request = context.Params;
        var tool = request?.Name ?? "";
        // Missing arguments serialize as an empty JSON object, so Judge always receives an object
        // element.
        var arguments = request?.Arguments is { } args
            ? JsonSerializer.SerializeToElement(args)
            : JsonSerializer.SerializeToElement(new Dictionary<string, JsonElement>());
        var services = context.Services!.GetRequiredService<KompasServices>();
        var server = context.Server;
        string? elicitation = null;
        CallToolResult result;
        string? error = null;
        try
        {
            var verdict = DestructiveTools.Judge(tool, arguments);
            if (verdict.NeedsConfirmation)
                elicitation = await ConfirmAsync(server, tool, verdict.Reason!, ct);
            // Only "decline" and "cancel" stop the call; "accept", "unsupported" and null (no
            // confirmation asked) all go on to next.
            result = elicitation is "decline" or "cancel"
                ? Error($"Инструмент «{tool}»: {verdict.Reason} — пользователь не подтвердил, ничего не сделано.")
                : await next(context, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The catch filter lets OperationCanceledException escape only when ct itself is
            // cancelled; any other cancellation is reported as a tool error. The log gets the
            // hidden detail when there is one, otherwise the exception message.
            var hidden = ToolErrorText.HiddenDetail(ex);
            if (hidden != null)
                context.Services!.GetService<ILoggerFactory>()?.CreateLogger("kompas").LogError("{Tool}: {Detail}", tool, hidden);
            error = hidden ?? ex.Message;
            result = Error(ToolErrorText.Describe(tool, ex));
        }

        // Non-text blocks are ignored. When the tool returned an IsError result without throwing,
        // error is still null and this joined text is logged as the error instead.
        var text = string.Join("\n", result.Content.OfType<TextContentBlock>().Select(b => b.Text));
        services.OperationLog.Write(() => new OperationLogEntry
        {
            Timestamp = started,
            Tool = tool,
            Arguments = request?.Arguments is { } a ? new Dictionary<string, JsonElement>(a) : null,
            Session = OperationLogSession.Id,
            Client = server.ClientInfo is { } client ? $"{client.Name} {client.Version}" : null,
            Trace = TraceContext.Traceparent(request?.Meta),
            Negotiated = server.NegotiatedProtocolVersion,
            Elicitation = elicitation,
            Mrtr = server.IsMrtrSupported,
            ProgressRequested = request?.ProgressToken != null ? true : null,
            Duration = clock.Elapsed,
            Ok = result.IsError != true,
            Result = result.IsError == true ? null : text,
            Error = result.IsError == true ? error ?? text : null,
        });
        return result;
    };

    /// <summary>Спросить пользователя через элицитацию; клиент без неё — «unsupported», и вызов идёт дальше.</summary>
    private static async Task<string> ConfirmAsync(McpServer server, string tool, string reason, CancellationToken ct)
    {
        // A client that did not advertise elicitation gets "unsupported", the call proceeds, and
        // that word is what the log records.
        if (server.ClientCapabilities?.Elicitation == null)
            return "unsupported";
        // The requested schema has no fields, so only the answer's Action is used.
        var answer = await server.ElicitAsync(new ElicitRequestParams
        {
            Message = $"Подтвердите {reason} ({tool}).",
            RequestedSchema = new ElicitRequestParams.RequestSchema(),
        }, ct);
        return answer.Action;
    }

    /// <summary>
    /// The result is flagged IsError with one text block, so the log above treats it like an error
    /// returned by the tool.
    /// </summary>
    private static CallToolResult Error(string text) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = text }],
    };
}
