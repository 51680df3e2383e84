/*
 * Exposes one MCP tool that switches the shared operation log on or off and then reports the log's
 * state.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Журнал операций (src/Diagnostics).</summary>
[McpServerToolType]
public sealed class DiagnosticsTools(KompasServices services)
{
    [McpServerTool(Name = "operation_log"), Description("Журнал операций (JSONL, строка на вызов инструмента): включить (enabled=true, path — файл или каталог) или выключить.")]
    public string OperationLog(
        [Description("true — включить, false — выключить.")] bool enabled,
        [Description("Файл журнала или каталог для kompas-operations.jsonl.")] string? path = null)
    {
        // Enable receives path exactly as given, null included; Disable takes no path, so path is
        // ignored when enabled is false.
        if (enabled)
            services.OperationLog.Enable(path);
        else
            services.OperationLog.Disable();
        // Describe is called after the switch, so the reply reflects the new state.
        return services.OperationLog.Describe();
    }
}
