using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Threading;
using KompasAPI7;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Documents;

/// <summary>
/// Сведения о документе КОМПАСа. Флаги Changed/ReadOnly/Active — тривалентные: null, когда свойство
/// недоступно для документа или его чтение завершилось ошибкой.
/// </summary>
public sealed record DocumentInfo
{
    /// <summary>Наименование документа.</summary>
    public required string Name { get; init; }

    /// <summary>Полный путь к файлу; пустая строка — документ новый, на диск не сохранялся.</summary>
    public required string PathName { get; init; }

    /// <summary>
    /// Read through DocumentTypes.FromEnum, so a KOMPAS document type outside the six known values
    /// is reported here as Part.
    /// </summary>
    public required KompasDocumentType Type { get; init; }

    /// <summary>
    /// Наименование вершинного компонента (<c>IPart7.Name</c>). Заполняется только для 3D-документа,
    /// которому его задали при создании; иначе null.
    /// </summary>
    public string? PartName { get; init; }

    /// <summary>Обозначение (<c>IPart7.Marking</c>) с той же оговоркой, что и <see cref="PartName"/>.</summary>
    public string? PartMarking { get; init; }

    /// <summary>Есть ли несохранённые изменения; null — свойство недоступно или дало ошибку.</summary>
    public bool? Changed { get; init; }

    /// <summary>Открыт ли документ только для чтения; null — свойство недоступно или дало ошибку.</summary>
    public bool? ReadOnly { get; init; }

    /// <summary>Является ли документ активным; null — свойство недоступно или дало ошибку.</summary>
    public bool? Active { get; init; }

    /// <summary>
    /// Материал вершинного компонента 3D-документа (<c>IPart7.Material</c>). Заполняется только в ответе
    /// на запрос активного документа.
    /// </summary>
    public string? Material { get; init; }

    /// <summary>Плотность вершинного компонента (<c>IPart7.Density</c>); та же оговорка про заполнение.</summary>
    public double? Density { get; init; }
}

/// <summary>
/// Документы экземпляра КОМПАСа. Всё обращение к COM — через <see cref="KompasDispatcher"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DocumentService
{
    private readonly KompasSession _session;
    private readonly KompasDispatcher _dispatcher;

    /// <summary>Конструктор.</summary>
    /// <param name="session">Сессия с КОМПАСом.</param>
    /// <param name="dispatcher">Диспетчер вызовов в потоке КОМПАСа.</param>
    public DocumentService(KompasSession session, KompasDispatcher dispatcher)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>
    /// Создать документ заданного типа (<c>IDocuments.Add</c>). <paramref name="afterSwitch"/> вызывается
    /// один раз после добавления. Если заданы наименование или обозначение, они записываются в вершинный
    /// компонент нового 3D-документа; при сбое после создания документ закрывается без сохранения.
    /// </summary>
    /// <param name="type">Тип нового документа.</param>
    /// <param name="name">Наименование вершинного компонента (только для part и assembly).</param>
    /// <param name="marking">Обозначение вершинного компонента (только для part и assembly).</param>
    /// <param name="visible">Показать окно нового документа.</param>
    /// <param name="afterSwitch">Вызывается после создания документа.</param>
    /// <param name="ct">Отмена ожидания на вызывающей стороне.</param>
    public Task<DocumentInfo> CreateAsync(
        KompasDocumentType type,
        string? name = null,
        string? marking = null,
        bool visible = true,
        Action? afterSwitch = null,
        CancellationToken ct = default)
    {
        // Checked before dispatch, and the method is not async, so this ArgumentException is
        // thrown directly by the call rather than through the returned task, and no document gets
        // created.
        if ((name != null || marking != null) && type is not (KompasDocumentType.Part or KompasDocumentType.Assembly))
            throw new ArgumentException(
                $"Наименование и обозначение задаются только для 3D-документа (part, assembly), а тип — {type}. "
                + "Для чертежа их место в штампе: drawing_fill_title_block.",
                nameof(name));
        return _dispatcher.InvokeAsync(
            () =>
            {
                // The collection and the new document are both handed to the scope, so created is
                // still usable in the catch block below, where it may be closed.
                using var scope = new ComScope();
                var docs = scope.Own(_session.Application.Documents)!;
                // A null result throws before the try, so there is nothing to close.
                var created = scope.Own(docs.Add(DocumentTypes.ToEnum(type), visible))
                    ?? throw new InvalidOperationException($"Не удалось создать документ ({type}).");
                try
                {
                    // Inside the try, so if afterSwitch throws, the new document is closed as
                    // well.
                    afterSwitch?.Invoke();
                    if (name == null && marking == null)
                        return ToInfo(created);
                    // Guards against Add returning a non-3D document even though the type was Part
                    // or Assembly.
                    if (created is not IKompasDocument3D doc3d)
                        throw new InvalidOperationException(
                            $"Созданный документ ({DocumentTypes.FromEnum(created.DocumentType)}) не является "
                            + "3D-документом — наименование не записать.");
                    var identity = ApplyPartIdentity(doc3d, name, marking);
                    // PartName and PartMarking are the values read back after Update, not the
                    // requested ones.
                    return ToInfo(created) with { PartName = identity.Name, PartMarking = identity.Marking };
                }
                catch (Exception ex)
                {
                    // Созданный документ не оставляем открытым: закрываем без сохранения.
                    string? closeError = null;
                    // A failed or refused Close is folded into a new exception that keeps the
                    // original as inner, so the caller learns the document stayed open.
                    try
                    {
                        if (!created.Close(DocumentCloseOptions.kdDoNotSaveChanges))
                            closeError = "Close вернул FALSE";
                    }
                    catch (Exception closeException)
                    {
                        closeError = closeException.Message;
                    }
                    if (closeError != null)
                        throw new InvalidOperationException(
                            $"{ex.Message} Созданный документ остался открытым: {closeError}.", ex);
                    // Rethrows without a wrapper, keeping the original exception and its stack
                    // trace.
                    throw;
                }
            },
            ct);
    }

    /// <summary>
    /// Открыть документ по пути (<c>IDocuments.Open</c>). Если КОМПАС не вернул документ —
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    /// <param name="path">Полный путь к файлу.</param>
    /// <param name="readOnly">Открыть без возможности записи.</param>
    /// <param name="visible">Показать окно открываемого документа.</param>
    /// <param name="afterSwitch">Вызывается после открытия документа.</param>
    /// <param name="ct">Отмена ожидания на вызывающей стороне.</param>
    public Task<DocumentInfo> OpenAsync(string path, bool readOnly = false, bool visible = true, Action? afterSwitch = null, CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
        {
            var docs = _session.Application.Documents;
            try
            {
                // Open takes visible before readOnly, the reverse of this method's parameter
                // order.
                var doc = docs.Open(path, visible, readOnly);
                if (doc == null)
                    throw new InvalidOperationException($"Не удалось открыть документ: {path}");
                try
                {
                    // If afterSwitch throws, the COM reference is still released, but the document
                    // stays open.
                    afterSwitch?.Invoke();
                    return ToInfo(doc);
                }
                finally
                {
                    ComHelper.Release(doc);
                }
            }
            finally
            {
                ComHelper.Release(docs);
            }
        }, ct);
    }

    /// <summary>
    /// Сведения об активном документе вместе с материалом вершинного компонента; null — активного документа нет.
    /// </summary>
    /// <param name="ct">Отмена ожидания на вызывающей стороне.</param>
    public Task<DocumentInfo?> GetActiveAsync(CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync<DocumentInfo?>(() =>
        {
            // No active document yields null here rather than the exception WithActive would
            // throw.
            var doc = _session.Application.ActiveDocument;
            if (doc == null)
                return null;
            try
            {
                return ToInfoWithMaterial(doc);
            }
            finally
            {
                ComHelper.Release(doc);
            }
        }, ct);
    }

    /// <summary>
    /// Сделать активным документ по номеру в списке открытых (<c>Application.Documents[index]</c>).
    /// Если он уже активен — просто вернуть сведения о нём (без <paramref name="afterSwitch"/>), иначе
    /// выставить <c>Active = true</c>, проверить, что свойство встало, и вызвать <paramref name="afterSwitch"/>.
    /// </summary>
    /// <param name="index">Номер в открытых — с 0, как <see cref="ListAsync"/>; вне диапазона — <see cref="ArgumentOutOfRangeException"/>.</param>
    /// <param name="afterSwitch">Вызывается только при смене активного документа.</param>
    /// <param name="ct">Отмена ожидания на вызывающей стороне.</param>
    public Task<(DocumentInfo Info, bool Switched)> ActivateAsync(int index, Action? afterSwitch = null, CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
        {
            var docs = _session.Application.Documents
                ?? throw new InvalidOperationException("КОМПАС не отдал список документов.");
            object? item = null;
            try
            {
                // Count is read once and the index is checked against that snapshot before
                // indexing.
                int count = docs.Count;
                if (index < 0 || index >= count)
                    throw new ArgumentOutOfRangeException(nameof(index),
                        $"Документа [{index}] нет — открыто {count} (номера с 0, см. document_list).");
                // Kept as object so the finally releases it even when the cast below fails.
                item = docs[index];
                if (item is not IKompasDocument doc)
                    throw new InvalidOperationException($"Документ [{index}] не отдал IKompasDocument.");
                // An already active document is not re-activated, and afterSwitch is not called.
                if (doc.Active)
                    return (ToInfo(doc), Switched: false);
                doc.Active = true;
                // Active is read back because the setter alone does not confirm that the switch
                // happened.
                if (!doc.Active)
                    throw new InvalidOperationException($"КОМПАС не сделал документ [{index}] активным (Active не встал).");
                afterSwitch?.Invoke();
                return (ToInfo(doc), Switched: true);
            }
            finally
            {
                ComHelper.Release(item);
                ComHelper.Release(docs);
            }
        }, ct);
    }

    /// <summary>
    /// Сохранить активный документ. Если после сохранения в нём остались несохранённые изменения —
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    /// <param name="ct">Отмена ожидания на вызывающей стороне.</param>
    public Task SaveAsync(CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
            WithActive(d =>
            {
                d.Save();
                // Save's own result is not checked here, so Changed after the call is the only
                // success test.
                if (d.Changed)
                    throw new InvalidOperationException(
                        "КОМПАС не сохранил документ: в нём остались несохранённые изменения. Для нового документа "
                        + "передайте path (Save без пути работает только для ранее сохранённого).");
                return true;
            }),
            ct);
    }

    /// <summary>
    /// Сохранить активный документ по новому пути (<c>SaveAs</c>) и вернуть полный путь. Каталог создаётся
    /// заранее (<see cref="OutputPath.Prepare"/>); результат проверяется: путь документа должен совпасть
    /// с заданным, а файл — существовать на диске.
    /// </summary>
    /// <param name="path">Путь, куда сохранить.</param>
    /// <param name="ct">Отмена ожидания на вызывающей стороне.</param>
    public Task<string> SaveAsAsync(string path, CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
        {
            // Runs before the active document is fetched, so the directory is created even when
            // WithActive then fails for lack of an active document.
            var full = OutputPath.Prepare(path);
            return WithActive(d =>
            {
                d.SaveAs(full);
                var realPath = d.PathName ?? string.Empty;
                // Case-insensitive, so C:\Out\a.m3d and c:\out\A.m3d count as the same path.
                // PathName must equal the normalized path from Prepare.
                var saved = string.Equals(realPath, full, StringComparison.OrdinalIgnoreCase);
                // Both conditions are required: the document took the new path, and the file
                // exists on disk.
                if (!saved || !File.Exists(full))
                    throw new InvalidOperationException(
                        $"КОМПАС не сохранил документ по пути «{full}»"
                        + (realPath.Length == 0 ? " (документ так и остался несохранённым)"
                            : saved ? " (путь документу присвоен, но файла на диске нет — проверьте права на запись)"
                                : $" (документ остался по пути «{realPath}»)")
                        + (saved ? "." : ". Обычная причина — файл с этим именем уже открыт в КОМПАС другим документом; "
                            + "освободите имя через document_close(all=true)."));
                return full;
            });
        }, ct);
    }

    /// <summary>
    /// Задать материал вершинного компонента активного 3D-документа (<c>ksPart.SetMaterial</c>) и вернуть
    /// фактически установленные материал и плотность.
    /// </summary>
    /// <param name="name">Наименование материала.</param>
    /// <param name="density">Плотность материала.</param>
    /// <param name="ct">Отмена ожидания на вызывающей стороне.</param>
    public Task<PartMaterial> SetPartMaterialAsync(string name, double density, CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
        {
            // Validated before any COM object is fetched, so invalid input touches nothing.
            var (materialName, materialDensity) = PartMaterial.Validate(name, density);
            // Uses the older ksDocument3D/ksPart API, since SetMaterial is called on ksPart. The
            // rest of this class works through IKompasDocument.
            var doc3d = _session.Kompas.ActiveDocument3D() as ksDocument3D
                ?? throw new InvalidOperationException("Нет активного 3D-документа.");
            var top = doc3d.GetPart((int)Part_Type.pTop_Part) as ksPart
                ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
            try
            {
                if (!top.SetMaterial(materialName, materialDensity))
                    throw new InvalidOperationException(
                        $"SetMaterial(«{materialName}», {materialDensity}) вернул FALSE — материал не применён.");
                top.Update();
                // Material and density are read back after Update. A null material falls back to
                // the requested name, while density is reported as KOMPAS returns it.
                return new PartMaterial(top.material ?? materialName, top.density);
            }
            finally
            {
                ComHelper.Release(top);
                ComHelper.Release(doc3d);
            }
        }, ct);
    }

    /// <summary>
    /// Задать наименование и обозначение вершинного компонента активного 3D-документа
    /// (<c>IPart7.Name</c>/<c>.Marking</c>) и вернуть их фактические значения.
    /// </summary>
    /// <param name="name">Новое наименование; null — не трогать.</param>
    /// <param name="marking">Новое обозначение; null — не трогать.</param>
    /// <param name="ct">Отмена ожидания на вызывающей стороне.</param>
    public Task<PartIdentity> SetPartIdentityAsync(string name, string marking, CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
        {
            // No active document and a non-3D active document both end up in this same exception.
            var doc3d = _session.Application.ActiveDocument as IKompasDocument3D
                ?? throw new InvalidOperationException("Активный документ не является 3D-документом.");
            try
            {
                return ApplyPartIdentity(doc3d, name, marking);
            }
            finally
            {
                ComHelper.Release(doc3d);
            }
        }, ct);
    }

    /// <summary>
    /// Записать наименование и обозначение в вершинный компонент (<c>IPart7</c>) и применить их
    /// (<c>Update</c>); вернуть фактические значения.
    /// </summary>
    /// <param name="doc3d">3D-документ.</param>
    /// <param name="name">Новое наименование или null (не трогать).</param>
    /// <param name="marking">Новое обозначение или null (не трогать).</param>
    private static PartIdentity ApplyPartIdentity(IKompasDocument3D doc3d, string? name, string? marking)
    {
        var part = doc3d.TopPart ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (IPart7).");
        try
        {
            if (name != null)
                part.Name = name;
            if (marking != null)
                part.Marking = marking;
            // Update runs only when something was written, so a call with both arguments null only
            // reads the current values.
            if (name != null || marking != null)
            {
                if (!part.Update())
                    throw new InvalidOperationException(
                        "IPart7.Update() вернул FALSE — свойства детали не применены.");
            }
            // Null values read back from KOMPAS are reported as empty strings.
            return new PartIdentity { Name = part.Name ?? string.Empty, Marking = part.Marking ?? string.Empty };
        }
        finally
        {
            ComHelper.Release(part);
        }
    }

    /// <summary>
    /// Закрыть активный документ (<c>IKompasDocument.Close</c>) и вернуть результат закрытия.
    /// </summary>
    /// <param name="save">Сохранить изменения перед закрытием (<c>kdSaveChanges</c> вместо <c>kdDoNotSaveChanges</c>).</param>
    /// <param name="afterSwitch">Вызывается после закрытия.</param>
    /// <param name="ct">Отмена ожидания на вызывающей стороне.</param>
    public Task<bool> CloseAsync(bool save = false, Action? afterSwitch = null, CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
        {
            // Close's result is returned as is: false does not throw here, unlike in
            // CloseAllAsync. afterSwitch is skipped if there is no active document or Close
            // throws.
            var closed = WithActive(d => d.Close(save
                ? DocumentCloseOptions.kdSaveChanges
                : DocumentCloseOptions.kdDoNotSaveChanges));
            afterSwitch?.Invoke();
            return closed;
        }, ct);
    }

    /// <summary>
    /// Закрыть все открытые документы без сохранения и вернуть число закрытых. Если КОМПАС отказался
    /// закрыть документ — <see cref="InvalidOperationException"/>.
    /// </summary>
    /// <param name="afterSwitch">Вызывается один раз после закрытия, в том числе при ошибке.</param>
    /// <param name="ct">Отмена ожидания на вызывающей стороне.</param>
    public Task<int> CloseAllAsync(Action? afterSwitch = null, CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
        {
            var closed = 0;
            var blocked = false;
            try
            {
                // Each pass closes whatever is active. The loop ends when nothing is active, on
                // the first refusal, or after MaxDocumentsToClose successful closes. With more
                // than 256 documents open, the rest stay open and 256 is returned without error.
                while (closed < MaxDocumentsToClose)
                {
                    var doc = _session.Application.ActiveDocument;
                    if (doc == null)
                        break;
                    try
                    {
                        if (doc.Close(DocumentCloseOptions.kdDoNotSaveChanges))
                        {
                            closed++;
                            // continue skips the blocked check, and the finally still releases
                            // doc.
                            continue;
                        }

                        blocked = true;
                    }
                    finally
                    {
                        ComHelper.Release(doc);
                    }

                    // The break comes after the finally, so the refused document's reference is
                    // released first.
                    if (blocked)
                        break;
                }
            }
            finally
            {
                // In a finally, so afterSwitch runs even when Close throws. The exception then
                // propagates after it.
                afterSwitch?.Invoke();
            }

            // Thrown only after afterSwitch has run, so caller state is refreshed either way.
            if (blocked)
                throw new InvalidOperationException(
                    $"КОМПАС отказался закрыть документ (Close вернул FALSE); закрыто до отказа: {closed}. "
                    + "Остальные документы открыты — проверьте document_list.");

            return closed;
        }, ct);
    }

    private void WithActive(Action<IKompasDocument> action) => WithActive(d =>
    {
        action(d);
        return true;
    });

    private T WithActive<T>(Func<IKompasDocument, T> func)
    {
        var doc = _session.Application.ActiveDocument
            ?? throw new InvalidOperationException("Нет активного документа.");
        try
        {
            return func(doc);
        }
        finally
        {
            ComHelper.Release(doc);
        }
    }

    /// <summary>Потолок числа документов, закрываемых за один вызов.</summary>
    private const int MaxDocumentsToClose = 256;

    /// <summary>
    /// Flags go through TryFlag, so one unreadable flag does not fail the whole record. Name,
    /// PathName and DocumentType are read unguarded, and their errors propagate.
    /// </summary>
    private static DocumentInfo ToInfo(IKompasDocument doc) => new()
    {
        Name = doc.Name ?? string.Empty,
        PathName = doc.PathName ?? string.Empty,
        Type = DocumentTypes.FromEnum(doc.DocumentType),
        Changed = TryFlag(() => doc.Changed),
        ReadOnly = TryFlag(() => doc.ReadOnly),
        Active = TryFlag(() => doc.Active),
    };

    /// <summary>
    /// Прочитать булево свойство документа; null — если чтение завершилось ошибкой.
    /// </summary>
    private static bool? TryFlag(Func<bool> read)
    {
        try
        {
            return read();
        }
        catch
        {
            // Any exception, COM or otherwise, turns into null; the reason is not kept.
            return null;
        }
    }

    /// <summary>
    /// <see cref="ToInfo"/> плюс материал и плотность вершинного компонента 3D-документа
    /// (<c>IPart7.Material</c>/<c>.Density</c>); если их не удалось прочитать — сведения без материала.
    /// </summary>
    private static DocumentInfo ToInfoWithMaterial(IKompasDocument doc)
    {
        // Built first, so every failure below falls back to these plain details.
        var info = ToInfo(doc);
        if (doc is not IKompasDocument3D doc3d)
            return info;
        // Held as object so the finally releases it even when it is not IPart7.
        object? top = null;
        try
        {
            top = doc3d.TopPart;
            if (top is not IPart7 part)
                return info;
            var material = ComHelper.SafeStr(() => part.Material);
            double? density = null;
            try { density = part.Density; }
            catch { /* плотность недоступна — материал не добавляется */ }
            // Material is added only together with a positive density. For example, a non-empty
            // name with density 0 or an unreadable density adds neither field.
            return material.Length > 0 && density is > 0
                ? info with { Material = material, Density = density }
                : info;
        }
        catch
        {
            return info;
        }
        finally
        {
            ComHelper.Release(top);
        }
    }

    /// <summary>
    /// Сведения обо всех открытых документах в порядке <c>Application.Documents</c>.
    /// </summary>
    /// <param name="ct">Отмена ожидания на вызывающей стороне.</param>
    public Task<IReadOnlyList<DocumentInfo>> ListAsync(CancellationToken ct = default) =>
        _dispatcher.InvokeAsync<IReadOnlyList<DocumentInfo>>(() =>
        {
            var docRange = _session.Application.Documents;
            // A null collection is reported as no open documents.
            if (docRange == null)
                return [];
            try
            {
                var count = docRange.Count;
                var list = new List<DocumentInfo>(count);
                for (var i = 0; i < count; i++)
                {
                    object? item = null;
                    try
                    {
                        item = docRange[i];
                        // Items that are not IKompasDocument are skipped, so after such an item
                        // the positions in the returned list no longer match the indices
                        // ActivateAsync takes.
                        if (item is IKompasDocument doc)
                            list.Add(ToInfo(doc));
                    }
                    finally
                    {
                        ComHelper.Release(item);
                    }
                }

                return list;
            }
            finally
            {
                ComHelper.Release(docRange);
            }
        }, ct);
}
