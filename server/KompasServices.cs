using Kompas.Mcp.Core;
using Kompas.Mcp.Core.Diagnostics;
using Kompas.Mcp.Core.Documents;
using Kompas.Mcp.Core.Drawings;
using Kompas.Mcp.Core.Help;
using Kompas.Mcp.Core.Threading;
using Kompas.Mcp.Core.Vision;

namespace Kompas.Mcp.Server;

/// <summary>Один диспетчер, одна сессия и по одной службе каждого вида — всё, что видят инструменты.</summary>
public sealed class KompasServices : IDisposable
{
    private KompasServices(ServerOptions options)
    {
        Options = options;
        Dispatcher = new KompasDispatcher();
        Session = new KompasSession(options.Mode, options.AttachPid);
        Documents = new DocumentService(Session, Dispatcher);
        Drawings = new DrawingService(Session, Dispatcher);
        Snapshots = new SnapshotService(Session, Dispatcher);
        OperationLog = new OperationLog();
        Help = new HelpLibrary();
    }

    /// <summary>Собрать службы (без подключения к КОМПАС: оно — при первом вызове или kompas_connect).</summary>
    public static KompasServices Create(ServerOptions options) => new(options);

    public ServerOptions Options { get; }
    public KompasDispatcher Dispatcher { get; }
    public KompasSession Session { get; }
    public DocumentService Documents { get; }
    public DrawingService Drawings { get; }
    public SnapshotService Snapshots { get; }
    public OperationLog OperationLog { get; }
    public HelpLibrary Help { get; }

    /// <summary>Сброс состояния, привязанного к активному документу (afterSwitch); вызывается в потоке диспетчера.</summary>
    public Action? AfterSwitch => null;

    public void Dispose()
    {
        try { Dispatcher.InvokeAsync(Session.Dispose).Wait(TimeSpan.FromSeconds(30)); }
        catch (AggregateException) { }
        Dispatcher.Dispose();
    }
}
