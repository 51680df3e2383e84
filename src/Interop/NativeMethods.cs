/*
 * Windows P/Invoke helpers: find the process that owns a window handle through user32, and fetch a
 * running COM object by ProgID through ole32 and oleaut32.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Kompas.Mcp.Core.Interop;

[SupportedOSPlatform("windows")]
internal static class NativeMethods
{
    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into a thrown exception instead of a return
    /// value.
    /// </summary>
    [DllImport("ole32.dll", PreserveSig = false)]
    private static extern void CLSIDFromProgID(
        [MarshalAs(UnmanagedType.LPWStr)] string progId,
        out Guid clsid);

    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(
        ref Guid rclsid,
        IntPtr pvReserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object? ppunk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    /// <summary>
    /// The process behind a window handle; 0 if the handle is invalid.
    /// </summary>
    public static int GetProcessIdFromWindow(int windowHandle)
    {
        if (windowHandle == 0)
        {
            return 0;
        }
        // The call returns the window's thread id, which is 0 on failure; the process id comes
        // from the out parameter.
        return GetWindowThreadProcessId(new IntPtr(windowHandle), out var processId) != 0
            ? (int)processId
            : 0;
    }

    public static object? GetActiveObject(string progId)
    {
        try
        {
            CLSIDFromProgID(progId, out var clsid);
            GetActiveObject(ref clsid, IntPtr.Zero, out var obj);
            return obj;
        }
        catch (COMException)
        {
            // A ProgID that is not registered, or has no running instance, yields null rather than
            // an exception.
            return null;
        }
    }
}
