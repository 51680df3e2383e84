using System.Reflection;
using System.Runtime.InteropServices;
using Kompas.Mcp.Core.Interop;
using KompasAPI7;
using Kompas6API5;

namespace Kompas.Mcp.Core;

/// <summary>
/// Подключение к экземпляру КОМПАС: объект приложения API7 (<see cref="Application"/>) и API5
/// (<see cref="Kompas"/>) одного экземпляра. Подключаться и обращаться к ним — только в потоке
/// <see cref="Threading.KompasDispatcher"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class KompasSession : IDisposable
{
    private const string Api7ProgId = "KOMPAS.Application.7";
    private const string Api5ProgId = "KOMPAS.Application.5";

    private readonly KompasInstanceMode _defaultMode;
    private readonly int? _attachPid;
    private IApplication? _application;
    private KompasObject? _kompas;
    private KompasProcessIdentity? _launched;

    /// <summary>Там, где нет COM, — замена таблицы запущенных объектов: экземпляр, запущенный не в режиме Private.</summary>
    private static (object, string)? _running;

    /// <summary>Сессия без подключения.</summary>
    /// <param name="defaultMode">Режим, в котором подключается инструмент, когда kompas_connect ещё не вызывали.</param>
    /// <param name="attachPid">PID экземпляра, переданного другим сервером (--attach-pid), или null.</param>
    public KompasSession(KompasInstanceMode defaultMode = KompasInstanceSettings.Default, int? attachPid = null)
    {
        _defaultMode = defaultMode;
        _attachPid = attachPid;
    }

    /// <summary>Режим подключения из настроек сервера.</summary>
    public KompasInstanceMode DefaultMode => _defaultMode;

    /// <summary>Есть ли подключение.</summary>
    public bool IsConnected => _application != null;

    /// <summary>Приложение API7; без подключения — подключается в режиме из настроек.</summary>
    public IApplication Application => _application ?? Connect(_defaultMode).Application;

    /// <summary>Приложение API5 того же экземпляра.</summary>
    public KompasObject Kompas => _kompas ?? Connect(_defaultMode).Kompas;

    /// <summary>Сведения о последнем подключении; null — подключения ещё не было.</summary>
    public KompasConnectionInfo? LastInfo { get; private set; }

    /// <summary>
    /// Подключиться в заданном режиме (прежнее подключение освобождается). Shared — присоединиться к
    /// запущенному экземпляру, иначе запустить; Private — всегда свой экземпляр, закрываемый при
    /// освобождении сессии; AttachOnly — только присоединиться.
    /// </summary>
    public KompasSession Connect(KompasInstanceMode mode)
    {
        Disconnect();
        object? instance = null;
        string? progId = null;
        var launched = false;
        var processId = 0;
        if (mode != KompasInstanceMode.Private)
            (instance, progId) = Attach();
        if (instance == null && mode == KompasInstanceMode.AttachOnly)
            throw new InvalidOperationException(
                "Запущенный КОМПАС не найден, а режим «только присоединение» его не запускает. "
                + "Запустите КОМПАС или подключитесь в режиме shared/private (kompas_connect).");
        if (instance == null)
        {
            var before = OperatingSystem.IsWindows() ? KompasProcesses.Snapshot() : [];
            (instance, progId) = Launch();
            launched = true;
            if (OperatingSystem.IsWindows())
                processId = KompasProcesses.SingleNew(before, KompasProcesses.Snapshot());
            if (mode == KompasInstanceMode.Private)
                _launched = KompasProcesses.Capture(processId);
            else if (!OperatingSystem.IsWindows())
                _running = (instance, progId);
        }
        else if (OperatingSystem.IsWindows() && _attachPid is int wanted)
        {
            processId = wanted;
        }

        _application = instance as IApplication
            ?? (OperatingSystem.IsWindows() ? NativeMethods.GetActiveObject(Api7ProgId) : null) as IApplication;
        _kompas = instance as KompasObject
            ?? (OperatingSystem.IsWindows() ? NativeMethods.GetActiveObject(Api5ProgId) : null) as KompasObject;
        if (_application == null || _kompas == null)
        {
            Disconnect();
            throw new InvalidOperationException($"Объект {progId} не отдал интерфейсы приложения КОМПАС (API7 и API5).");
        }

        _kompas.ksGetSystemVersion(out var major, out var minor, out var release, out var build);
        LastInfo = new KompasConnectionInfo
        {
            ProgId = progId!,
            WasLaunched = launched,
            Version = $"{major}.{minor}.{release}.{build}",
            MajorVersion = major,
            BuildNumber = build,
            Edition = string.Empty,
            Mode = mode,
            ProcessId = processId,
        };
        return this;
    }

    /// <summary>Присоединиться к запущенному экземпляру; где нет COM — к запущенному сессией этого процесса.</summary>
    private static (object?, string?) Attach()
    {
        if (!OperatingSystem.IsWindows()) return _running is { } running ? running : (null, null);
        foreach (var progId in KompasInstallLocator.ProgIds)
            if (NativeMethods.GetActiveObject(progId) is { } active)
                return (active, progId);
        return (null, null);
    }

    /// <summary>Запустить экземпляр по первому ProgID, у которого есть класс.</summary>
    private static (object, string) Launch()
    {
        foreach (var progId in KompasInstallLocator.ProgIds)
        {
            var type = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID(progId) : FindProgIdClass(progId);
            if (type != null)
                return (Activator.CreateInstance(type)!, progId);
        }
        throw new InvalidOperationException(
            "КОМПАС-3D не найден: COM-класс KOMPAS.Application не зарегистрирован в системе.");
    }

    /// <summary>
    /// Там, где в ОС нет COM: открытый класс с <see cref="ProgIdAttribute"/> в сборках рядом с сервером.
    /// </summary>
    private static Type? FindProgIdClass(string progId)
    {
        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.dll"))
        {
            Type[] types;
            try { types = Assembly.Load(AssemblyName.GetAssemblyName(file)).GetExportedTypes(); }
            catch { continue; }
            foreach (var type in types)
                if (type.GetCustomAttribute<ProgIdAttribute>()?.Value == progId)
                    return type;
        }
        return null;
    }

    /// <summary>Освободить объекты приложения; свой (Private) экземпляр — закрыть.</summary>
    public void Disconnect()
    {
        var kompas = _kompas;
        var launched = _launched;
        if (launched != null && kompas != null)
            try { kompas.Quit(); } catch { }
        ComHelper.Release(_application);
        ComHelper.Release(_kompas);
        _application = null;
        _kompas = null;
        _launched = null;
        if (launched != null && OperatingSystem.IsWindows())
            KompasProcesses.WaitOrKill(launched, TimeSpan.FromSeconds(10));
    }

    public void Dispose() => Disconnect();
}
