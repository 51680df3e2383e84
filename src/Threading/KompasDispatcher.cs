/*
 * Runs delegates on one dedicated background STA thread, so the COM calls made through it stay in
 * a single apartment. The constructor starts the thread and blocks until the thread signals that
 * it is ready. InvokeAsync wraps each delegate in a TaskCompletionSource and queues it, and
 * ThreadProc runs queued items in order until Dispose completes adding. The _lifetime lock orders
 * each Add against CompleteAdding and against the final disposal of the queue. A caller that
 * arrives after shutdown therefore gets an ObjectDisposedException and never touches a disposed
 * collection.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;

namespace Kompas.Mcp.Core.Threading;

[SupportedOSPlatform("windows")]
public sealed class KompasDispatcher : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new(false);
    private readonly object _lifetime = new();
    private volatile bool _disposed;

    public KompasDispatcher()
    {
        _thread = new Thread(ThreadProc)
        {
            IsBackground = true,
            Name = "KompasSTA",
        };
        if (OperatingSystem.IsWindows()) _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        _ready.Wait();
    }

    //Мы уже на STA-потоке (рекурсия/реентрант): вызываем синхронно, без постановки
    public bool IsOnDispatcherThread => Thread.CurrentThread == _thread;

    public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(func);
        // Continuations run asynchronously, so awaiting code does not resume on the STA thread and
        // hold up the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        if (_disposed)
        {
            tcs.SetException(new ObjectDisposedException(nameof(KompasDispatcher)));
            return tcs.Task;
        }
        if (ct.IsCancellationRequested)
            return Task.FromCanceled<T>(ct);

        // A delegate already running on this thread that queued more work and then waited for it
        // would block the only consumer. Such work is therefore run inline.
        if (IsOnDispatcherThread)
        {
            try { tcs.SetResult(func()); }
            catch (Exception ex) { tcs.SetException(ex); }
            return tcs.Task;
        }

        try
        {
            lock (_lifetime)
            {
                _queue.Add(() =>
                {
                    // The token is checked again when the item is dequeued, so a cancel that
                    // happens after queueing skips func. Once func has started, it runs to the
                    // end, because the token is not passed into it.
                    if (ct.IsCancellationRequested)
                    {
                        tcs.TrySetCanceled(ct);
                        return;
                    }
                    try { tcs.TrySetResult(func()); }
                    catch (Exception ex) { tcs.TrySetException(ex); }
                });
            }
        }
        catch (InvalidOperationException)
        {
            tcs.SetException(new ObjectDisposedException(nameof(KompasDispatcher)));
        }

        return tcs.Task;
    }

    public Task InvokeAsync(Action action, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        return InvokeAsync<bool>(() => { action(); return true; }, ct);
    }

    private void ThreadProc()
    {
        _ready.Set();
        try
        {
            foreach (var op in _queue.GetConsumingEnumerable())
                op();
        }
        finally
        {
            lock (_lifetime)
            {
                _queue.Dispose();
                _ready.Dispose();
            }
        }
    }

    public void Dispose()
    {
        lock (_lifetime)
        {
            if (_disposed) return;
            _disposed = true;
            _queue.CompleteAdding();
        }
        //Ограниченное ожидание завершения потока; из самого потока не ждём
        if (!IsOnDispatcherThread) _thread.Join(TimeSpan.FromSeconds(10));
    }
}
