using System.Runtime.InteropServices;

namespace Kompas.Mcp.Core.Interop;

internal static class ComHelper
{
    internal static void Release(object? com)
    {
        // Non-COM objects are ignored. Errors from ReleaseComObject are swallowed so that cleanup
        // paths never throw.
        if (com != null && Marshal.IsComObject(com))
            try { Marshal.ReleaseComObject(com); } catch { }
    }

    // при несовпадении типа исходная ссылка освобождается
    internal static T? As<T>(object? raw) where T : class
    {
        if (raw is T typed) return typed;
        // Once this returns null, raw is already released and the caller must not touch it.
        Release(raw);
        return null;
    }

    /// <summary>
    /// A null result and a failed call both become "", so callers cannot tell them apart.
    /// </summary>
    internal static string SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
    /// <summary>
    /// Zero here means either a real zero or a failure; use SafeOptional when the difference
    /// matters.
    /// </summary>
    internal static double SafeNum(Func<double> f) { try { return f(); } catch { return 0; } }
    internal static int SafeInt(Func<int> f) { try { return f(); } catch { return 0; } }
    internal static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }
    internal static T? SafeObj<T>(Func<T> f) where T : class { try { return f(); } catch { return null; } }

    // сбой чтения — не исключение, а «значения нет»
    internal static double? SafeOptional(Func<double> f) { try { return f(); } catch { return null; } }

    // сбой чтения — не исключение, а «значения нет»
    internal static bool? SafeOptionalBool(Func<bool> f) { try { return f(); } catch { return null; } }
}

/// <summary>Учёт COM-объектов операции: освобождает ровно то, что взято через Own, в порядке, обратном
/// добавлению.</summary>
internal sealed class ComScope : IDisposable
{
    private readonly List<object> _owned = new();

    /// <summary>
    /// Null is not tracked and is returned unchanged.
    /// </summary>
    public T Own<T>(T value) where T : class
    {
        if (value != null) _owned.Add(value);
        return value;
    }

    /// <summary>Снимает объект с учёта: освобождать его будет новый владелец.</summary>
    public void Detach(object value)
    {
        // The search runs from the end, so if the same object was owned twice, only the latest
        // entry is removed and the other is still released on Dispose.
        for (var index = _owned.Count - 1; index >= 0; index--)
        {
            if (!ReferenceEquals(_owned[index], value)) continue;
            _owned.RemoveAt(index);
            return;
        }
        throw new InvalidOperationException("COM-ссылка не принадлежит этой операции.");
    }

    public void Dispose()
    {
        // Reverse order releases later acquisitions before earlier ones. Clear makes a second
        // Dispose a no-op.
        for (var index = _owned.Count - 1; index >= 0; index--) ComHelper.Release(_owned[index]);
        _owned.Clear();
    }
}
