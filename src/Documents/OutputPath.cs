namespace Kompas.Mcp.Core.Documents;

/// <summary>
/// Подготовка пути для сохранения документа: <c>SaveAs</c> каталоги не создаёт
/// (см. <see cref="DocumentService.SaveAsAsync"/>).
/// </summary>
public static class OutputPath
{
    /// <summary>
    /// Нормализовать путь и создать недостающий каталог. Пустой или некорректный путь, а также путь
    /// без имени файла — <see cref="ArgumentException"/>; каталог, который не удаётся создать, —
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    /// <param name="path">Путь к файлу (абсолютный или относительный).</param>
    /// <param name="parameterName">Имя параметра для сообщения об ошибке.</param>
    /// <returns>Полный путь к файлу.</returns>
    public static string Prepare(string path, string parameterName = "path")
    {
        // Whitespace-only input is rejected here instead of reaching GetFullPath.
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Путь к файлу не задан.", parameterName);
        string full;
        try
        {
            // A relative path is resolved against the process's current directory. For example,
            // out\a.m3d with current directory C:\work becomes C:\work\out\a.m3d.
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new ArgumentException($"Некорректный путь «{path}»: {ex.Message}", parameterName, ex);
        }
        // A path ending in a separator, such as C:\out\, has an empty file name.
        if (Path.GetFileName(full).Length == 0)
            throw new ArgumentException($"Путь «{path}» указывает на каталог, а не на файл.", parameterName);
        var directory = Path.GetDirectoryName(full);
        // A root-level file has a null directory, so there is nothing to create. A directory
        // created here stays even if the later save fails.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // Wrapped as InvalidOperationException so that filesystem failures stay distinct
                // from the ArgumentException used for bad input.
                throw new InvalidOperationException(
                    $"Каталог «{directory}» не существует и не создаётся: {ex.Message}", ex);
            }
        }
        return full;
    }
}
