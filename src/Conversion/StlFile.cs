using System.Buffers.Binary;
using System.Text;

namespace Kompas.Mcp.Core.Conversion;

/// <summary>
/// Что лежит в STL-файле: двоичная или текстовая разметка (<see cref="StlFileKind"/>) и сколько в ней треугольников.
/// Читается только сам файл, без КОМПАС.
/// </summary>
public static class StlFile
{
    /// <summary>Двоичный STL: заголовок 80 байт, число треугольников (4 байта) и по 50 байт на треугольник.</summary>
    private const int HeaderLength = 80;

    private const int FacetLength = 50;

    /// <summary>
    /// Сводка для ответа, например «двоичный STL, 12 треугольник(ов)»; для нечитаемого файла или не STL — почему.
    /// Пустая строка — сказать нечего (путь не задан).
    /// </summary>
    public static string Summarize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "";

        var (kind, triangles, note) = Inspect(path);
        return kind switch
        {
            StlFileKind.Binary => $"двоичный STL, {triangles} треугольник(ов)",
            StlFileKind.Text => $"текстовый STL, {triangles} треугольник(ов){note}",
            StlFileKind.Unreadable => $"файл не прочитался: {note}",
            _ => $"содержимое не похоже на STL: {note}",
        };
    }

    /// <summary>
    /// Разметка файла. Двоичный узнаётся по длине, сходящейся с числом треугольников в заголовке (заголовок
    /// двоичного может и сам начинаться со «solid»), текстовый — по «solid» в начале; треугольники текстового —
    /// строки «facet».
    /// </summary>
    private static (StlFileKind Kind, long Triangles, string Note) Inspect(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long length = stream.Length;
            var head = new byte[HeaderLength + 4];
            int read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);

            if (read == head.Length)
            {
                uint count = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(HeaderLength));
                if (length == HeaderLength + 4 + (long)count * FacetLength)
                    return (StlFileKind.Binary, count, "");
            }

            if (!Encoding.ASCII.GetString(head, 0, read).TrimStart().StartsWith("solid", StringComparison.OrdinalIgnoreCase))
            {
                return (StlFileKind.Unknown, 0, length == 0
                    ? "файл пуст"
                    : $"длина {length} байт не сходится с числом треугольников двоичного заголовка, а текстового «solid» в начале нет");
            }

            stream.Position = 0;
            using var reader = new StreamReader(stream, Encoding.ASCII);
            long facets = 0;
            bool ended = false;
            for (string? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            {
                var trimmed = line.AsSpan().TrimStart();
                if (trimmed.StartsWith("facet", StringComparison.OrdinalIgnoreCase))
                    facets++;
                else if (trimmed.StartsWith("endsolid", StringComparison.OrdinalIgnoreCase))
                    ended = true;
            }
            return (StlFileKind.Text, facets, ended ? "" : ", но без завершающего «endsolid» — файл оборван");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (StlFileKind.Unreadable, 0, ex.Message);
        }
    }
}
