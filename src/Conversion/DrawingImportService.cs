using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Kompas6Constants;
using KompasAPI7;
using Kompas.Mcp.Core.Documents;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Query;
using Kompas.Mcp.Core.Threading;

namespace Kompas.Mcp.Core.Conversion;

/// <summary>Итог <see cref="DrawingImportService.ImportAsync"/>: куда упал документ, в каком он формате и что внутри.</summary>
/// <param name="SavedPath">Полный путь сохранённого документа — тот, что вернётся в <c>document_open</c>.</param>
/// <param name="Format">Формат исходника, с которого строили.</param>
/// <param name="Target">Тип созданного документа: фрагмент или чертёж.</param>
/// <param name="Content">Перечень объектов импортированного слоя — проверить, что всё вообще перенеслось.</param>
/// <param name="Opened">
/// Документ остался открыт в сеансе. <c>false</c> бывает только при <c>open=false</c>, когда закрытие
/// удалось; если закрыть документ не вышло, он по-прежнему открыт, и вызывающему об этом говорят прямо.
/// </param>
public sealed record DrawingImportResult(string SavedPath, DrawingExchangeFormat Format, KompasDocumentType Target, Drawing2dContent Content, bool Opened);

/// <summary>
/// Целевой тип импортного документа: по расширению цели, либо из явной заявки, по умолчанию — фрагмент.
/// </summary>
public static class DrawingImportTargets
{
    /// <summary>
    /// Тип импортного документа. Расширение цели — раньше заявки: «в этот файл» и «в фрагмент» не сосуществуют,
    /// и выдумывать приоритет, с которым вызывающий не согласится, незачем. Нет расширения — заявка.
    /// </summary>
    public static KompasDocumentType Resolve(string? outputPath, KompasDocumentType target)
    {
        // With no output path the requested type decides, and only Fragment or Drawing get
        // through.
        if (string.IsNullOrWhiteSpace(outputPath))
            return Validate(target);

        // The extension is compared case-insensitively, so ".CDW" means a drawing. A path with no
        // extension lands in the throwing arm too; it is rejected, never resolved from the
        // requested type.
        return Path.GetExtension(outputPath).ToLowerInvariant() switch
        {
            ".frw" => KompasDocumentType.Fragment,
            ".cdw" => KompasDocumentType.Drawing,
            var other => throw new ArgumentException(
                $"Расширение «{other}» не годится для результата импорта: .frw (фрагмент) или .cdw (чертёж).",
                nameof(outputPath)),
        };
    }

    private static KompasDocumentType Validate(KompasDocumentType target)
    {
        if (target is not (KompasDocumentType.Fragment or KompasDocumentType.Drawing))
            throw new ArgumentException(
                $"Целевой тип {target} не подходит: чертёж импортируется во фрагмент (fragment) или в чертёж (drawing).",
                nameof(target));
        return target;
    }
}

/// <summary>
/// Импорт чертежей DWG и DXF (и обмен фрагментами) через библиотеку конвертации КОМПАС.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DrawingImportService
{
    private readonly KompasSession _session;
    private readonly KompasDispatcher _dispatcher;

    /// <summary>Создаёт службу импорта DWG/DXF.</summary>
    /// <param name="session">Сессия КОМПАС.</param>
    /// <param name="dispatcher">Диспетчер.</param>
    /// <exception cref="ArgumentNullException"/>
    public DrawingImportService(KompasSession session, KompasDispatcher dispatcher)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>
    /// Импортирует файл <paramref name="path"/> в новый документ и сохраняет в <paramref name="outputPath"/>.
    /// </summary>
    /// <param name="path">Исходный <c>.dwg</c>/<c>.dxf</c>/<c>.fr2</c>/<c>.frw2</c>/<c>.frw</c>.</param>
    /// <param name="format">Формат исходника: по расширению или заявка. Угадывания не бывает.</param>
    /// <param name="outputPath">Куда сохранить; <c>null</c> — рядом с исходником, с расширением цели.</param>
    /// <param name="target">Тип создаваемого документа, когда <paramref name="outputPath"/> его не задаёт.</param>
    /// <param name="open">Оставить открытым после импорта; иначе закрыть в сеансе (файл на диске остаётся).</param>
    /// <param name="afterSwitch">
    /// Выполняется на диспетчере в промежутке между созданием документа-приёмника и началом конвертации —
    /// единственный шанс вызывающего наблюдать открытие ДО того, как <paramref name="open"/>=false успеет
    /// закрыть документ. Исключения делегата его собственные и уходят вызывающему.
    /// </param>
    /// <param name="ct">Токен отмены.</param>
    /// <exception cref="ArgumentException">Пустой путь или неподходящее расширение вывода.</exception>
    /// <exception cref="FileNotFoundException">Исходник не существует.</exception>
    /// <exception cref="InvalidOperationException">
    /// Нет установки КОМПАС/библиотеки импорта, конвертер вернул отказ, не создал документ, или ошибки разбора
    /// не случилось, но в импортном документе не оказалось ни одного объекта.
    /// </exception>
    public Task<DrawingImportResult> ImportAsync(
        string path, DrawingExchangeFormat format, string? outputPath = null,
        KompasDocumentType target = KompasDocumentType.Fragment, bool open = true,
        Action? afterSwitch = null, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() => ImportCore(path, format, outputPath, target, open, afterSwitch), ct);

    /// <summary>
    /// All argument checks, output preparation and the library lookup come before the existing file
    /// is moved, so these failures leave the target path and the session untouched.
    /// </summary>
    private DrawingImportResult ImportCore(
        string path, DrawingExchangeFormat format, string? outputPath, KompasDocumentType target, bool open,
        Action? afterSwitch)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Путь к файлу чертежа не задан.", nameof(path));
        // Resolving to a full path gives the default output a directory, the one next to the
        // source.
        string input = Path.GetFullPath(path);
        if (!File.Exists(input))
            throw new FileNotFoundException($"Файл {DrawingExchangeFormats.Describe(format)} не найден: {input}", input);

        // The type is resolved before the default output is built, because that path takes its
        // extension from the type: "plan.dxf" with a Drawing target becomes "plan.cdw".
        KompasDocumentType type = DrawingImportTargets.Resolve(outputPath, target);
        string output = OutputPath.Prepare(outputPath ?? DefaultOutput(input, type), nameof(outputPath));
        string library = ResolveLibrary();

        // Сперва смещение, потом импорт: SaveAs поверх существующего файла либо падает на занятости, либо
        // пишет поверх молча. При неудаче прежний файл возвращается на место.
        string? backup = MoveAside(output);
        // From here on any failure must undo the move: either restore the earlier file or delete a
        // partial result.
        try
        {
            // When the output replaces the source itself, the source has just been moved to the
            // backup name and is read from there.
            string source = backup is not null
                && string.Equals(Path.GetFullPath(output), input, StringComparison.OrdinalIgnoreCase)
                ? backup
                : input;
            DrawingImportResult result = ConvertIntoDocument(
                source, output, format, type, library, open, afterSwitch);
            // The backup is dropped only after a successful import; failing to delete it does not
            // turn success into failure.
            DropBackup(backup);
            return result;
        }
        catch (Exception ex)
        {
            // A null cleanup message means cleanup succeeded, and the original exception is
            // rethrown unchanged. Otherwise the cleanup warning is appended to its message.
            string? restore = backup is null ? DropFailedResult(output) : TryRestore(backup, output);
            if (restore is null)
                throw;

            throw new InvalidOperationException($"{ex.Message} {restore}", ex);
        }
    }

    private DrawingImportResult ConvertIntoDocument(
        string input, string output, DrawingExchangeFormat format, KompasDocumentType type, string library,
        bool open, Action? afterSwitch)
    {
        // These are held as object so that finally can release whatever was obtained, even when a
        // later cast or call throws.
        object? converter = null;
        object? documents = null;
        object? added = null;
        try
        {
            converter = _session.Application.get_Converter(library);
            if (converter is not IConverter typedConverter)
                throw new InvalidOperationException(
                    $"get_Converter(«{library}») вернул {(converter is null ? "null" : "не IConverter")} — " +
                    "библиотека импорта DWG/DXF не загрузилась.");

            documents = _session.Application.Documents!;
            added = ((IDocuments)documents).Add(DocumentTypes.ToEnum(type), open);
            if (added is not IKompasDocument2D target)
                throw new InvalidOperationException($"Не удалось создать документ-приёмник ({type}) для импорта.");

            // Активировать ДО конвертации: библиотека пишет в текущий открытый документ.
            ((IKompasDocument)added).Active = true;

            // Между созданием приёмника и конвертацией — единственное место, откуда вызывающий видит
            // документ-приёмник до того, как open=false успевает его закрыть.
            afterSwitch?.Invoke();

            int command = DrawingExchangeFormats.ImportCommand(format);
            // This is best effort. If the parameters cannot be set, Convert still runs with the
            // converter's own defaults.
            AimAtCurrentDocument(typedConverter, command);
            int result;
            // The source stays open with FileShare.Read for the whole Convert call, so other
            // processes may read it but cannot write or delete it mid-read.
            using (OpenForReadingDuringConvert(input))
                result = typedConverter.Convert(input, "", command, false);
            // Only code 1 counts as success; every other value throws before anything is saved.
            if (result != 1)
                throw new InvalidOperationException(
                    $"Конвертер импорта {format} вернул код отказа {result}.");
            Drawing2dContent content = Drawing2dService.Describe(target);
            // A success code with zero objects is still a failure, so an empty document is never
            // saved over the target path.
            if (content.Total == 0)
                throw new InvalidOperationException(
                    $"Конвертер отчитался кодом {result}, но в документ не попало ни одного объекта — " +
                    $"файл «{Path.GetFileName(input)}» прочитан не был. {DiagnoseEmptyImport(format)}");

            ((IKompasDocument)added).SaveAs(output);
            if (!File.Exists(output))
                // SaveAs не сообщает отказ внятно: то занятый процессом путь, то устройство без места, то
                // доступ — нечем было бы подтвердить сохранение.
                throw new InvalidOperationException(
                    $"Импорт дал {content.Total} объектов, но SaveAs не создал файл «{output}» — " +
                    "проверьте, что каталог доступен на запись и путь не занят другим документом.");

            // Закрытие сразу после сохранения может не пройти с первого раза — вторая попытка.
            bool closed = false;
            // At most two close attempts, with COM failures swallowed. If both fail, closed stays
            // false and Opened reports true.
            if (!open && added is IKompasDocument document)
                for (int attempt = 0; attempt < 2 && !closed; attempt++)
                {
                    try
                    {
                        closed = document.Close(DocumentCloseOptions.kdDoNotSaveChanges);
                    }
                    catch (COMException)
                    {
                    }
                    catch (InvalidComObjectException)
                    {
                    }
                }

            // FALSE от Close оставляет документ открытым: Opened здесь — фактическое положение, а не
            // обещание запроса.
            return new DrawingImportResult(output, format, type, content, Opened: open || !closed);
        }
        catch (Exception ex)
        {
            // Не оставлять открытым документ неудачного импорта: иначе следующая конвертация/открытие
            // упрётся в повисший документ сеанса.
            if (added is IKompasDocument document)
            {
                // If closing fails, the close problem is added to the original message. Otherwise
                // the original exception is rethrown as it is.
                string? closeIssue = null;
                try
                {
                    if (!document.Close(DocumentCloseOptions.kdDoNotSaveChanges))
                        closeIssue = "Close вернул FALSE";
                }
                catch (Exception closeEx)
                {
                    closeIssue = closeEx.Message;
                }

                if (closeIssue is not null)
                    throw new InvalidOperationException(
                        $"{ex.Message} Не удалось закрыть документ неудачного импорта: {closeIssue}.", ex);
            }

            // A bare throw keeps the original stack trace for the outer handler, which then
            // restores or deletes the output file.
            throw;
        }
        finally
        {
            // Release runs on both paths, after any Close in the catch block, in the reverse order
            // of acquisition.
            ComHelper.Release(added);
            ComHelper.Release(documents);
            ComHelper.Release(converter);
        }
    }

    /// <summary>
    /// COM failures or a missing ReadToCurrentDoc member are swallowed here; the import then relies
    /// on the target document having been made active.
    /// </summary>
    private static void AimAtCurrentDocument(IConverter converter, int command)
    {
        object? parameters = null;
        try
        {
            parameters = converter.ConverterParameters(command);
            // Цель импорта — текущий документ; свойство читается только динамически.
            parameters?.GetType().InvokeMember(
                "ReadToCurrentDoc", BindingFlags.InvokeMethod, null, parameters, [true, true]);
        }
        catch (COMException)
        {
        }
        catch (MissingMethodException)
        {
        }
        catch (MissingMemberException)
        {
        }
        finally
        {
            ComHelper.Release(parameters);
        }
    }

    /// <summary>Где действительно криво: файл заявленной САПР есть, читатель не вытащил ни одного объекта.</summary>
    private static string DiagnoseEmptyImport(DrawingExchangeFormat format) =>
        "Чаще всего это значит, что разборщик не принял разметку исходника: в КОМПАС v25 чтение " +
        DrawingExchangeFormats.Describe(format) + " идёт через движок ODA, и файл, собранный вручную " +
        "или урезанный, он отвергает без единой жалобы. Проверьте исходник тем, чем он сделан, или " +
        "пересохраните его настоящим CAD — файл, выгруженный самим КОМПАС, читается обратно.";

    private static string DefaultOutput(string input, KompasDocumentType target) =>
        Path.ChangeExtension(input, target == KompasDocumentType.Drawing ? ".cdw" : ".frw");

    /// <summary>
    /// The caller disposes the stream with using. An open failure is reported as
    /// InvalidOperationException before conversion starts.
    /// </summary>
    private static FileStream OpenForReadingDuringConvert(string input)
    {
        try
        {
            return new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"Файл «{input}» не открывается на чтение: {ex.Message}. Конвертация не начата.", ex);
        }
    }

    /// <summary>Файл по пути вывода уносится в сторону до конвертации — см. причину в вызывающем.</summary>
    /// <returns>Путь уступленного имени, либо <c>null</c>, если выводу уступать нечего.</returns>
    private static string? MoveAside(string output)
    {
        // Null tells the failure path there is nothing to restore, so it deletes any partial
        // result instead.
        if (!File.Exists(output))
            return null;

        // The "N" format gives 32 hex digits with no hyphens. The backup sits in the same
        // directory, so File.Move is a rename on the same volume.
        string backup = $"{output}.backup-{Guid.NewGuid():N}";
        try
        {
            File.Move(output, backup);
            return backup;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"По пути «{output}» уже лежит файл, и подвинуть его не удалось: {ex.Message}. " +
                "Обычно он открыт в КОМПАС — закройте документ (document_close) или задайте другой outputPath.", ex);
        }
    }

    /// <summary>Провал импорта без прежнего файла: оставшийся по пути вывода результат удаляется.</summary>
    private static string? DropFailedResult(string output)
    {
        // Nothing at the output path means nothing to clean, so no warning is returned.
        if (!File.Exists(output))
            return null;
        try
        {
            File.Delete(output);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"ВНИМАНИЕ: по пути «{output}» остался файл, который не удалось ни прочитать, " +
                   $"ни удалить ({ex.Message}) — считайте его испорченным и уберите вручную.";
        }
    }

    private static void DropBackup(string? backup)
    {
        if (backup is null)
            return;
        try
        {
            File.Delete(backup);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Резервная копия нужна только на время неудачи: импорт состоялся, и остаток мусорного имени
            // рядом с результатом не повод объявлять его неудачей.
        }
    }

    /// <summary>Неудачный импорт отдаёт прежний файл на место; не отдал — говорится и куда он делся.</summary>
    private static string? TryRestore(string backup, string output)
    {
        if (backup is null)
            return null;
        try
        {
            // File.Move does not overwrite, so a partial result must be deleted first, or the move
            // back would throw.
            if (File.Exists(output))
                File.Delete(output);
            File.Move(backup, output);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"ВНИМАНИЕ: прежний файл не удалось вернуть на место ({ex.Message}). " +
                   $"Он сохранён как «{backup}», а по пути «{output}» может лежать испорченный " +
                   "результат импорта — восстановите вручную.";
        }
    }

    /// <summary>
    /// Библиотека конвертации DWG/DXF: <c>Libs\ImpExp\dwgdxfImp.rtw</c> в каталоге установки КОМПАС; где COM нет,
    /// приложение берётся из сборки рядом с сервером — там и его установка.
    /// </summary>
    private static string ResolveLibrary()
    {
        // Without an install directory there is no way to locate the library, so the import stops
        // before touching any file.
        string root = KompasInstallLocator.InstallDirectoryOrBesideServer()
            ?? throw new InvalidOperationException(
                "Каталог установки КОМПАС не определён — путь к библиотеке импорта DWG/DXF собрать не из чего.");
        string library = Path.Combine(root, "Libs", "ImpExp", "dwgdxfImp.rtw");
        if (!File.Exists(library))
            throw new InvalidOperationException(
                $"Библиотека импорта не найдена: {library}. В этой редакции КОМПАС импорт DWG/DXF недоступен.");
        return library;
    }
}
