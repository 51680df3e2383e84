/*
 * Runs the real MCP server in-process for tests: the server is registered through
 * KompasServer.AddKompasMcp in a generic host and talks to an MCP client over two in-memory pipes.
 * StartAsync wires the host, the transport and the client. CallAsync turns an anonymous object
 * into tool arguments and flattens the reply to text, and OkAsync and FailAsync assert its error
 * flag. Elicitation requests are recorded in Asked and answered with ConfirmAction.
 */
using System.IO.Pipelines;
using Kompas.Mcp.Core;
using Kompas.Mcp.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Kompas.Mcp.Tests;

/// <summary>Сервер в той же сборке служб, что и Program, и клиент MCP к нему по паре каналов.</summary>
public sealed class ServerHarness : IAsyncDisposable
{
    private readonly IHost _host;
    public McpClient Client { get; }
    public KompasServices Services { get; }
    /// <summary>Что отвечает клиент на просьбу подтвердить.</summary>
    public string ConfirmAction { get; set; } = "accept";
    public List<string> Asked { get; } = [];

    private ServerHarness(IHost host, McpClient client, KompasServices services)
        => (_host, Client, Services) = (host, client, services);

    public static async Task<ServerHarness> StartAsync()
    {
        var toServer = new Pipe();
        var toClient = new Pipe();
        // Private instance mode; the harness owns this services object and disposes it last.
        var services = KompasServices.Create(new ServerOptions(KompasInstanceMode.Private, null));
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = [] });
        // Clearing the providers keeps host log output out of the test run.
        builder.Logging.ClearProviders();
        KompasServer.AddKompasMcp(builder.Services, services)
            .WithStreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream());
        var host = builder.Build();
        await host.StartAsync();
        ServerHarness? harness = null;
        var options = new McpClientOptions();
        // The handler reaches harness through the closure, which is assigned once the client
        // exists.
        options.Handlers.ElicitationHandler = (request, _) =>
        {
            harness!.Asked.Add(request!.Message);
            return ValueTask.FromResult(new ElicitResult { Action = harness.ConfirmAction });
        };
        var client = await McpClient.CreateAsync(
            new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream(), null), options);
        harness = new ServerHarness(host, client, services);
        return harness;
    }

    /// <summary>Вызвать инструмент; вернуть текст ответа и признак ошибки.</summary>
    public async Task<(string Text, bool IsError)> CallAsync(string tool, object? arguments = null)
    {
        // Reflection turns the anonymous object's properties into arguments, keeping the names as
        // written; null arguments give an empty set.
        var args = arguments?.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(arguments))
            ?? new Dictionary<string, object?>();
        var result = await Client.CallToolAsync(tool, args);
        // Text blocks are joined with newlines, and a missing IsError counts as success.
        return (string.Join("\n", result.Content.OfType<TextContentBlock>().Select(b => b.Text)), result.IsError == true);
    }

    /// <summary>Вызов, который должен пройти: его текст.</summary>
    public async Task<string> OkAsync(string tool, object? arguments = null)
    {
        var (text, isError) = await CallAsync(tool, arguments);
        // The response text becomes the assertion message, so a failure shows the server's own
        // error.
        Assert.False(isError, text);
        return text;
    }

    /// <summary>Вызов, который должен закончиться ошибкой: её текст.</summary>
    public async Task<string> FailAsync(string tool, object? arguments = null)
    {
        var (text, isError) = await CallAsync(tool, arguments);
        Assert.True(isError, text);
        return text;
    }

    public async ValueTask DisposeAsync()
    {
        // The client closes first, then the host stops and is disposed, before the services it
        // used.
        await Client.DisposeAsync();
        await _host.StopAsync();
        _host.Dispose();
        Services.Dispose();
    }
}
