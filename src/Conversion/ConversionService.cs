using System.Runtime.InteropServices;
using Kompas.Mcp.Core.Documents;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Threading;

namespace Kompas.Mcp.Core.Conversion;

/// <summary>
/// Импорт 3D-моделей из обменных форматов в новый документ КОМПАС и экспорт 3D-документов
/// в обменные форматы через конвертеры КОМПАС. Все обращения к КОМПАС идут через
/// <see cref="KompasDispatcher"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ConversionService(KompasSession session, KompasDispatcher dispatcher)
{
    private readonly KompasSession _session = session ?? throw new ArgumentNullException(nameof(session));
    private readonly KompasDispatcher _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

    /// <summary>
    /// Импорт файла внешнего формата в новый 3D-документ. <paramref name="docType"/> — что
    /// создавать: сборку (по умолчанию) или деталь. Возвращает <see langword="false"/>, если
    /// конвертер не принял флаг <paramref name="createComponentFiles"/>.
    ///
    /// <paramref name="afterSwitch"/> вызывается не более одного раза, когда новый документ
    /// остаётся в КОМПАС: после успешного импорта или если документ после сбоя не удалось закрыть.
    /// </summary>
    public Task<bool> ImportModelAsync(
        string path, ModelImportFormat format,
        KompasDocumentType docType = KompasDocumentType.Assembly, bool createComponentFiles = false,
        Action? afterSwitch = null, CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => ImportCore(path, format, docType, createComponentFiles, afterSwitch), ct);

    private bool ImportCore(string path, ModelImportFormat format, KompasDocumentType docType,
        bool createComponentFiles, Action? afterSwitch)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Файл {ModelImportFormats.Describe(format)} не найден: {path}", path);
        }

        // Guards afterSwitch so it runs at most once, whether it is reached from the success path
        // or from the finally block after a failed close.
        bool wasReset = false;
        void ResetSession()
        {
            if (wasReset)
            {
                return;
            }
            wasReset = true;
            afterSwitch?.Invoke();
        }

        // Файл держится открытым на чтение, пока КОМПАС его конвертирует.
        using FileStream reader = OpenWhileConverting(path);

        KompasAPI7.IApplication app = _session.Application;
        Kompas6Constants.DocumentTypeEnum type = DocumentTypes.ToEnum(docType);
        int command = (int)format;
        KompasAPI7.IConverter? conv = null;
        KompasAPI7.IAdditionConvertParameters? parameters = null;
        object? documents = null;
        object? document = null;
        bool converted = false;
        bool componentFilesApplied = true;

        try
        {
            // Any COM object obtained here must be released even when it is not an IConverter,
            // which is why raw is released before the throw.
            KompasAPI7.Converter raw = app.Converter[command];
            conv = raw as KompasAPI7.IConverter;
            if (conv == null)
            {
                ComHelper.Release(raw);
                throw new InvalidOperationException(
                    $"get_Converter({command}) вернул {(raw == null ? "null" : "не IConverter")} — " +
                    $"конвертер {ModelImportFormats.Describe(format)} недоступен в этой редакции КОМПАС.");
            }

            // The out value from GetFilter, not the format command, is the key used to request
            // converter parameters below.
            conv.GetFilter((int)type, false, out int parametersType);
            documents = app.Documents;
            // The new document becomes a live document in KOMPAS from this point on, so every
            // failure after it has to close it in the finally block.
            document = ((KompasAPI7.IDocuments)documents).Add(type, true);

            if (document is not KompasAPI7.IKompasDocument3D1 doc3d)
            {
                throw new InvalidOperationException(
                    "Созданный документ не является 3D-документом (нет IKompasDocument3D1).");
            }

            parameters = TakeParameters(conv, parametersType);
            parameters.Format = (Kompas6Constants.ksKOMPASConverterEnum)command;
            // Some converters do not expose NeedCreateComponentsFiles; the import still proceeds
            // and only the false return value reports that the flag was ignored.
            try
            {
                parameters.NeedCreateComponentsFiles = createComponentFiles;
            }
            catch (COMException) { componentFilesApplied = false; }
            catch (InvalidComObjectException) { componentFilesApplied = false; }
            catch (NotImplementedException) { componentFilesApplied = false; }

            if (!doc3d.ConvertFromAdditionFormat(path, (KompasAPI7.AdditionConvertParameters)parameters))
                throw new InvalidOperationException(
                    $"ConvertFromAdditionFormat вернул FALSE (импорт {ModelImportFormats.Describe(format)} не удался).");

            // Set before ResetSession so that an exception thrown by the callback does not make
            // the finally block close a document that was imported successfully.
            converted = true;
            ResetSession();
            return componentFilesApplied;
        }
        finally
        {
            // A document that failed to import is discarded without saving; if closing fails or
            // throws, it stays open, so the caller is still told about the switch.
            if (!converted && document is KompasAPI7.IKompasDocument opened)
            {
                bool closed = false;
                try
                {
                    closed = opened.Close(Kompas6Constants.DocumentCloseOptions.kdDoNotSaveChanges);
                }
                catch (COMException) { }
                if (!closed)
                {
                    ResetSession();
                }
            }
            // Released in reverse order of acquisition; each field may still be null when an
            // earlier step threw.
            ComHelper.Release(parameters);
            ComHelper.Release(document);
            ComHelper.Release(documents);
            ComHelper.Release(conv);
        }
    }

    /// <summary>
    /// Открывает файл на чтение с запретом записи другим процессам на время конвертации.
    /// </summary>
    private static FileStream OpenWhileConverting(string path)
    {
        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"Файл «{path}» не открывается на чтение: {ex.Message}. Импорт не начат.", ex);
        }
    }

    /// <summary>
    /// Параметры конвертера для команды <paramref name="command"/>; при неподходящем
    /// результате COM-объект освобождается и бросается исключение.
    /// </summary>
    private static KompasAPI7.IAdditionConvertParameters TakeParameters(KompasAPI7.IConverter conv, int command)
    {
        object? raw = conv.ConverterParameters(command);
        if (raw is KompasAPI7.IAdditionConvertParameters parameters)
        {
            return parameters;
        }
        ComHelper.Release(raw);
        throw new InvalidOperationException(
            $"ConverterParameters({command}) вернул {(raw is null ? "null" : "не IAdditionConvertParameters")}.");
    }

    /// <summary>
    /// Экспортировать текущий активный 3D-документ в указанный формат.
    /// <paramref name="binary"/> учитывается только для сеточных форматов.
    /// </summary>
    /// <param name="path">Путь выходного файла.</param>
    /// <param name="format">Обменный формат.</param>
    public Task ExportModelAsync(
        string path, ModelExportFormat format = ModelExportFormat.Step, bool binary = true,
        CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => ExportCore(path, format, binary), ct);

    private void ExportCore(string path, ModelExportFormat format, bool binary)
    {
        // The output path is prepared before touching KOMPAS, so an invalid path fails without any
        // COM call.
        string full = OutputPath.Prepare(path, "path");
        object? document = null;
        try
        {
            document = _session.Application.ActiveDocument
                       ?? throw new InvalidOperationException("Нет активного документа для экспорта.");

            if (document is not KompasAPI7.IKompasDocument3D1 doc)
                throw new InvalidOperationException(
                    "Активный документ не является 3D-документом (нет IKompasDocument3D1).");

            ExportDocument(doc, full, format, binary);
        }
        finally
        {
            // The active document is released on every path, including when it turns out not to be
            // a 3D document.
            ComHelper.Release(document);
        }
    }

    /// <summary>
    /// Превью открытых 3D-документов: каждый по очереди делается активным и экспортируется
    /// во временный VRML, из которого читается сетка. Затем активность возвращается исходному
    /// документу; если это не удалось, в результате будет предупреждение.
    /// Если в КОМПАС активен документ вне списка (например, эскиз на редактировании),
    /// сетки не снимаются.
    /// </summary>
    public Task<OpenMeshes> ExportOpenMeshesAsync(CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() =>
        {
            var meshes = new List<DocumentMesh>();
            string? warning = null;
            KompasAPI7.IDocuments? documents = _session.Application.Documents;
            if (documents is null)
            {
                return new OpenMeshes(meshes, null);
            }

            // Every document taken from the collection is kept here so that each one is released
            // exactly once in the outer finally, whatever happens in the loops.
            var raws = new List<object>();
            KompasAPI7.IKompasDocument? active = null;
            try
            {
                for (var i = 0; i < documents.Count; i++)
                {
                    KompasAPI7.IKompasDocument? raw = documents[i];
                    if (raw is null)
                    {
                        continue;
                    }
                    raws.Add(raw);
                    if (raw is { Active: true })
                    {
                        active = raw;
                    }
                }

                // No listed document is active, yet KOMPAS reports an active document; switching
                // activity in this state is avoided, and each 3D document is reported with a
                // message and no mesh.
                if (active is null && raws.Count > 0 && HasForeignActiveDocument())
                {
                    for (var i = 0; i < raws.Count; i++)
                    {
                        if (raws[i] is not KompasAPI7.IKompasDocument doc || doc is not KompasAPI7.IKompasDocument3D1)
                        {
                            continue;
                        }
                        meshes.Add(new DocumentMesh(i, DisplayName(raws[i], doc, i),
                            DocumentTypes.FromEnum(doc.DocumentType), false, null,
                            "открыт эскиз на редактировании — превью будет после его закрытия"));
                    }
                    return new OpenMeshes(meshes, null);
                }

                for (var i = 0; i < raws.Count; i++)
                {
                    if (raws[i] is not KompasAPI7.IKompasDocument doc)
                    {
                        continue;
                    }
                    if (raws[i] is not KompasAPI7.IKompasDocument3D1 doc3d)
                    {
                        continue;
                    }

                    KompasDocumentType type = DocumentTypes.FromEnum(doc.DocumentType);
                    string name = DisplayName(raws[i], doc, i);
                    bool isActive = ReferenceEquals(doc, active);
                    // A unique temporary name per document keeps parallel or repeated previews
                    // from reading each other's files.
                    string preview = Path.Combine(Path.GetTempPath(), $"kompas-preview-{Guid.NewGuid():N}.wrl");
                    try
                    {
                        if (!doc.Active)
                        {
                            doc.Active = true;
                            // Activity is re-read after the assignment because KOMPAS may silently
                            // refuse the switch, and the export requires the document to be
                            // active.
                            if (!doc.Active)
                            {
                                throw new InvalidOperationException(
                                    "КОМПАС не сделал документ активным — сетку не снять.");
                            }
                        }
                        ExportDocument(doc3d, preview, ModelExportFormat.Vrml, true);
                        var groups = VrmlMesh.Parse(File.ReadAllText(preview));
                        meshes.Add(new DocumentMesh(i, name, type, isActive, groups, null));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        meshes.Add(new DocumentMesh(i, name, type, isActive, null, ex.Message));
                    }
                    finally
                    {
                        // The temporary file is deleted even when the export failed partway;
                        // delete errors are ignored so cleanup never hides the real result.
                        try { File.Delete(preview); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    }
                }
            }
            finally
            {
                try
                {
                    // Activity has to be restored before the documents are released, because
                    // active is one of the objects in raws.
                    warning = RestoreActive(active);
                }
                finally
                {
                    foreach (var raw in raws)
                    {
                        ComHelper.Release(raw);
                    }
                    ComHelper.Release(documents);
                }
            }

            return new OpenMeshes(meshes, warning);
        }, ct);

    /// <summary>
    /// Возвращает активность исходному документу. <see langword="null"/> — документ снова активен
    /// (или активного не было); иначе — подсказка проверить <c>document_list</c>.
    /// </summary>
    static string? RestoreActive(KompasAPI7.IKompasDocument? active)
    {
        if (active is null)
        {
            return null;
        }
        try
        {
            // The second read checks that the switch really took effect; a COMException counts as
            // failure and produces the warning.
            if (!active.Active)
            {
                active.Active = true;
            }
            if (active.Active)
            {
                return null;
            }
        }
        catch (COMException)
        {
        }
        return "Превью не смогло вернуть активность исходному документу — перед следующей операцией проверь document_list и при нужде document_open(index).";
    }

    /// <summary>
    /// Есть ли в КОМПАС активный документ, хотя ни один документ списка не помечен активным.
    /// </summary>
    private bool HasForeignActiveDocument()
    {
        object? raw = null;
        try
        {
            raw = _session.Application.ActiveDocument;
            // Only the presence of a document matters; the object is released at once.
            return raw is not null;
        }
        catch (COMException)
        {
            return false;
        }
        finally { ComHelper.Release(raw); }
    }

    private static string DisplayName(object raw, KompasAPI7.IKompasDocument doc, int index)
    {
        if (!string.IsNullOrEmpty(doc.Name))
        {
            return doc.Name;
        }
        // Безымянный 3D-документ — имя берётся у верхней детали.
        if (raw is KompasAPI7.IKompasDocument3D d3)
        {
            KompasAPI7.IPart7? part = null;
            try
            {
                part = d3.TopPart;
                if (!string.IsNullOrWhiteSpace(part?.Name))
                {
                    return part.Name;
                }
            }
            catch (COMException) { /* fall through to the index placeholder */ }
            finally
            {
                ComHelper.Release(part);
            }
        }
        // The index keeps unnamed documents distinguishable, for example "Без имени 2".
        return $"Без имени {index}";
    }

    /// <summary>
    /// Конвертация 3D-документа в обменный формат: конвертер → GetFilter(4, true) →
    /// ConverterParameters → Format → ConvertToAdditionFormat.
    /// </summary>
    /// <param name="doc3d1">3D-документ.</param>
    /// <param name="full">Путь выходного файла.</param>
    /// <param name="format">Обменный формат.</param>
    /// <param name="binary">
    /// Для сеточных форматов задаёт <c>FormatBinary</c>; если у конвертера этого свойства нет,
    /// остаётся его формат по умолчанию.
    /// </param>
    /// <exception cref="InvalidOperationException">
    /// ConvertToAdditionFormat вернул FALSE.
    /// </exception>
    private void ExportDocument(
        KompasAPI7.IKompasDocument3D1 doc3d1, string full, ModelExportFormat format, bool binary)
    {
        KompasAPI7.IApplication app = _session.Application;

        KompasAPI7.IConverter? conv = null;
        KompasAPI7.IAdditionConvertParameters? prop = null;
        try
        {
            int exportCode = ModelExportFormats.ConverterCode(format);

            conv = GetConverter(app, format);
            // Export always queries the filter with 4 and true, regardless of format; the
            // resulting out value selects the parameter set.
            conv.GetFilter(4, true, out int parametersType);
            prop = TakeParameters(conv, parametersType);
            prop.Format = (Kompas6Constants.ksKOMPASConverterEnum)exportCode;

            if (ModelExportFormats.IsMesh(format))
            {
                try { prop.FormatBinary = binary; }
                catch (Exception ex) when (IsMissingProperty(ex))
                {
                    // Свойства FormatBinary у конвертера нет — экспорт в его формате по умолчанию.
                }
            }

            if (!doc3d1.ConvertToAdditionFormat(full, (KompasAPI7.AdditionConvertParameters)prop))
                throw new InvalidOperationException(
                    $"ConvertToAdditionFormat вернул FALSE (экспорт {ModelExportFormats.Describe(format)} " +
                    $"по пути «{full}» не удался).");
        }
        finally
        {
            ComHelper.Release(prop);
            ComHelper.Release(conv);
        }
    }

    private static KompasAPI7.IConverter GetConverter(KompasAPI7.IApplication app, ModelExportFormat format)
    {
        int converterCode = ModelExportFormats.ConverterCode(format);
        // AP203, AP214 and AP242 fall back to the STEP converter when their own code yields none;
        // every other format fails at once.
        if (app.Converter[converterCode] is { } converter)
        {
            return converter;
        }

        KompasAPI7.IConverter? r;
        if (format is ModelExportFormat.Ap203 or ModelExportFormat.Ap214 or ModelExportFormat.Ap242
            && (r = app.Converter[ModelExportFormats.ConverterCode(ModelExportFormat.Step)]) != null)
        {
            return r;
        }

        throw new InvalidOperationException(
            $"get_Converter({converterCode}) вернул null — конвертер {ModelExportFormats.Describe(format)} " +
            "недоступен в этой редакции КОМПАС.");
    }

    /// <summary>
    /// Исключение означает, что у конвертер-параметров нет нужного свойства.
    /// </summary>
    private static bool IsMissingProperty(Exception ex)
        => ex is COMException or InvalidComObjectException or NotImplementedException;
}

/// <summary>
/// Сетка одного открытого 3D-документа для превью.
/// </summary>
/// <param name="Index">Индекс документа в коллекции документов КОМПАС.</param>
/// <param name="Name">Имя документа.</param>
/// <param name="Type">Тип документа.</param>
/// <param name="Active">Был ли документ активным до снятия превью.</param>
/// <param name="Groups">Группы сетки; <c>null</c> — см. <paramref name="Error"/>.</param>
/// <param name="Error">Причина, по которой сетка не снята, или <c>null</c>.</param>
public sealed record DocumentMesh(
    int Index,
    string Name,
    KompasDocumentType Type,
    bool Active,
    IReadOnlyList<MeshGroup>? Groups,
    string? Error
)
{
    /// <summary>Всего треугольников; <c>0</c>, если сетки нет.</summary>
    public int Triangles => Groups?.Sum(g => g.Triangles) ?? 0;
}
