namespace Kompas.Mcp.Core.Interop;

/// <summary>Неизменяемый адрес запущенной копии КОМПАС-3D: номер процесса и момент его запуска.</summary>
public sealed record KompasProcessIdentity(int ProcessId, DateTime StartedAtUtc);
