/*
 * Checks the local-only HTTP access rule on its own and then against a live server. A theory table
 * feeds client address, scheme, Host and Origin to LocalHttpAccess.IsAllowed. A fact starts the
 * HTTP server on loopback, drives it with an MCP client whose elicitation handler declines every
 * question, and then sends a raw POST with a foreign Origin. The server is started before the
 * client connects, the client is disposed before the raw request, and the server is stopped last.
 */
using System.Net;
using System.Text;
using Kompas.Mcp.Core;
using Kompas.Mcp.Core.Startup;
using Kompas.Mcp.Server;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Kompas.Mcp.Tests;

/// <summary>HTTP-транспорт: правило LocalHttpAccess и запросы к запущенному серверу.</summary>
public sealed class HttpTransportTests
{
    /// <summary>
    /// The cases show the rule: an IPv4-mapped loopback address counts as loopback, and a missing
    /// Origin is allowed. An empty or foreign Host is refused. An Origin whose host, port, scheme
    /// or path differs from the Host is refused, and so is the literal "null". The Origin host is
    /// compared without regard to case, and a trailing slash is accepted.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", "http", "localhost:5737", null, true)]
    [InlineData("::1", "http", "[::1]:5737", "http://[::1]:5737", true)]
    [InlineData("::ffff:127.0.0.1", "http", "127.0.0.1:5737", "http://127.0.0.1:5737", true)]
    [InlineData("10.0.0.5", "http", "localhost:5737", null, false)]
    [InlineData("127.0.0.1", "http", "evil.example:5737", null, false)]
    [InlineData("127.0.0.1", "http", "", null, false)]
    [InlineData("127.0.0.1", "http", "localhost:5737", "http://evil.example:5737", false)]
    [InlineData("127.0.0.1", "http", "localhost:5737", "http://localhost:5738", false)]
    [InlineData("127.0.0.1", "http", "localhost:5737", "https://localhost:5737", false)]
    [InlineData("127.0.0.1", "http", "localhost:5737", "http://LOCALHOST:5737/", true)]
    [InlineData("127.0.0.1", "http", "localhost:5737", "http://localhost:5737/path", false)]
    [InlineData("127.0.0.1", "http", "localhost:5737", "null", false)]
    public void AccessNeedsLoopbackClientLocalHostAndOwnOrigin(string remote, string scheme, string host, string? origin, bool allowed)
        => Assert.Equal(allowed, LocalHttpAccess.IsAllowed(IPAddress.Parse(remote), scheme, host, origin));

    [Fact]
    public async Task ServerAnswersLocalClientAsksBeforeCloseAllAndRefusesForeignOrigin()
    {
        // Disposal runs in reverse order of declaration, so the app is disposed before the
        // services it was built from.
        using var services = KompasServices.Create(new ServerOptions(KompasInstanceMode.Private, null));
        // Port 0 lets the OS pick a free port, so the real URL is read back from
        // IServerAddressesFeature once StartAsync has finished.
        await using var app = KompasServer.BuildHttp(services, "http://127.0.0.1:0");
        await app.StartAsync();
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

        var options = new McpClientOptions();
        // Declining every elicitation makes close-all receive a refusal, so the test can read the
        // refusal text and check that nothing was closed.
        options.Handlers.ElicitationHandler = (_, _) => ValueTask.FromResult(new ElicitResult { Action = "decline" });
        await using (var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(url) }), options))
        {
            // Returns the text of the first content block; the cast throws if that block is not
            // text.
            async Task<string> Call(string tool, Dictionary<string, object?> args) =>
                ((TextContentBlock)(await client.CallToolAsync(tool, args)).Content[0]).Text;
            Assert.Contains("Журнал операций", await Call("kompas_status", []));
            await Call("document_create", new() { ["type"] = "part", ["name"] = "Вал" });
            Assert.EndsWith("пользователь не подтвердил, ничего не сделано.", await Call("document_close", new() { ["all"] = true }));
            // The part created above is still listed, which proves the declined close-all left it
            // open.
            Assert.Contains("\"name\": \"Вал\"", await Call("document_list", []));
        }

        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json"),
        };
        // The client is loopback and the Host is the server's own, so the 403 comes from the
        // Origin check alone.
        request.Headers.Add("Origin", "http://evil.example");
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(request)).StatusCode);
        await app.StopAsync();
    }
}
