/*
 * Appends one JSON line per tool call to a file and records every write failure in LastError
 * instead of throwing. Construction sets the initial state from options or the environment, Enable
 * and Disable switch it later, and Write serializes an entry and appends it. State is guarded by
 * _gate, except _enabled, which Write reads without locking.
 */
using Kompas.Mcp.Core.Documents;

namespace Kompas.Mcp.Core.Diagnostics;

/// <summary>Журнал вызовов инструментов: по строке JSON на вызов. Ошибки записи не пробрасываются, а запоминаются в <see cref="LastError"/>.</summary>
public sealed class OperationLog
{
    /// <summary>
    /// Volatile because Write reads it unlocked as a fast path, then re-checks it under the lock
    /// before appending.
    /// </summary>
    private volatile bool _enabled;
    private string? _path;
    private int _written;
    private string? _lastError;
    private readonly object _gate = new();

    public OperationLog() : this(OperationLogSettings.ReadFromEnvironment())
    {
    }

    public OperationLog(OperationLogOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // With logging off or no path, the log starts disabled, with no path and no error.
        if (!options.Enabled || options.Path is null)
            return;

        try
        {
            _path = OutputPath.Prepare(options.Path, OperationLogSettings.PathVariable);
            _enabled = true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // A rejected path leaves the log disabled, and the reason is kept for LastError
            // instead of failing construction.
            _lastError = ex.Message;
        }
    }

    public bool Enabled => _enabled;

    public string? Path
    {
        get
        {
            lock (_gate)
                return _path;
        }
    }

    public int WrittenCount
    {
        get
        {
            lock (_gate)
                return _written;
        }
    }

    public string? LastError
    {
        get
        {
            lock (_gate)
                return _lastError;
        }
    }

    /// <summary>Включает журнал: путь берётся из параметра, затем прежний, затем из переменной окружения. Возвращает итоговый путь к файлу.</summary>
    public string Enable(string? path = null)
    {
        lock (_gate)
        {
            // The explicit argument comes first, then the path already in use, then the
            // environment variable; e.g. Enable() after Disable() reuses the old file.
            string? file = OperationLogSettings.ResolveFile(path)
                ?? _path
                ?? OperationLogSettings.ResolveFile(Environment.GetEnvironmentVariable(OperationLogSettings.PathVariable));
            if (file is null)
                throw new ArgumentException(
                    "Путь к файлу журнала не задан: укажите параметр path или переменную окружения KOMPAS_MCP_OPLOG_PATH.",
                    nameof(path));

            // Unlike the constructor, errors from preparing the path propagate to the caller here.
            _path = OutputPath.Prepare(file, nameof(path));
            _lastError = null;
            _enabled = true;
            return _path;
        }
    }

    public void Disable()
    {
        lock (_gate)
            _enabled = false;
    }

    /// <summary>Запись создаётся только при включённом журнале.</summary>
    public void Write(Func<OperationLogEntry> createEntry)
    {
        if (!_enabled)
            return;

        try
        {
            // The factory runs only while enabled, so building entries costs nothing when the log
            // is off; its exceptions are recorded, not thrown.
            Write(createEntry());
        }
        catch (Exception ex)
        {
            lock (_gate)
                _lastError = ex.Message;
        }
    }

    public void Write(OperationLogEntry? entry)
    {
        if (!_enabled || entry is null)
            return;

        string line;
        try
        {
            // Serialized outside the lock so the critical section holds only the file append.
            line = entry.ToJson() + Environment.NewLine;
        }
        catch (Exception ex)
        {
            lock (_gate)
                _lastError = ex.Message;
            return;
        }

        lock (_gate)
        {
            if (!_enabled || _path is null)
                return;

            try
            {
                // Appending under the lock keeps lines from concurrent callers whole and
                // WrittenCount in step with the file; a success clears any earlier error.
                File.AppendAllText(_path, line);
                _written++;
                _lastError = null;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
            }
        }
    }

    public string Describe()
    {
        lock (_gate)
        {
            string error = _lastError is null ? "" : " Последняя ошибка записи: " + _lastError + ".";
            // While disabled and never given a path, the message carries no error text.
            if (!_enabled)
                return _path is null
                    ? "Журнал операций выключен."
                    : $"Журнал операций выключен (записано за сессию: {_written}, файл {_path})." + error;

            return $"Журнал операций пишется в {_path} (сессия {OperationLogSession.Id}, " +
                $"записей за сессию: {_written})." + error;
        }
    }
}
