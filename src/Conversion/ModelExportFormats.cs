using System.IO;

namespace Kompas.Mcp.Core.Conversion;

/// <summary>Сопоставление имён и путей с кодами <see cref="ModelExportFormat"/>.</summary>
/// <remarks>
/// Правильность сопоставления проверяется тестами напрямую, без КОМПАС.
/// </remarks>
public static class ModelExportFormats
{
    /// <summary>Расширение файла — формат: <c>.stl</c> это меш, <c>.step</c>/<c>.stp</c> — STEP.</summary>
    private static readonly Dictionary<string, ModelExportFormat> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".step"] = ModelExportFormat.Step,
        [".stp"] = ModelExportFormat.Step,
        [".stl"] = ModelExportFormat.Stl,
    };

    /// <summary>Имя формата — из заявки: <c>auto</c> обязан прочитать расширение, но непонимание формата на
    /// входе — не повод трактовать заявку как <c>auto</c>.</summary>
    private static readonly Dictionary<string, ModelExportFormat> ByName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["step"] = ModelExportFormat.Step,
        ["stp"] = ModelExportFormat.Step,
        ["stl"] = ModelExportFormat.Stl,
        ["ap203"] = ModelExportFormat.Ap203,
        ["203"] = ModelExportFormat.Ap203,
        ["ap214"] = ModelExportFormat.Ap214,
        ["214"] = ModelExportFormat.Ap214,
        ["ap242"] = ModelExportFormat.Ap242,
        ["242"] = ModelExportFormat.Ap242,
    };

    /// <summary>Допустимое перечисление для сообщения об ошибке — из одной таблицы, не может разойтись с ней.</summary>
    public static string KnownNames => string.Join(", ",
        ByName.Keys.OrderBy(k => k, StringComparer.Ordinal));

    /// <summary>
    /// Код для <c>IConverter.ConverterParameters(nType)</c>: числовое значение <see cref="ModelExportFormat"/>.
    /// </summary>
    public static int ConverterCode(ModelExportFormat format) => (int)format;

    /// <summary>
    /// Формат экспорта. <c>auto</c>, пустое значение и <c>null</c> — по расширению файла: у STEP и STL нет
    /// одинаковых расширений, то есть выбор не неоднозначен. Имя незнакомого значения — ошибка, а не тихий
    /// откат к <c>auto</c>.
    /// </summary>
    public static ModelExportFormat Parse(string? format, string? path)
    {
        string key = EnumInput.Key(format, nameof(format));
        // An empty value and "auto" both defer to the file extension. ByName lookup is
        // case-insensitive.
        if (key is "" or "auto")
            return FromPath(path);
        // A name outside the table throws; it is never treated as auto.
        if (ByName.TryGetValue(key, out ModelExportFormat resolved))
            return resolved;
        throw new ArgumentException(
            $"Неизвестный формат экспорта '{format}'. Допустимо: auto, {KnownNames}.", nameof(format));
    }

    /// <summary>Формат по расширению. Неизвестное расширение — ошибка, список диктует таблица.</summary>
    public static ModelExportFormat FromPath(string? path)
    {
        // A null path is treated as empty. A name ending in a dot, such as "model.", also has no
        // extension and throws.
        string extension = Path.GetExtension(path ?? "");
        if (extension.Length == 0)
            throw new ArgumentException(
                $"У файла «{path}» нет расширения — формат не определить. Задайте format явно " +
                $"(допустимо: {KnownNames}).", nameof(path));
        // Only Step and Stl are reachable from an extension; the AP variants need an explicit
        // format name.
        if (ByExtension.TryGetValue(extension, out ModelExportFormat format))
            return format;
        throw new ArgumentException(
            $"Расширение {extension} не сопоставлено ни одному формату экспорта (.step/.stp — STEP, " +
            $".stl — STL). Задайте format явно: {KnownNames}.", nameof(path));
    }

    /// <summary>Имя формата для сообщений пользователю.</summary>
    public static string Describe(ModelExportFormat format) => format switch
    {
        ModelExportFormat.Step => "STEP",
        ModelExportFormat.Stl => "STL",
        ModelExportFormat.Vrml => "VRML",
        ModelExportFormat.Ap203 => "STEP AP203",
        ModelExportFormat.Ap214 => "STEP AP214",
        ModelExportFormat.Ap242 => "STEP AP242",
        _ => format.ToString(),
    };

    /// <summary>Признак сеточного формата (STL).</summary>
    public static bool IsMesh(ModelExportFormat format) => format == ModelExportFormat.Stl;
}
