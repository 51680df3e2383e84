namespace Kompas.Mcp.Core.Diagnostics;

/// <summary>Настройки журнала операций из переменных окружения.</summary>
public static class OperationLogSettings
{
    public const string PathVariable = "KOMPAS_MCP_OPLOG_PATH";
    public const string EnabledVariable = "KOMPAS_MCP_OPLOG";
    public const string DefaultFileName = "kompas-operations.jsonl";

    /// <summary>Без пути журнал выключен при любом значении флага.</summary>
    public static OperationLogOptions Parse(string? enabled, string? path)
    {
        string? file = ResolveFile(path);
        if (file is not null)
            return new OperationLogOptions(ParseEnabled(enabled), file);
        return new OperationLogOptions(false, null);
    }

    /// <summary>
    /// Setting only the path variable turns the log on, because an unset flag parses as enabled.
    /// </summary>
    public static OperationLogOptions ReadFromEnvironment() =>
        Parse(Environment.GetEnvironmentVariable(EnabledVariable), Environment.GetEnvironmentVariable(PathVariable));

    /// <summary>Пустое значение включает журнал; выключают 0, false, off, no, disabled.</summary>
    public static bool ParseEnabled(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return true;

        // Any other value enables the log, so "yes" or "2" turn it on. Case and surrounding spaces
        // are ignored.
        return value.Trim().ToLowerInvariant() is not ("0" or "false" or "off" or "no" or "disabled");
    }

    /// <summary>Путь к каталогу (с разделителем в конце или без расширения) дополняется именем файла по умолчанию.</summary>
    public static string? ResolveFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        string trimmed = path.Trim();
        // For example, "logs/" or "C:\logs" get kompas-operations.jsonl appended, while "run.log"
        // is kept as given.
        bool isDirectory = trimmed.EndsWith(Path.DirectorySeparatorChar)
            || trimmed.EndsWith(Path.AltDirectorySeparatorChar)
            || Path.GetExtension(trimmed).Length == 0;
        return isDirectory ? Path.Combine(trimmed, DefaultFileName) : trimmed;
    }
}
