namespace Kompas.Mcp.Core.Diagnostics;

/// <summary>Включён ли журнал операций и куда он пишется.</summary>
public sealed record OperationLogOptions(bool Enabled, string? Path);
