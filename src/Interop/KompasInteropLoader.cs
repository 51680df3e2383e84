/*
 * Hooks the default AssemblyLoadContext so that KOMPAS interop assemblies the runtime cannot find
 * on its own are loaded from the directory the provider resolves. Install must run before any
 * interop type is touched, and only the first provider passed is kept.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace Kompas.Mcp.Core.Interop;

public static class KompasInteropLoader
{
    private static readonly object Gate = new();
    private static KompasInteropProvider? _provider;

    public static void Install(KompasInteropProvider? provider = null)
    {
        lock (Gate)
        {
            // Repeat calls return here, so the handler is attached only once.
            if (_provider != null) return;
            _provider = provider ?? KompasInteropProvider.CreateDefault();
            AssemblyLoadContext.Default.Resolving += Resolve;
        }
    }

    public static string ResolveDirectory() =>
        (_provider ?? throw new InvalidOperationException("Сначала вызовите KompasInteropLoader.Install()."))
        .ResolveDirectory();

    private static Assembly? Resolve(AssemblyLoadContext context, AssemblyName name)
    {
        if (!KompasInteropProvider.IsKompasAssembly(name.Name)) return null;

        var candidate = Path.Combine(ResolveDirectory(), name.Name! + ".dll");
        // A missing file returns null, which leaves the runtime to report its usual load failure.
        return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
    }
}
