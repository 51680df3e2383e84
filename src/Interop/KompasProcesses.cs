using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace Kompas.Mcp.Core.Interop;

/// <summary>
/// Where the K3 process is identified: by its EXE, never by the window title.
///
/// The name is taken from the install, not written down: the server EXE is named
/// after the version, so it is a different process name under every K3 version.
/// A name written into the code would be right on one machine and miss on the next.
/// </summary>
[SupportedOSPlatform("windows")]
public static class KompasProcesses
{
    /// <summary>The running server EXE, without its path and extension.</summary>
    public static string? TryResolveProcessName()
    {
        var path = KompasInstallLocator.TryFindServerExecutable();
        if (path == null)
        {
            return null;
        }
        // Dropping folder and extension gives the form Process.GetProcessesByName expects. An
        // empty result becomes null, so Snapshot never searches by an empty name.
        var name = Path.GetFileNameWithoutExtension(path);
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>Ids of the running server processes, as long as one is found.</summary>
    public static HashSet<int> Snapshot()
    {
        var name = TryResolveProcessName();
        if (name == null)
        {
            return new HashSet<int>();
        }
        // A process can exit between the enumeration and the access to its
        // properties; that is the expected result, not an error.
        try
        {
            return Process.GetProcessesByName(name)
                .Select(p =>
                {
                    var id = p.Id;
                    // Each Process object holds a handle. Disposing it right after the id is read
                    // keeps a snapshot from holding one handle per process.
                    p.Dispose();
                    return id;
                })
                .ToHashSet();
        }
        catch (InvalidOperationException)
        {
            return new HashSet<int>();
        }
    }

    /// <summary>
    /// The new process, exactly one if it is found; otherwise 0.
    /// </summary>
    public static int SingleNew(HashSet<int> before, HashSet<int> after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        // A PID present in both snapshots is not new, even if another process took it in between;
        // only ids that appear in after count.
        var fresh = after.Where(id => !before.Contains(id)).ToList();
        // Both "none started" and "more than one started" give 0, so the caller gets no process
        // picked by guess.
        return fresh.Count == 1 ? fresh[0] : 0;
    }

    /// <summary>The process's StartTime in UTC; null if the process is gone or access was denied.</summary>
    public static KompasProcessIdentity? Capture(int processId)
    {
        if (processId <= 0)
        {
            return null;
        }
        try
        {
            using var process = Process.GetProcessById(processId);
            // PID plus UTC StartTime is the identity WaitOrKill and IsAlive compare against. UTC
            // keeps the comparison apart from the local clock's offset.
            return new KompasProcessIdentity(processId, process.StartTime.ToUniversalTime());
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Wait for the process to exit; kill it if it does not. PID reuse is ruled out via
    /// <paramref name="identity"/>: if StartTime no longer matches, the process has already
    /// exited and a new process has taken its PID — kill would hit the wrong process.
    /// </summary>
    /// <returns>
    /// true — the process has exited (or did not exist). false — the process survived even
    /// kill+WaitForExit(5000).
    /// </returns>
    public static bool WaitOrKill(KompasProcessIdentity identity, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(identity);
        try
        {
            using var process = Process.GetProcessById(identity.ProcessId);
            // Touching SafeHandle makes the Process object keep the process handle, so that
            // after a timeout or Kill the exit code can still be read.
            _ = process.SafeHandle;
            // This check must come before Kill; a reused PID with another start time is left
            // untouched.
            if (process.StartTime.ToUniversalTime() != identity.StartedAtUtc)
            {
                return true; // the PID was reused by a different process — ours has already exited.
            }
            // Fractions of a millisecond are dropped. A timeout of -1 ms casts to -1, which
            // WaitForExit takes as waiting without limit.
            if (process.WaitForExit((int)timeout.TotalMilliseconds))
            {
                return true;
            }
            // Only the process itself is killed; child processes it started keep running.
            process.Kill(entireProcessTree: false);
            return process.WaitForExit(5000);
        }
        catch (ArgumentException)
        {
            return true; // the process had already exited and its PID was reclaimed.
        }
        catch (InvalidOperationException)
        {
            return true; // WaitForExit threw after the process had already exited.
        }
        catch (Exception)
        {
            // rights etc. — check whether our target process is alive.
            return !IsAlive(identity);
        }
    }

    /// <summary>
    /// The process with the same PID and the same StartTime is alive. PID reuse is excluded
    /// by the StartTime check: a different process with the same number reads as dead.
    /// On a Capture failure, fall back to the PID-only check.
    /// </summary>
    public static bool IsAlive(KompasProcessIdentity identity)
    {
        var current = Capture(identity.ProcessId);
        // Without a StartTime to compare, a process that reused the PID cannot be told apart and
        // reads as alive.
        return current != null ? current.Equals(identity) : IsAlive(identity.ProcessId);
    }

    /// <summary>
    /// Checks the PID alone, so it cannot rule out PID reuse; a PID of zero or below is never
    /// alive.
    /// </summary>
    public static bool IsAlive(int processId)
    {
        if (processId <= 0)
        {
            return false;
        }
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
