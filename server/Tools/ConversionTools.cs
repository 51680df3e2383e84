/*
 * Exposes model and drawing exchange as MCP tools. export_model writes the file, then reads the
 * model's appearance to note what the format drops and appends facts read back from the written
 * file. import_model records the .m3d/.a3d names in the source directory before and after the
 * import. It reports the new names and component notes, and runs through EditAsync so the answer
 * is auto-validated. mesh_preview and import_drawing return service results as JSON. Both imports
 * pass AfterSwitch so the build handles are reset when the active document changes.
 */
using Kompas.Mcp.Core;
using System.ComponentModel;
using Kompas.Mcp.Core.Conversion;
using Kompas.Mcp.Core.Documents;
using ModelContextProtocol.Server;

namespace Kompas.Mcp.Server.Tools;

/// <summary>Обмен моделями и чертежами (src/Conversion): экспорт 3D-документа, импорт модели и чертежа, превью сеток.</summary>
[McpServerToolType]
public sealed class ConversionTools(KompasServices services)
{
    private ConversionService Conversion => services.Conversion;

    [McpServerTool(Name = "export_model"), Description("Экспорт активной детали или сборки в обменный файл: STEP (редакции ap203, ap214, ap242) или STL (двоичный или текстовый). Ответ — путь, сведения о записанном файле (треугольники STL, цвета STEP) и оговорка об оформлении, которое формат не унёс.")]
    public async Task<string> ExportModel(
        [Description("Путь выходного файла (.step, .stp, .stl); каталог создаётся.")] string path,
        [Description("Формат: auto (по расширению path), step, stp, stl, ap203, ap214, ap242.")] string? format = "auto",
        [Description("Для STL: true — двоичный, false — текстовый.")] bool binary = true,
        CancellationToken ct = default)
    {
        // The format is resolved before anything is written; per the description, "auto" is
        // decided by the extension of path.
        var exportFormat = ModelExportFormats.Parse(format, path);
        await Conversion.ExportModelAsync(path, exportFormat, binary, ct);
        // The full path is used both in the answer and to read mesh facts from the file just
        // written.
        var full = Path.GetFullPath(path);
        // Appearance is read after the export, from the model that is still active, and compared
        // against what the chosen format can carry.
        var loss = ModelExchangeText.AppearanceLoss(await services.Appearance.ReadAsync(ct), exportFormat);
        return $"Экспортировано в {ModelExportFormats.Describe(exportFormat)}: {full}" +
               ModelExchangeText.MeshFacts(full, exportFormat) + (loss.Length > 0 ? "\n" + loss : "");
    }

    [McpServerTool(Name = "import_model"), Description("Импорт обменного 3D-файла (STEP, STL, IGES, …) в новый документ: деталь (type=part) или сборку (assembly). createComponentFiles — для сборки записать файлы компонентов (.m3d) рядом с исходником; ответ сверяет каталог исходника до и после. Новый документ становится активным.")]
    public async Task<string> ImportModel(
        [Description("Путь к исходному файлу.")] string path,
        [Description("Формат исходника: Step, Stl, Iges, Sat, ParasolidXt, C3d, Jt, Obj, Nx, Creo, SolidWorks, Inventor, Catia, SolidEdge, Xml3d.")] string format,
        [Description("Что создать: part или assembly.")] string type = "assembly",
        [Description("Записать файлы компонентов рядом с исходником (для сборки).")] bool createComponentFiles = false,
        CancellationToken ct = default)
    {
        // Enum.IsDefined rejects numeric input such as "99", which TryParse accepts without it
        // naming a member. The error lists every member name in lower case.
        var importFormat = Enum.TryParse<ModelImportFormat>(EnumInput.Key(format, nameof(format)), ignoreCase: true, out var parsed)
            && Enum.IsDefined(parsed)
            ? parsed
            : throw new ArgumentException(
                $"Неизвестный формат импорта '{format}'. Допустимо: {string.Join(", ", Enum.GetNames<ModelImportFormat>().Select(n => n.ToLowerInvariant()))}.",
                nameof(format));
        var docType = DocumentTypes.Parse(type);
        // GetDirectoryName returns null for a root path, which gives "". EnumerateFiles then
        // throws ArgumentException, and KompasModels catches it and reports it as a failure.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        // This listing is taken before EditAsync starts, so files that already existed are never
        // reported as new.
        var before = KompasModels(directory, out var failure);
        return await services.EditAsync(null, async () =>
        {
            var applied = await Conversion.ImportModelAsync(path, importFormat, docType, createComponentFiles, services.AfterSwitch, ct);
            var after = KompasModels(directory, out var failureAfter);
            // New files are the after set minus the before set, compared case-insensitively. The
            // failure text from the first listing wins over that of the second.
            var report = new SideFileReport([.. after.Except(before, StringComparer.OrdinalIgnoreCase)], failure ?? failureAfter ?? "");
            // Components are counted only for an assembly import; a part always gives 0, so the
            // value is never null here.
            int? components = docType == KompasDocumentType.Assembly ? (await services.Query.ListComponentsAsync(ct)).Count : 0;
            // Each helper may return an empty string, and those are dropped when the answer is
            // joined below.
            var notes = new[]
            {
                ModelExchangeText.MeshImportNote(importFormat, path),
                ModelExchangeText.ComponentSwitchNote(applied, createComponentFiles, report),
                ModelExchangeText.MissingComponentFiles(createComponentFiles, report, components),
                report.KompasModels.Count > 0 ? "Рядом с исходником легли: " + string.Join(", ", report.KompasModels) : "",
            };
            // Each non-empty note is added on its own line after the one-line summary.
            return $"Импортирован {ModelImportFormats.Describe(importFormat)} «{Path.GetFullPath(path)}» в новый документ ({type})." +
                   string.Concat(notes.Where(n => n.Length > 0).Select(n => "\n" + n));
        }, ct);
    }

    /// <summary>
    /// The services reported here switch the active document in turn; this wrapper only serializes
    /// the result.
    /// </summary>
    [McpServerTool(Name = "mesh_preview", ReadOnly = true), Description("Сетки всех открытых деталей и сборок для превью: по документу — группы треугольников (вершины, индексы, цвет, прозрачность). Документы по очереди делаются активными, затем активность возвращается исходному.")]
    public async Task<string> MeshPreview(CancellationToken ct = default) =>
        ToolText.Json(await Conversion.ExportOpenMeshesAsync(ct));

    /// <summary>
    /// DrawingExchangeFormats.Parse gets the path so that "auto" can be resolved from its
    /// extension, and the target type is parsed before the import starts.
    /// </summary>
    [McpServerTool(Name = "import_drawing"), Description("Импорт чертежа DXF или DWG в новый фрагмент (target=fragment) или чертёж (drawing) с сохранением в outputPath (.frw/.cdw; без него — рядом с исходником). Ответ — куда сохранён документ и что в него попало.")]
    public async Task<string> ImportDrawing(
        [Description("Путь к исходному .dxf или .dwg.")] string path,
        [Description("Формат: auto (по расширению path), dxf, dwg.")] string? format = "auto",
        [Description("Куда сохранить результат (.frw — фрагмент, .cdw — чертёж); расширение решает тип документа.")] string? outputPath = null,
        [Description("Тип документа без outputPath: fragment или drawing.")] string target = "fragment",
        [Description("Оставить документ открытым после импорта.")] bool open = true,
        CancellationToken ct = default) =>
        ToolText.Json(await services.DrawingImport.ImportAsync(path, DrawingExchangeFormats.Parse(format, path), outputPath,
            DocumentTypes.Parse(target), open, services.AfterSwitch, ct));

    /// <summary>Файлы моделей КОМПАС (.m3d/.a3d) в каталоге; <paramref name="failure"/> — почему каталог не прочитался.</summary>
    private static HashSet<string> KompasModels(string directory, out string? failure)
    {
        // The failure text is cleared first, so a successful listing always reports null.
        failure = null;
        try
        {
            // Only bare file names are kept, with the extension matched case-insensitively, so
            // "A.M3D" counts. Subdirectories are not searched.
            return [.. Directory.EnumerateFiles(directory).Where(f =>
                Path.GetExtension(f).ToLowerInvariant() is ".m3d" or ".a3d").Select(f => Path.GetFileName(f))];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // On a failed listing the set is empty. If the before listing fails, every model file
            // found after the import is reported as new, together with this message.
            failure = ex.Message;
            return [];
        }
    }
}
