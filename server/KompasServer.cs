using System.Runtime.CompilerServices;
using Kompas.Mcp.Core;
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

    /// <summary>Прочитать аргументы, собрать службы и обслуживать MCP поверх stdio до закрытия входа.</summary>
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
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = [] });
        // stdout занят протоколом: журнал — только в stderr.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        AddKompasMcp(builder.Services, services).WithStdioServerTransport();
        await builder.Build().RunAsync();
        return 0;
    }

    /// <summary>
    /// Службы и MCP-сервер с инструментами из Tools и обёрткой каждого вызова; общее для запуска и тестов.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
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

/// <summary>Параметры запуска: режим подключения и PID переданного экземпляра.</summary>
public sealed record ServerOptions(KompasInstanceMode Mode, int? AttachPid)
{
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
        return new ServerOptions(mode, pid);
    }

    private static string? Value(string[] args, string name)
    {
        var at = Array.IndexOf(args, name);
        if (at < 0) return null;
        return at + 1 < args.Length ? args[at + 1] : throw new ArgumentException($"{name}: не задано значение.");
    }
}
