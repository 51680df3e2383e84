namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Результат пакетного удаления эскизов и операций: сколько объектов удалено и строки отчёта.
/// </summary>
/// <param name="Deleted">Число удалённых объектов.</param>
/// <param name="Lines">Строки отчёта.</param>
public sealed record BatchDeleteResult(int Deleted, IReadOnlyList<string> Lines);
