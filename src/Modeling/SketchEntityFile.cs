using System.Text.Json;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Чтение параметра <c>entitiesFile</c>: JSON-файл с массивом примитивов той же схемы, что
/// <c>entities</c>. Номера его примитивов продолжают номера <c>entities</c>
/// (см. <see cref="SketchEntityInputs.Parse(IReadOnlyList{SketchEntityInput}, string)"/>).
/// </summary>
public static class SketchEntityFile
{
    /// <summary>Имена полей — как в запросе; регистр не важен.</summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Читает примитивы из файла. Относительный путь берётся от текущего каталога процесса.
    /// Нет файла или в нём не массив примитивов — ArgumentException с именем entitiesFile.
    /// </summary>
    public static IReadOnlyList<SketchEntityInput> Read(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("entitiesFile: путь к файлу примитивов не задан.", "entitiesFile");

        var full = Path.GetFullPath(path.Trim());
        if (!File.Exists(full))
            throw new ArgumentException($"entitiesFile: файл «{full}» не найден.", "entitiesFile");

        SketchEntityInput[]? entities;
        try
        {
            using var stream = File.OpenRead(full);
            entities = JsonSerializer.Deserialize<SketchEntityInput[]>(stream, Options);
        }
        catch (JsonException ex)
        {
            throw new ArgumentException(
                $"entitiesFile: «{full}» — не JSON-массив примитивов (схема как у entities): {ex.Message}", "entitiesFile");
        }

        return entities
            ?? throw new ArgumentException($"entitiesFile: в «{full}» null вместо массива примитивов.", "entitiesFile");
    }
}
