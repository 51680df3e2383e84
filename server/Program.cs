using System.Reflection;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Startup;
using Kompas.Mcp.Server;

// Запрос версии — раньше всего остального, в том числе раньше загрузчика интероп-сборок.
if (CliArguments.IsVersionRequest(args))
{
    Console.WriteLine($"kompas-mcp {typeof(KompasServer).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion}");
    return 0;
}

// Загрузчик интероп-сборок — до первого обращения к типу КОМПАС.
KompasInteropLoader.Install();

// Режим подключения, службы и MCP-сервер поверх stdio.
return await KompasServer.RunAsync(args);
