using Kompas.Mcp.Core;
using Kompas.Mcp.Core.Startup;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;

namespace Kompas.Mcp.Server;

/// <summary>Запуск MCP-сервера «kompas»: аргументы, службы, транспорт stdio.</summary>
public static class KompasServer
{
    /// <summary>Имя сервера (его же по умолчанию снимает DestructiveTools.Normalize).</summary>
    public const string Name = "kompas";

    /// <summary>Прочитать аргументы, собрать службы и обслуживать MCP поверх stdio (или HTTP с <c>--http</c>) до остановки.</summary>
    public static async Task<int> RunAsync(string[] args)
    {
        ServerOptions options;
        try
        {
            options = ServerOptions.Parse(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }

        using var services = KompasServices.Create(options);
        if (options.HttpPort is int port)
        {
            await using var app = BuildHttp(services, $"http://127.0.0.1:{port}");
            await app.RunAsync();
            return 0;
        }
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = [] });
        // stdout занят протоколом: журнал — только в stderr.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        AddKompasMcp(builder.Services, services).WithStdioServerTransport();
        await builder.Build().RunAsync();
        return 0;
    }

    /// <summary>
    /// Те же инструменты поверх потокового HTTP MCP с сессиями (подтверждение элицитацией — как по stdio) на
    /// loopback-адресе <paramref name="url"/>: каждый запрос проходит <see cref="LocalHttpAccess.IsAllowed"/>, иначе — 403.
    /// </summary>
    public static WebApplication BuildHttp(KompasServices services, string url)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        builder.WebHost.UseUrls(url);
        AddKompasMcp(builder.Services, services).WithHttpTransport(o => o.Stateless = false);
        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            var request = context.Request;
            if (context.Connection.RemoteIpAddress is { } remote
                && LocalHttpAccess.IsAllowed(remote, request.Scheme, request.Host.Value ?? "",
                    request.Headers.Origin.Count > 0 ? request.Headers.Origin.ToString() : null))
            {
                await next(context);
                return;
            }
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
        });
        app.MapMcp();
        return app;
    }

    /// <summary>
    /// Службы и MCP-сервер с инструментами из Tools и обёрткой каждого вызова; общее для запуска и тестов.
    /// </summary>
    public static IMcpServerBuilder AddKompasMcp(IServiceCollection collection, KompasServices services)
    {
        collection.AddSingleton(services);
        return collection
            .AddMcpServer(o => o.ServerInfo = new Implementation { Name = Name, Version = Version })
            .WithToolsFromAssembly(typeof(KompasServer).Assembly)
            .WithRequestFilters(f => f.AddCallToolFilter(ToolCallWrapper.Filter));
    }

    /// <summary>Версия сервера.</summary>
    public static string Version =>
        typeof(KompasServer).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}

/// <summary>Параметры запуска: режим подключения, PID переданного экземпляра и порт HTTP (null — stdio).</summary>
public sealed record ServerOptions(KompasInstanceMode Mode, int? AttachPid, int? HttpPort = null)
{
    /// <summary>Порт HTTP по умолчанию (<c>--http</c> без номера).</summary>
    public const int DefaultHttpPort = 5737;

    /// <summary>
    /// <c>--instance &lt;режим&gt;</c>, иначе переменная <see cref="KompasInstanceSettings.EnvironmentVariable"/>,
    /// иначе режим по умолчанию; <c>--attach-pid &lt;pid&gt;</c> без явного режима — только присоединение.
    /// Неверное значение — <see cref="ArgumentException"/> с текстом для оператора.
    /// </summary>
    public static ServerOptions Parse(string[] args)
    {
        var instance = Value(args, "--instance");
        var pidText = Value(args, "--attach-pid");
        int? pid = null;
        if (pidText != null)
            pid = int.TryParse(pidText, out var parsed) && parsed > 0
                ? parsed
                : throw new ArgumentException($"--attach-pid: ожидался PID процесса КОМПАС (целое > 0), получено «{pidText}».");
        var mode = KompasInstanceSettings.ParseOptional(instance)
            ?? KompasInstanceSettings.ParseOptional(Environment.GetEnvironmentVariable(KompasInstanceSettings.EnvironmentVariable))
            ?? (pid != null ? KompasInstanceMode.AttachOnly : KompasInstanceSettings.Default);
        return new ServerOptions(mode, pid, ParseHttpPort(args));
    }

    /// <summary><c>--http [порт]</c>: HTTP вместо stdio; без номера — <see cref="DefaultHttpPort"/>.</summary>
    private static int? ParseHttpPort(string[] args)
    {
        var at = Array.IndexOf(args, "--http");
        if (at < 0) return null;
        if (at + 1 >= args.Length || args[at + 1].StartsWith("--", StringComparison.Ordinal)) return DefaultHttpPort;
        return int.TryParse(args[at + 1], out var port) && port is > 0 and <= 65535
            ? port
            : throw new ArgumentException($"--http: ожидался номер порта (1–65535), получено «{args[at + 1]}».");
    }

    private static string? Value(string[] args, string name)
    {
        var at = Array.IndexOf(args, name);
        if (at < 0) return null;
        return at + 1 < args.Length ? args[at + 1] : throw new ArgumentException($"{name}: не задано значение.");
    }
}
