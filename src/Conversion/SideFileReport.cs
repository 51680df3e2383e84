namespace Kompas.Mcp.Core.Conversion;

/// <summary>
/// Сверка каталога исходного файла до и после импорта: какие файлы моделей КОМПАС легли рядом с исходником
/// (конвертер пишет их, когда создаёт файлы компонентов).
/// </summary>
/// <param name="KompasModels">Прибавившиеся за импорт файлы моделей КОМПАС (.m3d/.a3d).</param>
/// <param name="Failure">
/// Почему каталог сверить не удалось; пустая строка — сверка состоялась и <paramref name="KompasModels"/> полон.
/// </param>
public sealed record SideFileReport(IReadOnlyList<string> KompasModels, string Failure);
