namespace Kompas.Mcp.Core.Appearance;

/// <summary>Разобранные параметры текстуры из MCP — до открытия модели и до обращения к КОМПАСу.</summary>
/// <param name="File">Файл картинки — или null, когда текстура снимается.</param>
/// <param name="Relief">Парный рельеф — null, когда у текстуры нет рельефа.</param>
/// <param name="Size">Размер плитки в мм.</param>
/// <param name="FromLibrary">Картинка взята из библиотеки КОМПАСа.</param>
public sealed record TextureRequest(string? File, string? Relief, double? Size, bool FromLibrary);
