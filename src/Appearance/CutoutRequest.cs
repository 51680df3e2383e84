namespace Kompas.Mcp.Core.Appearance;

/// <summary>Разобранные параметры выреза из MCP — до открытия модели и до обращения к КОМПАСу.</summary>
/// <param name="File">Файл маски — или null, когда вырез снимается.</param>
/// <param name="Size">Размер плитки в мм.</param>
/// <param name="FromLibrary">Маска взята из библиотеки КОМПАСа.</param>
public sealed record CutoutRequest(string? File, double? Size, bool FromLibrary);
