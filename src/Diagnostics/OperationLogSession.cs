namespace Kompas.Mcp.Core.Diagnostics;

/// <summary>Идентификатор сессии текущего процесса — для поля session в журнале операций.</summary>
public static class OperationLogSession
{
    public const int IdLength = 12;

    public static string NewId()
    {
        string hex = NewGuid().ToString("N");
        // The last 12 of the 32 hex digits skip the leading timestamp of a version 7 GUID.
        return hex.Substring(hex.Length - IdLength);
    }

    public static Guid NewGuid() => Guid.CreateVersion7();

    public static string Id { get; } = NewId();
}
