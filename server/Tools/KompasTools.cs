/*
 * Provides two tools around services.Session. kompas_connect connects on the dispatcher, using the
 * requested mode or the session's default. kompas_status reports the current connection and the
 * operation log state without going through the dispatcher. Both format connection details with
 * Describe.
 */
using System.ComponentModel;
using Kompas.Mcp.Core;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Подключение к КОМПАС и его состояние (файлы корня src).</summary>
[McpServerToolType]
public sealed class KompasTools(KompasServices services)
{
    [McpServerTool(Name = "kompas_connect"), Description("Подключиться к КОМПАС-3D (переподключиться). instance: shared — общий экземпляр (присоединиться к запущенному, иначе запустить), private — свой отдельный, attach — только присоединиться. Без instance — режим из настроек сервера.")]
    public async Task<string> Connect(
        [Description("Режим: shared, private или attach.")] string? instance = null,
        CancellationToken ct = default)
    {
        // A null from ParseOptional, such as for an omitted instance, falls back to the session's
        // DefaultMode.
        var mode = KompasInstanceSettings.ParseOptional(instance) ?? services.Session.DefaultMode;
        // Connect, the AfterSwitch callback and the read of LastInfo run inside one dispatcher
        // call. The callback therefore runs after the new connection exists and before the info is
        // returned.
        var info = await services.Dispatcher.InvokeAsync(() =>
        {
            services.Session.Connect(mode);
            services.AfterSwitch?.Invoke();
            return services.Session.LastInfo!;
        }, ct);
        return "Подключено: " + Describe(info);
    }

    [McpServerTool(Name = "kompas_status", ReadOnly = true), Description("Состояние подключения к КОМПАС: версия, режим, процесс; состояние журнала операций.")]
    public string Status()
    {
        // LastInfo is shown only while IsConnected is true, so info left from an earlier
        // connection is not reported as current.
        var info = services.Session.IsConnected ? services.Session.LastInfo : null;
        var connection = info == null
            ? $"Не подключено (режим по умолчанию — {KompasInstanceSettings.Describe(services.Session.DefaultMode)}; подключение — kompas_connect или первый вызов инструмента)."
            : "Подключено: " + Describe(info);
        return connection + "\n" + services.OperationLog.Describe();
    }

    /// <summary>
    /// Edition is appended only when non-empty and the PID only when positive. For example,
    /// ProcessId 0 omits the PID part entirely.
    /// </summary>
    private static string Describe(KompasConnectionInfo info) =>
        $"{info.ProgId}, версия {info.Version}"
        + (info.Edition.Length > 0 ? $" ({info.Edition})" : "")
        + $", режим — {KompasInstanceSettings.Describe(info.Mode)}, "
        + (info.WasLaunched ? "экземпляр запущен сервером" : "присоединились к запущенному")
        + (info.ProcessId > 0 ? $", PID {info.ProcessId}" : "") + ".";
}
