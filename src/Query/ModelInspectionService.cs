/*
 * Reads a KOMPAS 3D model without changing it and turns what it finds into plain description
 * objects: a model passport, feature, body and variable lists, single faces and edges, face sample
 * points and two-object measurements. Each public method runs its COM work inside one dispatcher
 * call and releases the COM objects it took in finally blocks, mostly in reverse order of
 * acquisition. The passport path locates the part together with its document id, checks that id
 * against the active API7 document, then reads only the sections whose flags are set, stopping
 * early for an empty model. Faces and edges are addressed by index in the API5 entity collections,
 * while measurement targets resolve either to API5 entities or to API7 faces and bodies found
 * again by a point on them. Most attribute reads catch failures locally, so one unreadable
 * property leaves a field empty instead of failing the whole answer.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Kompas.Mcp.Core.Documents;
using Kompas.Mcp.Core.Embodiments;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Threading;
using Kompas.Mcp.Core.Validation;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;
using KompasAPI7;
using static Kompas.Mcp.Core.Interop.ComHelper;

namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Осмотр модели: «what you see is what you get» (паспорт детали, грани, ребра).
/// </summary>
/// <remarks>
/// Чтобы объект можно было отреставрировать без угадывания, осмотр отдаёт его разом со
/// признаками: грань несёт тип, нормаль, точку и (для цилиндра) ось, ребро — пару смежных граней, длину и концы.
/// Модель при этом неизменна — только чтение.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed partial class ModelInspectionService
{
    /// <summary>Единица длины для площадей и длин API5: миллиметры.</summary>
    private const uint MixMm = 1;

    /// <summary>Система единиц расчёта ksPart.CalcMassInertiaProperties: мм, кг.</summary>
    private const int MixMmKg = 17;

    /// <summary>
    /// Source of both object models: Application (API7) for documents and Kompas (API5) for the
    /// active 3D document; PartLocator also resolves parts through it.
    /// </summary>
    private readonly KompasSession _session;
    /// <summary>
    /// Every public method hands its COM work to this dispatcher with the caller's cancellation
    /// token, so COM objects are created, read and released inside a single InvokeAsync call.
    /// </summary>
    private readonly KompasDispatcher _dispatcher;

    /// <summary>Создаёт сервис поверх сессии и диспетчера Application API.</summary>
    public ModelInspectionService(KompasSession session, KompasDispatcher dispatcher)
    {
        // Both dependencies are checked here so the lambdas passed to the dispatcher can use them
        // without further null checks.
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>Паспорт модели: габариты, дерево, объём, геометрия — то, чего по ФОРМЕ не прочитать.</summary>
    /// <remarks>
    /// <paramref name="sections"/> сужает ответ: читаются только запрошенные разделы.
    /// <paramref name="component"/> берёт паспорт компонента сборки по индексу (см. <see cref="PartLocator"/>).
    /// </remarks>
    public Task<ModelDescription> DescribeModelAsync(
        InspectionText.ModelSections sections = InspectionText.ModelSections.All, int? component = null, CancellationToken ct = default)
    {
        // Part, document and all sections are read within one dispatched call, so the passport is
        // assembled from a single pass over the model.
        return _dispatcher.InvokeAsync(() =>
        {
            if (component != null)
            {
                // A component's passport never includes assembly sections. Components and mates are
                // cleared even if the caller asked for them; embodiments are the component's own.
                sections &= ~(InspectionText.ModelSections.Components | InspectionText.ModelSections.Mates);
            }

            // The document id returned next to the part is the one EnsureSameDocument compares
            // against; the part itself is released by the outer finally whatever happens below,
            // including the early return for an empty model.
            var (part, docRef) = PartLocator.GetWithDocRef(_session, component);
            try
            {
                // The API7 active document is fetched separately from the part, so a tab switch
                // between the two fetches is possible; the check that follows rejects that case.
                var doc = _session.Application.ActiveDocument;
                try
                {
                    // Throws only when both ids were read, are non-zero and differ; an unread id
                    // on either side lets the passport continue.
                    EnsureSameDocument(docRef, doc);

                    // An unreadable or missing document type falls back to Part, so such a
                    // document never takes the assembly-only branches for components and mates.
                    var kind = DocKind(doc);
                    // PathRead is false only when reading PathName threw or the document is null;
                    // an empty path that was read still counts as read.
                    var (name, documentPath, documentIdentityRead) = ReadDocumentIdentity(doc);
                    var docTypeText = DocumentTypeText(kind);
                    var isAssembly = kind == KompasDocumentType.Assembly;

                    // Every section starts as an empty list, zero or empty string, so sections
                    // that were not requested still give a complete result with no null lists.
                    IReadOnlyList<OperationError> errors = Array.Empty<OperationError>();
                    IReadOnlyList<ComponentInfo> components = Array.Empty<ComponentInfo>();
                    IReadOnlyList<MateInfo> mates = Array.Empty<MateInfo>();
                    IReadOnlyList<EmbodimentInfo> embodiments = Array.Empty<EmbodimentInfo>();
                    var embodimentCount = 0;
                    var currentEmbodiment = "";
                    var needsRebuild = false;

                    // Одно чтение ошибок дерева — не только diagnostics, но и NeedsRebuild в том же вызове.
                    if (doc is IKompasDocument3D doc3d)
                    {
                        // The tree errors are read for every 3D document, even without the Errors
                        // flag, because NeedsRebuild is derived from them; without the flag the
                        // list itself is dropped.
                        var errs = ValidationService.ReadErrors(doc3d);
                        needsRebuild = ReadNeedsRebuild(errs);
                        if (sections.HasFlag(InspectionText.ModelSections.Errors))
                        {
                            errors = errs;
                        }

                        // Both the flag and an assembly document are required; for a component
                        // passport these flags were already cleared above, so neither branch runs
                        // then.
                        if (sections.HasFlag(InspectionText.ModelSections.Components) && isAssembly)
                        {
                            components = QueryService.ReadComponents(doc3d);
                        }

                        if (sections.HasFlag(InspectionText.ModelSections.Mates) && isAssembly)
                        {
                            mates = QueryService.ReadMates(doc3d);
                        }

                        // Полный каталог исполнений — только по запросу раздела; иначе лишь их число и имя текущего.
                        (embodiments, embodimentCount, currentEmbodiment) =
                            ReadEmbodiments(doc3d, sections.HasFlag(InspectionText.ModelSections.Embodiments), component);
                    }

                    // В некоторых сборочных КОМПАС ksPart.name и marking возвращает COMException
                    // («Часть параметров не найдено») — принадлежность детали к сборке не
                    // инициализирована. Паспорт по ним опускаем, остальное возвращаем.
                    var partName = SafeStr(() => part.name);
                    // Name and marking are read through SafeStr so the exception described above
                    // does not end the passport; the reads after them go on regardless.
                    var partMarking = SafeStr(() => part.marking);

                    // The box is read on every call, even when the Box section is not requested,
                    // because emptiness is judged from it and decides the early return below.
                    var gabaritRead = part.GetGabarit(false, false, out var x1, out var y1, out var z1,
                        out var x2, out var y2, out var z2);
                    // A failed GetGabarit leaves the box null, which the next line treats as an
                    // empty model; otherwise Box sorts each pair of corners into min and max.
                    var box = gabaritRead ? Box(x1, y1, z1, x2, y2, z2) : null;
                    var empty = box is null || InspectionText.IsEmptyGabarit(box.SizeX, box.SizeY, box.SizeZ);

                    // Primitive sizes are merged into the tree only when the tree is requested.
                    var features = sections.HasFlag(InspectionText.ModelSections.Tree)
                        ? WithPrimitiveSizes(ReadFeatures(part), doc as IKompasDocument3D, component)
                        : Array.Empty<FeatureInfo>();

                    IReadOnlyList<VariableInfo> variables = Array.Empty<VariableInfo>();
                    IReadOnlyList<string> unusedVariables = Array.Empty<string>();
                    if (sections.HasFlag(InspectionText.ModelSections.Variables))
                    {
                        (variables, unusedVariables) = ReadVariablesWithUsage(part);
                        // Service variables are those with a non-empty ParameterNote in the top
                        // part or the chosen component; only the variable list is filtered by
                        // them, the unused-name list is kept as FindUnused returned it.
                        var service = ServiceVariableNames(doc as IKompasDocument3D, component);
                        if (service.Count > 0)
                        {
                            // Matching is by exact ordinal name: with service names {"d1"} and
                            // variables d1 and d2, only d2 remains.
                            variables = variables.Where(v => !service.Contains(v.Name)).ToList();
                        }
                    }

                    // Пустая деталь — частое состояние, а не ошибка: осмотр отвечает сразу, не запрашивая
                    // ни тела, ни топологию.
                    if (empty)
                    {
                        // The empty-model answer has no box, mass or topology and reports Imported
                        // as false, but the features, variables, errors, assembly lists and
                        // embodiments read above are kept as they are.
                        return new ModelDescription
                        {
                            Name = name, PartName = partName, PartMarking = partMarking, IsEmpty = true, DocumentPath = documentPath,
                            DocumentIdentityRead = documentIdentityRead,
                            ComponentIndex = component,
                            Bodies = Array.Empty<BodyInfo>(), FaceTypes = Array.Empty<string>(), EdgeTypes = Array.Empty<string>(),
                            Features = features,
                            Imported = false,
                            Variables = variables, UnusedVariables = unusedVariables,
                            DocumentTypeName = docTypeText, Errors = errors,
                            Components = components,
                            Mates = mates,
                            IsAssembly = isAssembly,
                            Embodiments = embodiments,
                            EmbodimentCount = embodimentCount,
                            CurrentEmbodiment = currentEmbodiment,
                            NeedsRebuild = needsRebuild,
                        };
                    }

                    // Тела нужны и разделу дерева: по их числу опознаётся импортированная модель.
                    var bodies = (sections.HasFlag(InspectionText.ModelSections.Bodies) || sections.HasFlag(InspectionText.ModelSections.Tree))
                        ? ReadBodies(part)
                        : Array.Empty<BodyInfo>();

                    // Типы граней и рёбер — объёмный раздел, только по запросу.
                    IReadOnlyList<string> faceTypes = Array.Empty<string>();
                    IReadOnlyList<string> edgeTypes = Array.Empty<string>();
                    // Topology reads the type of every face and edge of the part, so it is read
                    // only when the Topology flag is set.
                    if (sections.HasFlag(InspectionText.ModelSections.Topology))
                    {
                        (faceTypes, edgeTypes) = ReadTopology(part);
                    }

                    // Box and mass are attached only when their flags are set, and the mass is
                    // computed here only then. Imported is judged from the feature list and body
                    // count, both of which are empty when neither Tree nor Bodies was requested.
                    return new ModelDescription
                    {
                        Name = name,
                        DocumentPath = documentPath, DocumentIdentityRead = documentIdentityRead,
                        PartName = partName,
                        PartMarking = partMarking,
                        IsEmpty = false,
                        ComponentIndex = component,
                        Box = sections.HasFlag(InspectionText.ModelSections.Box) ? box : null,
                        Mass = sections.HasFlag(InspectionText.ModelSections.Mass) ? ReadMass(part) : null,
                        Bodies = bodies,
                        FaceTypes = faceTypes,
                        EdgeTypes = edgeTypes,
                        Features = features,
                        Imported = InspectionText.IsImported(features, bodies.Count),
                        Variables = variables,
                        UnusedVariables = unusedVariables,
                        Errors = errors,
                        Components = components,
                        Mates = mates,
                        IsAssembly = isAssembly,
                        DocumentTypeName = docTypeText,
                        Embodiments = embodiments,
                        EmbodimentCount = embodimentCount,
                        CurrentEmbodiment = currentEmbodiment,
                        NeedsRebuild = needsRebuild,
                    };
                }
                finally
                {
                    // The document is released in the inner finally, before the part in the outer
                    // one, on normal return, early return and exceptions alike.
                    Release(doc);
                }
            }

            finally
            {
                Release(part);
            }
        }, ct);
    }

    /// <summary>
    /// Имя и путь активного документа; при пустом имени — заголовок его окна.
    /// Только чтение, без смены активного документа.
    /// </summary>
    private static (string Name, string Path, bool PathRead) ReadDocumentIdentity(IKompasDocument doc)
    {
        // A null document gives an empty name and path with PathRead false.
        if (doc is null)
        {
            return ("", "", false);
        }

        string? path = null;
        try
        {
            // A null PathName becomes an empty string, which still counts as read; only an
            // exception leaves path null and so PathRead false.
            path = (doc.PathName ?? "").Trim();
        }
        catch
        {
            // IKompasDocument.PathName вернул COMException — путь неизвестен
        }

        // The document name is tried first; when it is blank after trimming, the caption of one of
        // the document's windows is used instead.
        var captions = SafeStr(() => doc.Name).Trim();
        if (captions.Length == 0)
        {
            captions = ReadFrameCaption(doc);
        }

        return (captions, path ?? "", path != null);
    }

    /// <returns>
    /// Заголовок окна документа или пустая строка.
    /// </returns>
    private static string ReadFrameCaption(IKompasDocument doc)
    {
        // The frame collection is kept outside the try so the finally can release it on every
        // exit, including the early empty returns.
        object? framesRaw = null;
        try
        {
            framesRaw = doc.DocumentFrames;
            // A result that is not a frame collection, or a collection with no frames, means there
            // is no caption to read.
            if (framesRaw is not IDocumentFrames frames || frames.Count <= 0)
            {
                return "";
            }

            // Enumeration comes first; FirstCaption releases every frame it touches, so nothing
            // from this pass needs releasing here.
            var active = FirstCaption(frames, item => (item as IDocumentFrame)?.Caption);
            if (active.Length > 0)
            {
                return active;
            }

            // Перечисление не дало заголовка — пробуем фреймы по индексам 0 и 1.
            foreach (var probe in new[] { 0, 1 })
            {
                // Each probed item is released in its own finally, whether it was a frame, had an
                // empty caption or the indexer threw.
                object? item = null;
                try
                {
                    // Index 1 is probed even when index 0 yielded a frame with a blank caption; an
                    // indexer failure is caught below and the next probe is tried.
                    item = frames[probe];
                    if (item is IDocumentFrame frame)
                    {
                        var caption = (frame.Caption ?? "").Trim();
                        if (caption.Length > 0)
                        {
                            return caption;
                        }
                    }
                }
                catch
                {
                    // этот probe не вернул фрейм или его захват дал COMException
                }
                finally
                {
                    Release(item);
                }
            }

            return "";
        }
        catch
        {
            // Any other failure, including reading Count, ends in an empty caption rather than an
            // exception.
            return "";
        }
        finally
        {
            Release(framesRaw);
        }
    }

    /// <summary>
    /// Первый непустой заголовок из <paramref name="frames"/> (текст берёт <paramref name="caption"/>)
    /// или пустая строка. Каждый элемент освобождается ровно один раз; <c>null</c>-элементы пропускаются.
    /// </summary>
    public static string FirstCaption(System.Collections.IEnumerable frames, Func<object, string> caption)
    {
        // These two argument checks are the only exceptions this method lets escape; every failure
        // after them yields an empty string.
        ArgumentNullException.ThrowIfNull(frames);
        ArgumentNullException.ThrowIfNull(caption);
        System.Collections.IEnumerator? enumerator = null;
        try
        {
            // The enumerator is held so the finally can release it after a return from inside the
            // loop.
            enumerator = frames.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // Each element is released in the finally of its own iteration, which also runs
                // when the loop returns the caption or skips a null.
                var frame = enumerator.Current;
                try
                {
                    if (frame is null)
                    {
                        continue;
                    }

                    // Trimming makes a whitespace-only caption count as empty, so the scan moves
                    // on to the next frame.
                    var text = SafeStr(() => caption(frame)).Trim();
                    if (text.Length > 0)
                    {
                        return text;
                    }
                }
                finally
                {
                    Release(frame);
                }
            }
            return "";
        }
        catch
        {
            // An exception from GetEnumerator or MoveNext ends the scan with an empty string.
            return "";
        }
        finally
        {
            Release(enumerator);
        }
    }

    // Исполнения детали или компонента сборки: полный каталог либо только число и имя текущего.
    private static (IReadOnlyList<EmbodimentInfo> All, int Count, string Current) ReadEmbodiments(
        IKompasDocument3D doc3d, bool full, int? component = null)
    {
        // Without a top part there is neither a catalogue nor a current embodiment, so the empty
        // triple is returned.
        var top = SafeObj(() => doc3d.TopPart);
        if (top is null)
        {
            return (Array.Empty<EmbodimentInfo>(), 0, "");
        }

        object? parts = null;
        object? componentRaw = null;
        try
        {
            // The root part is the source unless a component index is given; then the component's
            // own Part7 replaces it.
            object source = top;
            // Компонент сборки — его менеджер исполнений и имя текущего исполнения собственные.
            if (component is { } index)
            {
                parts = SafeObj(() => top.Parts);
                // An index outside [0; Count) returns the empty triple instead of throwing, so a
                // bad index in a passport only empties this section.
                if (parts is not IParts7 collection || index < 0 || index >= collection.Count)
                {
                    // Без компонента по индексу "текущее исполнение" читалось бы корневой детали.
                    return (Array.Empty<EmbodimentInfo>(), 0, "");
                }

                // The component object is kept in componentRaw for the finally; the root part
                // stays referenced through top.
                componentRaw = SafeObj(() => collection.Part[index]);
                if (componentRaw is not IPart7 part)
                {
                    return (Array.Empty<EmbodimentInfo>(), 0, "");
                }

                source = part;
            }

            // A source that does not expose IEmbodimentsManager has no embodiments to report.
            if (source is not IEmbodimentsManager manager)
            {
                return (Array.Empty<EmbodimentInfo>(), 0, "");
            }

            if (full)
            {
                // In full mode the count is the catalogue size and the current name is the address
                // EmbodimentTarget builds for the entry marked IsCurrent; with no such entry it is
                // empty.
                var all = EmbodimentService.ReadAll(manager);
                var current = all.FirstOrDefault(embodiment => embodiment.IsCurrent);
                return (all, all.Count, current is null ? "" : EmbodimentTarget.Address(current));
            }

            int count;
            try
            {
                // Outside full mode only the count and current name are read, which avoids
                // building the catalogue; an unreadable count becomes 0.
                count = manager.EmbodimentCount;
            }
            catch
            {
                count = 0;
            }

            // The marking combines name and user text; it is used as the current name unless the
            // current embodiment is a variant with its own name.
            var embodimentName = SafeStr(() => manager.GetCurrentEmbodimentMarking(
                ksVariantMarkingTypeEnum.ksVariantMarkingNameAndUser, false));

            // Для исполнения-варианта имя — его VariantName, если оно задано.
            var currentComObject = SafeObj(() => manager.CurrentEmbodiment);
            if (currentComObject is not null)
            {
                try
                {
                    var current = currentComObject as IEmbodiment;
                    // The variant check and the name read both go through the Safe helpers, and an
                    // empty VariantName keeps the marking read above.
                    if (SafeBool(() => current?.IsVariant == true))
                    {
                        var variantName = SafeStr(() => current?.VariantName);
                        if (!string.IsNullOrEmpty(variantName))
                        {
                            embodimentName = variantName;
                        }
                    }
                }
                finally
                {
                    // The current embodiment object is released right after use, separately from
                    // the objects released in the outer finally.
                    Release(currentComObject);
                }
            }

            return (Array.Empty<EmbodimentInfo>(), count, embodimentName);
        }
        finally
        {
            // Release runs in reverse order of acquisition: component, then parts collection, then
            // top part.
            Release(componentRaw);
            Release(parts);
            Release(top);
        }
    }

    /// <summary>
    /// Требует ли модель перестроения — по ошибкам дерева.
    /// </summary>
    private static bool ReadNeedsRebuild(IReadOnlyList<OperationError> errors) =>
        errors.Any(e => e.NeedsRebuild);

    /// <summary>
    /// Имена служебных переменных детали или компонента — тех, у которых задана <c>ParameterNote</c>.
    /// Раздел <c>variables</c> их не показывает.
    /// </summary>
    private static HashSet<string> ServiceVariableNames(IKompasDocument3D? doc3d, int? component)
    {
        // Names are compared ordinally, so the filter applied in the passport is case-sensitive.
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (doc3d is null)
        {
            // Without a 3D document or a top part no variable is treated as a service one, so
            // nothing is filtered out.
            return result;
        }

        var top = SafeObj(() => doc3d.TopPart);
        if (top is null)
        {
            return result;
        }

        object? parts = null;
        object? componentRaw = null;
        try
        {
            object owner = top;
            // The component is resolved the same way as for embodiments: an out-of-range index or
            // an object that is not IPart7 gives an empty set.
            if (component is { } index)
            {
                parts = SafeObj(() => top.Parts);
                if (parts is not IParts7 collection || index < 0 || index >= collection.Count)
                {
                    return result;
                }

                componentRaw = SafeObj(() => collection.Part[index]);
                if (componentRaw is not IPart7 part)
                {
                    return result;
                }

                owner = part;
            }

            // Variables are read through IFeature7; an owner without that interface yields no
            // service names.
            if (owner is not IFeature7 feature)
            {
                return result;
            }

            // Only an object[] result is walked; any other shape leaves the set empty.
            var variablesRaw = SafeObj(() => feature.get_Variables(false, false));
            try
            {
                if (variablesRaw is not object[] items)
                {
                    return result;
                }

                foreach (var item in items)
                {
                    // Every item is released in its own finally, including those skipped for being
                    // of another type or having no note.
                    try
                    {
                        if (item is not IVariable7 variable)
                        {
                            continue;
                        }

                        // A variable counts as a service variable only when its ParameterNote is
                        // non-empty.
                        if (SafeStr(() => variable.ParameterNote).Length == 0)
                        {
                            continue;
                        }

                        // A service variable whose name reads as empty is not added, since no
                        // listed variable could match it.
                        var variableName = SafeStr(() => variable.Name);
                        if (variableName.Length > 0)
                        {
                            result.Add(variableName);
                        }
                    }
                    finally
                    {
                        Release(item);
                    }
                }

                return result;
            }
            finally
            {
                Release(variablesRaw);
            }
        }
        finally
        {
            Release(componentRaw);
            Release(parts);
            Release(top);
        }
    }

    /// <summary>Дерево операций верхнего компонента активного документа.</summary>
    public Task<IReadOnlyList<FeatureInfo>> ListFeaturesAsync(CancellationToken ct = default)
    {
        // The list methods below take the top part through the API5 active document and run no
        // document-identity check, unlike the passport.
        return _dispatcher.InvokeAsync(() =>
        {
            // GetTopPart throws when there is no active 3D document; the returned part is released
            // here after reading.
            var part = GetTopPart();
            try
            {
                return ReadFeatures(part);
            }
            finally
            {
                Release(part);
            }
        }, ct);
    }

    /// <summary>Тела верхнего компонента активного документа.</summary>
    public Task<IReadOnlyList<BodyInfo>> ListBodiesAsync(CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
        {
            var part = GetTopPart();
            try
            {
                return ReadBodies(part);
            }
            finally
            {
                Release(part);
            }
        }, ct);
    }

    /// <summary>Переменные верхнего компонента активного документа.</summary>
    public Task<IReadOnlyList<VariableInfo>> ListVariablesAsync(CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
        {
            var part = GetTopPart();
            try
            {
                return ReadVariables(part);
            }
            finally
            {
                Release(part);
            }
        }, ct);
    }

    /// <summary>Переменные верхнего компонента вместе с именами неиспользуемых.</summary>
    public Task<(IReadOnlyList<VariableInfo> Variables, IReadOnlyList<string> Unused)> ListVariablesWithUsageAsync(CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
        {
            var part = GetTopPart();
            try
            {
                return ReadVariablesWithUsage(part);
            }
            finally
            {
                Release(part);
            }
        }, ct);
    }

    /// <summary>
    /// Returns the variable list together with the names FindUnused reports, reading the
    /// sub-feature tree only when there is at least one variable.
    /// </summary>
    private static (IReadOnlyList<VariableInfo> Variables, IReadOnlyList<string> Unused) ReadVariablesWithUsage(ksPart part)
    {
        var variables = ReadVariables(part);
        if (variables.Count == 0)
        {
            // With no variables there can be no unused ones, so the feature tree is not read.
            return (variables, Array.Empty<string>());
        }

        // The part's feature owns the sub-feature collection passed to FindUnused; both are
        // released here after the search, the collection first.
        var feature = part.GetFeature() as ksFeature;
        try
        {
            // Without a sub-feature collection the usage cannot be checked, and the variables come
            // back with no unused names.
            if (feature?.SubFeatureCollection(true, false) is not ksFeatureCollection subFeatures)
            {
                return (variables, Array.Empty<string>());
            }

            try
            {
                return (variables, Modeling.FeatureParameterService.FindUnused(feature, subFeatures));
            }
            finally
            {
                Release(subFeatures);
            }
        }
        finally
        {
            Release(feature);
        }
    }

    /// <summary>Грань по индексу: тип, площадь, нормаль, точки, радиус и ось, число рёбер.</summary>
    public Task<FaceDetail> DescribeFaceAsync(int index, int? component = null, CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
        {
            // The part comes from PartLocator, so the index counts faces of the chosen component,
            // or of the top part when no component is given.
            var part = PartLocator.Get(_session, component);
            ksEntityCollection? faces = null;
            ksFaceDefinition? def = null;
            try
            {
                faces = Faces(part);
                // FaceAt throws for a missing collection or an index outside [0; count), before
                // any geometry is read.
                def = FaceAt(faces, index);
                // An area that cannot be read, is not finite or is negative is reported as null
                // rather than a number; for example an area of -1 becomes null.
                var area = SafeOptional(() => def.GetArea(MixMm));
                if (area is { } areaValue && (!double.IsFinite(areaValue) || areaValue < 0))
                {
                    area = null;
                }

                int? edgeCount = null;
                object? edgesRaw = null;
                try
                {
                    // The edge collection is released in its finally whether or not it was a
                    // ksEdgeCollection.
                    edgesRaw = def.EdgeCollection();
                    if (edgesRaw is ksEdgeCollection edges)
                    {
                        edgeCount = edges.GetCount();
                    }
                }
                catch
                {
                    // число рёбер недоступно — остаётся пустым
                }
                finally
                {
                    Release(edgesRaw);
                }

                // The lifted comparison is false for null, so only a negative count read from the
                // collection is turned into null.
                if (edgeCount < 0)
                {
                    edgeCount = null;
                }

                double? radius = null;
                try
                {
                    // The radius comes from the cylinder parameters when the face is a cylinder
                    // and they read; otherwise from the sampled geometry below.
                    if (def.IsCylinder() && def.GetCylinderParam(out _, out var cylinderRadius))
                    {
                        radius = cylinderRadius;
                    }
                }
                catch
                {
                    // параметры цилиндра недоступны — радиус берётся из геометрии
                }

                // FaceGeometry supplies the normal, centre, point on face and axis; its radius is
                // used only when the cylinder path gave none.
                var sample = FaceGeometry.Read(def);
                radius ??= sample.Radius;

                return new FaceDetail
                {
                    Index = index,
                    Type = GeomClassifiers.FaceType(def),
                    Area = area,
                    Normal = sample.Normal,
                    Center = sample.Center,
                    PointOnFace = sample.PointOnFace,
                    Radius = radius,
                    Axis = sample.Axis,
                    EdgeCount = edgeCount,
                };
            }
            finally
            {
                // The definition, collection and part are released in reverse order of
                // acquisition, also when FaceAt or a read throws.
                Release(def);
                Release(faces);
                Release(part);
            }
        }, ct);
    }

    /// <summary>Точка на грани верхнего компонента в середине её параметрической области.</summary>
    public Task<(double X, double Y, double Z)> FaceCenterPointAsync(int index, CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
        {
            // Only the top part is used here; the method takes no component index.
            var part = PartLocator.TopPart(_session);
            try
            {
                // One index goes through the same path as a batch, so an out-of-range index throws
                // from FaceAt and a face without a surface point throws from FaceMidPoint.
                var point = FaceCenterPoints(part, [index])[0];
                return (point.X, point.Y, point.Z);
            }
            finally
            {
                Release(part);
            }
        }, ct);
    }

    /// <summary>
    /// Maps each index to the point at the middle of its face's parametric domain, in the part's
    /// coordinates, keeping the order of the indices.
    /// </summary>
    internal static IReadOnlyList<Modeling.Point3d> FaceCenterPoints(ksPart part, IReadOnlyList<int> indices) =>
        ReadFaces(part, indices, (face, index) =>
        {
            var (x, y, z) = FaceMidPoint(face, index);
            return new Modeling.Point3d(x, y, z);
        });

    /// <summary>Читает грани по индексам: <paramref name="read"/> получает грань и её индекс.</summary>
    private static IReadOnlyList<T> ReadFaces<T>(ksPart part, IReadOnlyList<int> indices, Func<ksFaceDefinition, int, T> read)
    {
        // A null or empty index list is rejected before any COM object is taken.
        ArgumentNullException.ThrowIfNull(indices);
        if (indices.Count == 0)
        {
            throw new ArgumentException("Не задан ни один индекс грани.", nameof(indices));
        }

        // One face collection serves all indices; each face definition is released right after its
        // read, so a repeated index is simply read again.
        var faces = Faces(part);
        try
        {
            var result = new List<T>(indices.Count);
            foreach (var index in indices)
            {
                var face = FaceAt(faces, index);
                try
                {
                    // An exception from read stops the batch; the face and the collection are
                    // still released by the finally blocks.
                    result.Add(read(face, index));
                }
                finally
                {
                    Release(face);
                }
            }

            return result;
        }
        finally
        {
            Release(faces);
        }
    }

    /// <summary>До <paramref name="perBody"/> точек на гранях каждого тела; тела без точек пропускаются.</summary>
    internal static IReadOnlyList<IReadOnlyList<Modeling.Point3d>> BodyFacePoints(ksPart part, int perBody = 12)
    {
        // No body collection gives an empty list; otherwise bodies and faces are walked in
        // collection order.
        if (part.BodyCollection() is not ksBodyCollection bodyCollection)
        {
            return Array.Empty<IReadOnlyList<Modeling.Point3d>>();
        }

        try
        {
            var count = bodyCollection.GetCount();
            var result = new List<IReadOnlyList<Modeling.Point3d>>(count);
            for (var i = 0; i < count; i++)
            {
                if (bodyCollection.GetByIndex(i) is not ksBody body)
                {
                    continue;
                }

                try
                {
                    if (body.FaceCollection() is not ksFaceCollection faceCollection)
                    {
                        continue;
                    }

                    try
                    {
                        var faceCount = faceCollection.GetCount();
                        var points = new List<Modeling.Point3d>(Math.Min(faceCount, perBody));
                        // The loop stops once perBody points are collected; faces yielding no
                        // point do not count. With perBody 12 and a body of 30 faces, the points
                        // come from the first faces that give one, at most 12.
                        for (var j = 0; j < faceCount && points.Count < perBody; j++)
                        {
                            if (faceCollection.GetByIndex(j) is not ksFaceDefinition face)
                            {
                                continue;
                            }

                            try
                            {
                                var sample = FaceGeometry.Read(face);
                                // PointOnFace is preferred and Center is the fallback; a face with
                                // neither contributes nothing.
                                if ((sample.PointOnFace ?? sample.Center) is { } point)
                                {
                                    points.Add(new Modeling.Point3d(point.Item1, point.Item2, point.Item3));
                                }
                            }
                            finally
                            {
                                Release(face);
                            }
                        }

                        // Bodies with no points are left out, so a position in the result need not
                        // equal the body's index in the collection.
                        if (points.Count > 0)
                        {
                            result.Add(points);
                        }
                    }
                    finally
                    {
                        Release(faceCollection);
                    }
                }
                finally
                {
                    Release(body);
                }
            }

            return result;
        }
        finally
        {
            Release(bodyCollection);
        }
    }

    /// <summary>
    /// Unlike FaceNormal, this throws when the surface or the point is unavailable; BodyFaceByIndex
    /// catches that exception to try the next face.
    /// </summary>
    private static (double X, double Y, double Z) FaceMidPoint(ksFaceDefinition def, int index)
    {
        if (def.GetSurface() is not ksSurface surface)
        {
            throw new InvalidOperationException($"Не удалось получить поверхность грани[{index}].");
        }

        try
        {
            // The parameter midpoint is taken on each axis: for U in [0; 10] and V in [2; 6] the
            // point is evaluated at (5; 4). For a trimmed face this point lies on the surface but
            // need not lie inside the face.
            var paramU = (surface.GetParamUMin() + surface.GetParamUMax()) / 2.0;
            var paramV = (surface.GetParamVMin() + surface.GetParamVMax()) / 2.0;
            if (!surface.GetPoint(paramU, paramV, out var x, out var y, out var z))
            {
                throw new InvalidOperationException($"GetPoint для грани[{index}] вернул FALSE.");
            }

            return (x, y, z);
        }
        finally
        {
            Release(surface);
        }
    }

    /// <summary>Ребро по индексу: тип, длина, смежные грани, концы; для окружности и дуги — радиус, центр и ось.</summary>
    public Task<EdgeDetail> DescribeEdgeAsync(int index, int? component = null, CancellationToken ct = default)
    {
        return _dispatcher.InvokeAsync(() =>
        {
            // Like faces, edges are indexed within the located part's edge collection.
            var part = PartLocator.Get(_session, component);
            ksEntityCollection? edges = null;
            ksEdgeDefinition? def = null;
            try
            {
                edges = Edges(part);
                def = EdgeAt(edges, index);
                // Length follows the same rule as face area: unreadable, non-finite or negative
                // gives null.
                var length = SafeOptional(() => def.GetLength(MixMm));
                if (length is { } lengthValue && (!double.IsFinite(lengthValue) || lengthValue < 0))
                {
                    length = null;
                }

                var type = GeomClassifiers.EdgeType(def);
                // Radius, centre and axis are read only for edges the classifier calls "circle" or
                // "arc"; other types leave all three null.
                var circular = type is "circle" or "arc" ? ReadCircular(def, type) : null;

                // Each adjacent face and each end is read on its own and becomes null on failure,
                // so a closed edge still returns its type and length.
                return new EdgeDetail
                {
                    Index = index,
                    Type = type,
                    Length = length,
                    AdjacentFace1 = AdjacentFaceType(def, true),
                    AdjacentFace2 = AdjacentFaceType(def, false),
                    Start = Vertex(def, true),
                    End = Vertex(def, false),
                    Radius = circular?.Radius,
                    Center = circular?.Center,
                    Axis = circular?.Axis,
                };
            }
            finally
            {
                // Released in reverse order of acquisition, also when EdgeAt or a read throws.
                Release(def);
                Release(edges);
                Release(part);
            }
        }, ct);
    }

    /// <summary>Радиус, центр и единичная ось окружности или дуги; <c>null</c>, если кривая не читается.</summary>
    private static (double Radius, (double X, double Y, double Z) Center, (double X, double Y, double Z) Axis)? ReadCircular(
        ksEdgeDefinition def, string type)
    {
        // Curve, parameter and placement objects are released in the finally in reverse order,
        // including on the null returns.
        object? curveRaw = null;
        object? paramRaw = null;
        object? placementRaw = null;
        try
        {
            curveRaw = def.GetCurve3D();
            if (curveRaw is not ksCurve3D curve)
            {
                return null;
            }

            // The parameter type has to agree with the classifier's type: an "arc" edge whose
            // curve parameter is a circle parameter gives null.
            paramRaw = curve.GetCurveParam();
            double radius;
            switch (paramRaw)
            {
                case ksCircle3dParam circle when type == "circle":
                    radius = circle.radius;
                    placementRaw = circle.GetPlacement();
                    break;
                case ksArc3dParam arc when type == "arc":
                    radius = arc.radius;
                    placementRaw = arc.GetPlacement();
                    break;
                default:
                    return null;
            }

            // The placement's origin is taken as the centre and its OZ vector as the axis; a
            // failure of either read gives null.
            if (placementRaw is not ksPlacement placement
                || !placement.GetOrigin(out var ox, out var oy, out var oz)
                || !placement.GetVector((short)Obj3dType.o3d_axisOZ, out var ax, out var ay, out var az))
            {
                return null;
            }

            // The axis is normalised to unit length: a vector (0, 0, 2) has norm 2 and becomes (0,
            // 0, 1).
            var norm = Math.Sqrt(ax * ax + ay * ay + az * az);
            // A non-finite or non-positive radius, or an axis shorter than 1e-9, gives null
            // instead of a division by a near-zero norm.
            if (!double.IsFinite(radius) || radius <= 0 || !double.IsFinite(norm) || norm <= 1e-9)
            {
                return null;
            }

            return (radius, (ox, oy, oz), (ax / norm, ay / norm, az / norm));
        }
        catch (COMException)
        {
            return null;
        }
        finally
        {
            Release(placementRaw);
            Release(paramRaw);
            Release(curveRaw);
        }
    }

    /// <summary>
    /// Either adjacent face is classified with the same classifier as faces themselves; any
    /// failure, or no face, gives null.
    /// </summary>
    private static string? AdjacentFaceType(ksEdgeDefinition def, bool first)
    {
        object? faceRaw = null;
        try
        {
            faceRaw = def.GetAdjacentFace(first);
            return faceRaw is ksFaceDefinition face ? GeomClassifiers.FaceType(face) : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            Release(faceRaw);
        }
    }

    /// <summary>Измерение между двумя объектами модели.</summary>
    public Task<MeasureResult> MeasureAsync(MeasureTarget t1, MeasureTarget t2, CancellationToken ct = default)
    {
        // The pair is validated on the calling thread before dispatch, so an unmeasurable pair
        // fails without entering the dispatcher.
        MeasureTarget.EnsureMeasurable(t1, t2);
        // RequiresApi7 decides which of the two measuring paths runs inside the dispatched call.
        return _dispatcher.InvokeAsync(
            () => MeasureTarget.RequiresApi7(t1, t2) ? MeasureViaApi7(t1, t2) : MeasureViaApi5(t1, t2), ct);
    }

    /// <summary>
    /// Keeps only positive finite values: 2.5 stays 2.5, while 0, -1, NaN and infinity become null.
    /// </summary>
    private static double? Normal(double n) => n > 0 && double.IsFinite(n) ? n : null;

    /// <summary>Одна точка с колбэка <c>ksMassInertiaParam.GetAxisX/Y/Z</c>: три координаты, <c>true</c> — вычислена.</summary>
    private delegate bool PointGetter(out double x, out double y, out double z);

    /// <summary>
    /// A false return from the getter or any exception gives null, so one unreadable axis leaves
    /// the rest of the inertia data intact.
    /// </summary>
    private static (double X, double Y, double Z)? ReadPoint(PointGetter get)
    {
        try
        {
            return get(out var px, out var py, out var pz) ? (px, py, pz) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Releasing from the end undoes the list in reverse order of addition, so an entity goes
    /// before the collection it came from.
    /// </summary>
    private static void ReleaseAll(List<object> com)
    {
        for (var i = com.Count - 1; i >= 0; i--)
        {
            Release(com[i]);
        }
    }

    /// <summary>
    /// The datum, collection and entity are added to com as soon as they are held, so the caller
    /// can release them with ReleaseAll whether resolution succeeds or throws.
    /// </summary>
    private static object ResolveApi5(ksPart part, MeasureTarget t, List<object> com)
    {
        if (t.IsDatum)
        {
            // Datums come from the part's default entities, with the kind mapped through
            // MateDatums; a null or non-ksEntity result throws with the reason in the message.
            var datum = part.GetDefaultEntity((short)DatumObj3dType(t.Kind));
            com.Add(datum);
            if (datum is not ksEntity datumEntity)
            {
                throw new InvalidOperationException("КОМПАС не отдал вспомогательный объект " + t.Describe() + " "
                    + (datum is null ? "(GetDefaultEntity вернул null)." : "(GetDefaultEntity вернул не ksEntity)."));
            }

            return datumEntity;
        }

        // Only face, edge and vertex are addressable here; any other kind throws
        // ArgumentException.
        var type = t.Kind switch
        {
            "face" => Obj3dType.o3d_face,
            "edge" => Obj3dType.o3d_edge,
            "vertex" => Obj3dType.o3d_vertex,
            _ => throw new ArgumentException($"Измеритель API5 не работает с объектом '{t.Kind}'."),
        };

        var collection = part.EntityCollection((short)type) as ksEntityCollection
            ?? throw new InvalidOperationException($"Не удалось получить коллекцию {t.Kind}.");
        com.Add(collection);

        // The index is checked after the collection is taken, so the collection is already in com
        // when this throws.
        if (t.Index is not { } index)
        {
            throw new ArgumentException($"{t.Kind} выбирается только индексом.");
        }

        var count = collection.GetCount();
        // For a collection of 6 entities, index 6 throws with the range [0; 5] in the message.
        if (index >= count)
        {
            throw new ArgumentOutOfRangeException(nameof(t),
                $"Индекс {t.Kind} вне диапазона [0; {count - 1}]. Сверьтесь с list_{t.Kind}s.");
        }

        var entity = collection.GetByIndex(index) as ksEntity
            ?? throw new InvalidOperationException("Объект " + t.Describe() + " не приводится к ksEntity.");
        com.Add(entity);
        return entity;
    }

    /// <summary>
    /// Resolves one target to an API7 object; the objects it holds on to are added to com for the
    /// caller to release, and componentPart, when given, narrows datums and faces to that
    /// component.
    /// </summary>
    private static IKompasAPIObject ResolveApi7(KompasObject kompas, IPart7 part7, ksPart part5, MeasureTarget t,
        List<object> com, Part7? componentPart)
    {
        if (t.IsDatum)
        {
            // Datums belong to the component when one is given, otherwise to the part itself.
            IPart7 owner = componentPart ?? part7;
            var datum = SafeObj(() => owner.DefaultObject[DatumKsObj3dType(t.Kind)])
                ?? throw new InvalidOperationException("КОМПАС не отдал вспомогательный объект " + t.Describe() + " (DefaultObject вернул null).");
            com.Add(datum);
            return datum;
        }

        // A body of the top part given by index, with no point, is first converted directly; if
        // that yields nothing, it is found through one of its faces below.
        if (t.IsBody && t.Point is null && componentPart is null)
        {
            var transferred = BodyByTransfer(kompas, part5, t.Index.Value, com);
            if (transferred is not null)
            {
                return transferred;
            }
        }

        IFace face;
        // A point is searched with owner reference 0, so the first face at that point is accepted
        // whatever component it belongs to.
        if (t.Point is { } point)
        {
            face = FindFaceAt(part7, point.Item1, point.Item2, point.Item3, 0)
                ?? throw new InvalidOperationException(
                    Inv($"В точке ({point.Item1:G}, {point.Item2:G}, {point.Item3:G}) не найдена грань.")
                    + " Точка должна лежать ВНУТРИ грани, а не на её кромке: координата, взятая с края габарита (границы глифов, угла блока), попадает на ребро и отбрасывается — отступите от края хотя бы на десятую долю мм. Надёжнее вовсе не угадывать точку: возьмите грань по индексу из list_faces.");
        }
        else if (!t.IsBody)
        {
            // A face index is turned into a point on that face and the face is found again at that
            // point.
            face = FaceByIndex(part7, part5, t.Index.Value, componentPart);
        }
        else
        {
            face = BodyFaceByIndex(part7, part5, t.Index.Value, com, componentPart, t.ComponentIndex);
        }

        // The face is added to com only once it is found; for a body target it stays there while
        // the body taken from it is returned.
        com.Add(face);
        if (!t.IsBody)
        {
            return face;
        }

        // A body target is reached through its face's Body property.
        IKompasAPIObject body = face.Body
            ?? throw new InvalidOperationException("Не удалось получить тело для " + t.Describe() + " (IFace.Body вернул null).");
        com.Add(body);
        return body;
    }

    /// <summary>
    /// Gives an extra hint only for datum targets; for any other target the text is empty.
    /// </summary>
    private static string DatumFallback(MeasureTarget t)
    {
        if (!t.IsDatum)
        {
            return "";
        }

        return " Тот же замер до тела уходит в измеритель API7: замените второй объект на kind=body (индекс из describe_model(sections=bodies)).";
    }

    /// <summary>
    /// Kinds that MateDatums does not parse are rejected with ArgumentException.
    /// </summary>
    private static Obj3dType DatumObj3dType(string kind)
    {
        if (!Assemblies.MateDatums.TryParse(kind, out var datum))
        {
            throw new ArgumentException("'" + kind + "' — не вспомогательный объект системы координат.");
        }

        return Assemblies.MateDatums.ToObj3dType(datum);
    }

    /// <summary>
    /// The cast keeps the numeric value, so it relies on Obj3dType and ksObj3dTypeEnum sharing
    /// values for the datum kinds.
    /// </summary>
    private static ksObj3dTypeEnum DatumKsObj3dType(string kind) => (ksObj3dTypeEnum)DatumObj3dType(kind);

    private static IFace FaceByIndex(IPart7 part7, ksPart part5, int index, Part7? componentPart)
    {
        // FaceAddressPoints gives a point on the indexed face and its area, both in the part's own
        // coordinates.
        var address = FaceAddressPoints(part5, [index])[0];
        // For a component the point is moved into assembly coordinates before the search; for the
        // top part it is used as is.
        var (x, y, z) = ToWorld(part7, componentPart, address.X, address.Y, address.Z);
        // An owner reference of 0 disables the owner check, so it is used only for the top part.
        // The first face at the point may be another body's face lying on this one; a face of
        // another area is not the indexed face and is refused, as in BodyFaceByIndex.
        var face = FindFaceAt(part7, x, y, z, OwnerRef(componentPart));
        // A hit whose area does not match the indexed face is released and treated as not found,
        // which leads to the exception below.
        if (face is { } hit && !address.AreaMatches(SafeNum(() => hit.GetArea(ksLengthUnitsEnum.ksLUnMM))))
        {
            Release(face);
            face = null;
        }

        // The message differs for the top part and a component, pointing at another body or
        // another component covering the face.
        return face
            ?? throw new InvalidOperationException(
                Inv($"Грань[{index}] не нашлась по своей же точке ({x:G}, {y:G}, {z:G})")
                + (componentPart is null
                    ? " — возможно, она скрыта другим телом."
                    : " среди граней своего компонента — возможно, она закрыта другим компонентом сборки."));
    }

    /// <summary>
    /// Tries to obtain the API7 body directly from the API5 body; every step that fails returns
    /// null so the caller falls back to the face route.
    /// </summary>
    private static IKompasAPIObject? BodyByTransfer(KompasObject kompas, ksPart part5, int index, List<object> com)
    {
        var collectionRaw = part5.BodyCollection();
        // The collection is added to com even when it is not a ksBodyCollection, so the caller
        // releases whatever was returned.
        com.Add(collectionRaw);
        if (collectionRaw is not ksBodyCollection bodies)
        {
            return null;
        }

        // An index outside [0; count) returns null here; the face route then checks the index
        // again with its own message.
        if (index < 0 || index >= bodies.GetCount())
        {
            return null;
        }

        var bodyRaw = bodies.GetByIndex(index);
        com.Add(bodyRaw);
        if (bodyRaw is not ksBody body)
        {
            return null;
        }

        object transferred;
        try
        {
            // A failing transfer is swallowed and yields null.
            transferred = kompas.TransferInterface(body, 2, 0);
        }
        catch (Exception)
        {
            return null;
        }

        // Only an IBody7 result is kept and owned by com; any other result is released here, since
        // it is not returned.
        if (transferred is IBody7 body7)
        {
            com.Add(body7);
            return body7;
        }

        Release(transferred);
        return null;
    }

    /// <summary>
    /// Finds the API7 face of a body by trying the body's faces in order until one is found again
    /// at its own midpoint with the same area.
    /// </summary>
    private static IFace BodyFaceByIndex(IPart7 part7, ksPart part5, int index, List<object> com, Part7? componentPart,
        int? componentIndex = null)
    {
        if (part5.BodyCollection() is not ksBodyCollection bodies)
        {
            throw new InvalidOperationException("Не удалось получить коллекцию тел.");
        }

        com.Add(bodies);
        var count = bodies.GetCount();
        // Indices are counted per body collection: in a component the first body is 0, which the
        // hint points out.
        if (index >= count)
        {
            var hint = componentPart is not null
                ? "Это индекс тела ВНУТРИ компонента: у детали с одним телом он равен 0. Список тел компонента — describe_model(component="
                  + (componentIndex?.ToString(CultureInfo.InvariantCulture) ?? "N")
                  + ", sections=bodies); раздел bodies БЕЗ component покажет тела вершинного компонента сборки, которых нет."
                : "Сверьтесь с describe_model(sections=bodies). Если это СБОРКА, раздел пуст не потому, что тел нет: они принадлежат компонентам — спрашивайте describe_model(component=N, sections=bodies).";
            throw new ArgumentOutOfRangeException(nameof(index), $"Индекс тела вне диапазона [0; {count - 1}]. " + hint);
        }

        if (bodies.GetByIndex(index) is not ksBody body)
        {
            throw new InvalidOperationException($"Тело[{index}] не приводится к ksBody.");
        }

        com.Add(body);
        if (body.FaceCollection() is not ksFaceCollection faces)
        {
            throw new InvalidOperationException($"Не удалось получить грани тела[{index}].");
        }

        com.Add(faces);
        var faceCount = faces.GetCount();
        // Each face is tried in turn: midpoint, then world coordinates, then the face at that
        // point owned by the expected component, accepted only when its area matches.
        for (var i = 0; i < faceCount; i++)
        {
            if (faces.GetByIndex(i) is not ksFaceDefinition face)
            {
                continue;
            }

            // The face is added to com before use, so it is released by the caller even when the
            // loop continues past it.
            com.Add(face);
            try
            {
                // FaceMidPoint, ToWorld and OwnerRef all throw InvalidOperationException, so a
                // failure in any of them moves on to the next face rather than ending the search.
                var (x, y, z) = FaceMidPoint(face, i);
                (x, y, z) = ToWorld(part7, componentPart, x, y, z);
                var hit = FindFaceAt(part7, x, y, z, OwnerRef(componentPart));
                if (hit is null)
                {
                    continue;
                }

                // When the area differs the hit is some other face at that point; it is released
                // and the next face of the body is tried.
                if (SameArea(face, hit))
                {
                    return hit;
                }

                Release(hit);
            }
            catch (InvalidOperationException)
            {
                // грань без точки — пробуем следующую
            }
        }

        // Reached when no face of the body was found again at its point, including a body with no
        // faces.
        throw new InvalidOperationException($"Не удалось выйти на тело[{index}]: ни одна из {faceCount} его граней не нашлась по своей точке.");
    }

    /// <summary>
    /// Compares areas with a relative tolerance of 1e-6 of the larger area; a read failure or a
    /// non-positive own area means no match.
    /// </summary>
    private static bool SameArea(ksFaceDefinition def, IFace hit)
    {
        double own;
        double other;
        try
        {
            own = def.GetArea(MixMm);
            other = hit.GetArea(ksLengthUnitsEnum.ksLUnMM);
        }
        catch (Exception)
        {
            return false;
        }

        // For areas 100 and 100.00005 the difference 5e-5 is within 1e-4, so they match; 100 and
        // 100.001 do not.
        return own > 0 && Math.Abs(own - other) <= 1e-6 * Math.Max(own, other);
    }

    /// <summary>
    /// Converts a point from the component's coordinates into the top part's coordinates; with no
    /// component the point is returned unchanged.
    /// </summary>
    private static (double X, double Y, double Z) ToWorld(IPart7 top, Part7? componentPart, double x, double y, double z)
    {
        if (componentPart is null)
        {
            return (x, y, z);
        }

        // TransformPoint updates the three coordinates in place through ref; a false return throws
        // rather than return local coordinates.
        if (!top.TransformPoint(ref x, ref y, ref z, componentPart))
        {
            throw new InvalidOperationException("TransformPoint вернул FALSE — не удалось перевести точку компонента в координаты сборки.");
        }

        return (x, y, z);
    }

    /// <summary>
    /// A null index means the top part, so null is returned and callers fall back to top-part
    /// behaviour.
    /// </summary>
    private static Part7? ComponentPart(IPart7 top, int? componentIndex, List<object> com)
    {
        if (componentIndex is null)
        {
            return null;
        }

        // The parts collection is added to com before its type is checked, so it is released even
        // when this throws.
        object partsRaw = top.Parts;
        com.Add(partsRaw);
        if (partsRaw is not IParts7 parts)
        {
            throw new InvalidOperationException("Не удалось получить коллекцию компонентов сборки (Parts): componentIndex применим только к сборке.");
        }

        // An index equal to Count or more throws with the valid range: for 3 components, index 3
        // gives [0; 2].
        if (componentIndex.Value >= parts.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(componentIndex),
                $"Индекс компонента {componentIndex} вне диапазона [0; {parts.Count - 1}].");
        }

        // The part is added to com before the null check, and a null part throws.
        var part = parts.Part[componentIndex.Value];
        com.Add(part);
        return part ?? throw new InvalidOperationException($"Компонент [{componentIndex}] недоступен как Part7.");
    }

    /// <summary>
    /// Returns 0 for the top part, which FaceOwnedBy reads as no owner check; for a component it
    /// returns its Reference.
    /// </summary>
    private static int OwnerRef(Part7? componentPart)
    {
        if (componentPart is null)
        {
            return 0;
        }

        try
        {
            // A failure to read the Reference throws instead of returning 0, because 0 would turn
            // off the ownership check.
            return componentPart.Reference;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Не удалось прочитать идентификатор компонента (IPart7.Reference) — проверить, что грань принадлежит именно ему, нечем: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Looks up objects at a point and returns the first face accepted by FaceOwnedBy, or null.
    /// </summary>
    private static IFace? FindFaceAt(IPart7 part, double x, double y, double z, int expectedOwnerRef = 0)
    {
        object? found = null;
        try
        {
            // The result can be a single face or a collection of objects; both shapes are handled
            // below.
            found = part.FindObjectsByPoint(x, y, z, false);
            if (found is IFace single)
            {
                if (!FaceOwnedBy(single, expectedOwnerRef))
                {
                    return null;
                }

                // Clearing found keeps the finally from releasing the face being returned.
                found = null;
                return single;
            }

            if (found is System.Collections.IEnumerable items)
            {
                IFace? result = null;
                // The first owned face is kept; every other item is released, so only the returned
                // face stays held.
                foreach (var item in items)
                {
                    if (result is null && item is IFace face && FaceOwnedBy(face, expectedOwnerRef))
                    {
                        result = face;
                        continue;
                    }

                    Release(item);
                }

                return result;
            }

            return null;
        }
        finally
        {
            // Releases the collection, or a single object that was not a returned face.
            Release(found);
        }
    }

    /// <summary>
    /// Zero means no expected owner, so every face is accepted.
    /// </summary>
    private static bool FaceOwnedBy(IFace face, int expectedOwnerRef)
    {
        if (expectedOwnerRef == 0)
        {
            return true;
        }

        object? ownerRaw = null;
        try
        {
            try
            {
                // Any failure reading the owner or its Reference counts as not owned, so the face
                // is skipped rather than accepted.
                ownerRaw = face.Part;
            }
            catch
            {
                return false;
            }

            if (ownerRaw is not IPart7 owner)
            {
                return false;
            }

            try
            {
                // Ownership is decided by comparing the owner's Reference with the expected value.
                return owner.Reference == expectedOwnerRef;
            }
            catch
            {
                return false;
            }
        }
        finally
        {
            Release(ownerRaw);
        }
    }

    /// <summary>
    /// Lists the top-level operations of the part's feature tree with a kind and a short detail
    /// text for each.
    /// </summary>
    private static IReadOnlyList<FeatureInfo> ReadFeatures(ksPart part)
    {
        var featureRaw = part.GetFeature();
        // If GetFeature gives no ksFeature, the part itself is tried as a feature; featureRaw is
        // what gets released, not the part.
        var feature = featureRaw as ksFeature ?? part as ksFeature;
        ksFeatureCollection? collection = null;
        try
        {
            // Without a sub-feature collection the tree is reported as empty.
            if (feature?.SubFeatureCollection(true, false) is not ksFeatureCollection subFeatures)
            {
                return Array.Empty<FeatureInfo>();
            }

            collection = subFeatures;
            var count = collection.GetCount();
            var result = new List<FeatureInfo>(count);
            for (var i = 0; i < count; i++)
            {
                // A null item is skipped but the counter still advances, so Index keeps the
                // collection position.
                var item = collection.GetByIndex(i);
                if (item is null)
                {
                    continue;
                }

                try
                {
                    var name = "";
                    try
                    {
                        // An unreadable name stays empty; the name matters only for the fallback
                        // category when the definition cannot be classified.
                        name = item.name ?? "";
                    }
                    catch
                    {
                        // имя операции недоступно
                    }

                    var (kind, detail) = ClassifyFeature(item, name);
                    var excluded = false;
                    try
                    {
                        // An unreadable excluded flag is reported as false.
                        excluded = item.excluded;
                    }
                    catch
                    {
                        // признак исключения недоступен
                    }

                    result.Add(new FeatureInfo { Index = i, Name = name, Kind = kind, Detail = detail, Excluded = excluded });
                }
                finally
                {
                    Release(item);
                }
            }

            return result;
        }
        finally
        {
            // The collection is released before the feature it came from.
            Release(collection);
            Release(featureRaw);
        }
    }

    /// <summary>
    /// Merges the sizes of elementary bodies into the feature list; any failure or no sizes leaves
    /// the list as it was.
    /// </summary>
    private static IReadOnlyList<FeatureInfo> WithPrimitiveSizes(
        IReadOnlyList<FeatureInfo> features, IKompasDocument3D? doc3d, int? component)
    {
        // Размеры элементарных тел читаются у модели верхнего уровня или у компонента.
        if (doc3d is null || features.Count == 0)
        {
            return features;
        }

        Dictionary<string, string?> details;
        try
        {
            // COMException and InvalidCastException while reading the sizes leave the tree without
            // them; the cast of the top part to IPart7 for a component can give the latter.
            details = ReadPrimitiveDetails(doc3d, component);
        }
        catch (COMException)
        {
            // размеры — дополнение: дерево возвращается без них
            return features;
        }
        catch (InvalidCastException)
        {
            // размеры — дополнение: дерево возвращается без них
            return features;
        }

        if (details.Count == 0)
        {
            return features;
        }

        // Sizes are matched to features by name in PrimitiveDescription.Apply.
        return PrimitiveDescription.Apply(features, details);
    }

    /// <summary>
    /// Maps each elementary body's name to a size text, or to null when its type is not one of the
    /// four handled or the name occurs more than once.
    /// </summary>
    private static Dictionary<string, string?> ReadPrimitiveDetails(IKompasDocument3D doc3d, int? component)
    {
        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        object? top = null;
        object? collectionRaw = null;
        var com = new List<object>();
        try
        {
            // For a component, ComponentPart adds the parts collection and the component to com;
            // they are released in the finally with ReleaseAll.
            top = doc3d.TopPart;
            // A component's elementary bodies are its own, read from its Part7.
            if ((component is null ? top : ComponentPart((IPart7)top, component, com)) is not IModelContainer container)
            {
                return result;
            }

            // Elementary bodies come from the model container; anything else gives an empty map.
            collectionRaw = container.ElementaryBodies;
            if (collectionRaw is not IElementaryBodies elementaries)
            {
                return result;
            }
            var count = elementaries.Count;
            for (var index = 0; index < count; index++)
            {
                object? item = null;
                try
                {
                    item = elementaries[index];
                    if (item is not IModelObject owner)
                    {
                        continue;
                    }

                    // Bodies with no readable name are skipped, since the map is keyed by name.
                    var key = SafeStr(() => owner.Name);
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }

                    // Each size is read through SafeOptional and passed on as an optional value;
                    // block, cylinder, sphere and cone are the only types with text, others give
                    // null.
                    string? text = item switch
                    {
                        IBlockBySizes block => PrimitiveDescription.Block(
                            SafeOptional(() => block.Length),
                            SafeOptional(() => block.Width),
                            SafeOptional(() => block.get_Height(true))),
                        ICylinder cylinder => PrimitiveDescription.Cylinder(
                            SafeOptional(() => cylinder.Diameter),
                            SafeOptional(() => cylinder.get_Height(true))),
                        ISphere sphere => PrimitiveDescription.Sphere(SafeOptional(() => sphere.Diameter)),
                        IConeByHeight cone => PrimitiveDescription.Cone(
                            SafeOptional(() => cone.BaseDiameter),
                            SafeOptional(() => cone.get_Diameter(true)),
                            SafeOptional(() => cone.get_Height(true))),
                        _ => null,
                    };
                    // A repeated name marks the entry null: with two bodies of the same name
                    // neither text is kept, and a third one keeps it null.
                    result[key] = result.ContainsKey(key) ? null : text;
                }
                finally
                {
                    Release(item);
                }
            }

            return result;
        }
        finally
        {
            // Released in reverse order: the collection, then the component objects, then the top
            // part.
            Release(collectionRaw);
            ReleaseAll(com);
            Release(top);
        }
    }

    /// <summary>
    /// Classifies a feature by the type of its definition; when the definition cannot be read or
    /// matches none of the cases, the name decides between origin and other.
    /// </summary>
    private static (string Kind, string? Detail) ClassifyFeature(ksFeature f, string name)
    {
        object? ownerRaw = null;
        object? definition = null;
        try
        {
            // The feature's object has to be a ksEntity to give a definition; the definition and
            // object are released in the finally.
            ownerRaw = f.GetObject();
            if (ownerRaw is ksEntity ownerEntity)
            {
                definition = ownerEntity.GetDefinition();
                switch (definition)
                {
                    case ksBossExtrusionDefinition boss:
                        var bossDepth = ExtrusionDepth(boss.directionType,
                            (bool side, out short type, out double depth) => boss.GetSideParam(side, out type, out depth, out _, out _));
                        // A through-all depth is kept as is; any other depth gets the "глубина"
                        // prefix, for example a 10 mm side gives "глубина 10.00 мм". No readable
                        // depth gives no detail.
                        return ("extrusion", bossDepth is null ? null : bossDepth.StartsWith("насквозь", StringComparison.Ordinal) ? bossDepth : $"глубина {bossDepth}");
                    case ksCutExtrusionDefinition cut:
                        var cutDepth = ExtrusionDepth(cut.directionType,
                            (bool side, out short type, out double depth) => cut.GetSideParam(side, out type, out depth, out _, out _));
                        // Cut texts always start with "вырез", also when the depth is not read.
                        return ("cut_extrusion", cutDepth is null ? "вырез" : cutDepth.StartsWith("насквозь", StringComparison.Ordinal) ? $"вырез {cutDepth}" : $"вырез, глубина {cutDepth}");
                    case ksFilletDefinition fillet:
                        // The fillet radius is printed with two decimals: 3 gives "R3.00 мм".
                        return ("fillet", Inv($"R{fillet.radius:F2} мм"));
                    case ksChamferDefinition chamfer:
                        // The chamfer text uses both distances with two decimals, for example
                        // "1.00×2.00 мм"; a false return from GetChamferParam leaves the detail
                        // null.
                        var chamfered = chamfer.GetChamferParam(out var equiDistant, out var d1, out var d2);
                        return ("chamfer", chamfered ? Inv($"{d1:F2}×{d2:F2} мм") : null);
                    case ksBossRotatedDefinition:
                        return ("revolve", null);
                    case ksCutRotatedDefinition:
                        return ("cut_revolve", "вырез вращением");
                    case ksSketchDefinition:
                        return ("sketch", null);
                    case ksThreadDefinition thread:
                        // Thread numbers use up to three decimals, so 8 and 1.25 print as "8" and
                        // "1.25".
                        return ("thread", Inv($"резьба Ø{thread.dr:0.###}×{thread.p:0.###}, длина {thread.length:0.###} мм, ") + (thread.outside ? "наружная" : "внутренняя"));
                }
            }
        }
        catch
        {
            // определение операции не читается — категория по имени
        }
        finally
        {
            Release(definition);
            Release(ownerRaw);
        }
        // Any failure above falls through here: a name starting with "Начало", ignoring case, is
        // the origin, everything else is other.
        return name.StartsWith("Начало", StringComparison.OrdinalIgnoreCase)
            ? ("origin", null)
            : ("other", null);
    }

    /// <summary>Текст глубины вытягивания по направлению; неизвестное направление читается как прямое.</summary>
    private static string? ExtrusionDepth(short directionType, SideDepth read)
    {
        // An unknown direction value is read like the forward one, taking only the first side.
        switch ((Direction_Type)directionType)
        {
            // Reverse reads only the second side and adds a note about the direction.
            case Direction_Type.dtReverse:
                // глубина в обратную сторону
                return Side(false) is { } reverse ? $"{reverse} (в обратную сторону)" : null;

            case Direction_Type.dtBoth:
                // глубина в обе стороны
            case Direction_Type.dtMiddlePlane:
                // глубина в обе стороны, симметрично
                var first = Side(true);
                // The second side is read only when the first was; two readable sides give "A +
                // B", e.g. "10.00 мм + 5.00 мм", and two through-all sides give one "насквозь".
                var second = first is null ? null : Side(false);
                // When either side is unreadable, the first side is read again and its text,
                // possibly null, is returned.
                return first is not null && second is not null
                    ? first == second && first == "насквозь" ? first : $"{first} + {second}"
                    : Side(true);

            default:
                return Side(true);
        }

        // Текст одной стороны вытягивания или null, если глубина не прочитана.
        string? Side(bool side)
        {
            // A false return from the reader means the depth is unknown and the side gives null.
            var readOk = read(side, out var endType, out var depth);
            if (!readOk)
            {
                return null;
            }

            // A through-all end ignores the depth value; any other end type prints the depth with
            // two decimals.
            return endType == (short)End_Type.etThroughAll
                ? "насквозь"
                : Inv($"{depth:F2} мм");
        }
    }

    /// <remarks>
    /// Число граней каждого тела берётся через <c>ksFaceCollection.GetCount</c> без чтения геометрии;
    /// каждое тело и его коллекция граней освобождаются сразу.
    /// </remarks>
    private static IReadOnlyList<BodyInfo> ReadBodies(ksPart part)
    {
        // A missing body collection gives an empty list.
        if (part.BodyCollection() is not ksBodyCollection bodyCollection)
        {
            return Array.Empty<BodyInfo>();
        }

        try
        {
            var count = bodyCollection.GetCount();
            var result = new List<BodyInfo>(count);
            for (var i = 0; i < count; i++)
            {
                // Index keeps the collection position even when an entry is not a ksBody and is
                // skipped.
                if (bodyCollection.GetByIndex(i) is not ksBody body)
                {
                    continue;
                }

                try
                {
                    var faceCount = 0;
                    object? faceRaw = null;
                    try
                    {
                        faceRaw = body.FaceCollection();
                        if (faceRaw is ksFaceCollection faceCollection)
                        {
                            faceCount = faceCollection.GetCount();
                        }
                    }
                    catch
                    {
                        // грани тела не читаются — число граней остаётся 0
                    }
                    finally
                    {
                        Release(faceRaw);
                    }
                    var isSolid = false;
                    try
                    {
                        isSolid = body.IsSolid();
                    }
                    catch
                    {
                        // признак твёрдости не читается — тело считается нетвёрдым
                    }
                    (double X1, double Y1, double Z1, double X2, double Y2, double Z2)? gabarit = null;
                    try
                    {
                        // The box corners are sorted per axis as in Box; only COMException is
                        // caught here, other exceptions propagate out of ReadBodies.
                        if (body.GetGabarit(out var gx1, out var gy1, out var gz1, out var gx2, out var gy2, out var gz2))
                        {
                            gabarit = (Math.Min(gx1, gx2), Math.Min(gy1, gy2), Math.Min(gz1, gz2),
                                Math.Max(gx1, gx2), Math.Max(gy1, gy2), Math.Max(gz1, gz2));
                        }
                    }
                    catch (COMException)
                    {
                        // габарит тела не читается — тело без габарита
                    }
                    result.Add(new BodyInfo { Index = i, IsSolid = isSolid, FaceCount = faceCount, Box = gabarit });
                }
                finally
                {
                    Release(body);
                }
            }

            return result;
        }
        finally
        {
            Release(bodyCollection);
        }
    }

    /// <summary>
    /// Returns every variable of the part; unlike the other readers, one unreadable variable throws
    /// and no list is returned.
    /// </summary>
    private static IReadOnlyList<VariableInfo> ReadVariables(ksPart part)
    {
        // Переменные берутся из коллекции операции детали; если её нет — из коллекции самой детали.
        var feature = part.GetFeature();
        object? collectionRaw;
        try
        {
            // The feature's collection is preferred; a result of any other type is released before
            // the part's own collection is tried.
            collectionRaw = (feature as ksFeature)?.VariableCollection;
            if (collectionRaw is not ksVariableCollection)
            {
                Release(collectionRaw);
                collectionRaw = part.VariableCollection();
            }
        }
        finally
        {
            // The feature is released as soon as the collection is taken.
            Release(feature);
        }

        // No collection from either source gives an empty list.
        if (collectionRaw is not ksVariableCollection collection)
        {
            Release(collectionRaw);
            return Array.Empty<VariableInfo>();
        }

        try
        {
            var count = collection.GetCount();
            var result = new List<VariableInfo>(count);
            for (var i = 0; i < count; i++)
            {
                // A null from the conversion throws, which ends the whole read with that
                // variable's position in the message.
                var variable = Interop.ComHelper.As<ksVariable>(collection.GetByIndex(i))
                    ?? throw new InvalidOperationException($"Не удалось прочитать переменную [{i}].");
                try
                {
                    // Information is set from VariableUsage.IsReference with the variable's
                    // Information and its expression; the note is read through SafeStr.
                    var expression = variable.Expression ?? string.Empty;
                    result.Add(new VariableInfo
                    {
                        Name = variable.name ?? string.Empty,
                        Expression = expression,
                        Value = variable.value,
                        External = variable.external,
                        Information = Modeling.VariableUsage.IsReference(variable.Information, expression),
                        Note = SafeStr(() => variable.note),
                    });
                }
                finally
                {
                    Release(variable);
                }
            }

            return result;
        }
        finally
        {
            Release(collection);
        }
    }

    // Тип поверхности каждой грани и тип кривой каждого ребра.
    private static (List<string> FaceTypes, List<string> EdgeTypes) ReadTopology(ksPart part)
    {
        // Face types are read before edge types, each list in collection order.
        var faceTypes = new List<string>();
        var edgeTypes = new List<string>();

        // CollectTypes skips entries that give no definition of the expected type, so list
        // positions match collection indices only when every entry gives one.
        CollectTypes(Faces(part), (ksFaceDefinition d) => faceTypes.Add(GeomClassifiers.FaceType(d)));
        CollectTypes(Edges(part), (ksEdgeDefinition d) => edgeTypes.Add(GeomClassifiers.EdgeType(d)));
        return (faceTypes, edgeTypes);
    }

    /// <remarks>
    /// <paramref name="collection"/> может быть NULL — тогда разбирать нечего. Каждое определение
    /// освобождается после разбора, коллекция — в <c>finally</c>.
    /// </remarks>
    private static void CollectTypes<T>(ksEntityCollection? collection, Action<T> collect) where T : class
    {
        // A null collection gives no types; otherwise the collection is released when the walk
        // ends.
        if (collection is null)
        {
            return;
        }

        try
        {
            var count = collection.GetCount();
            for (var i = 0; i < count; i++)
            {
                // DefinitionAt releases the raw entity itself, so only the definition is released
                // here.
                var def = DefinitionAt<T>(collection.GetByIndex(i));
                if (def is not null)
                {
                    try
                    {
                        collect(def);
                    }
                    finally
                    {
                        Release(def);
                    }
                }
            }
        }
        finally
        {
            Release(collection);
        }
    }

    /// <remarks>
    /// Объём, масса, площадь, центр масс и моменты инерции одним вызовом CalcMassInertiaProperties
    /// в системе единиц мм/кг; при ошибке — <c>null</c>.
    /// </remarks>
    private static PartInfo? ReadMass(ksPart part)
    {
        object? raw = null;
        try
        {
            // The unit system is passed as MixMmKg; any exception during the call or the reads
            // below yields null, so the passport goes on without mass.
            raw = part.CalcMassInertiaProperties(MixMmKg);
            if (raw is not ksMassInertiaParam p)
            {
                return null;
            }
            // GyrationRadius is sqrt((jx0 + jy0 + jz0) / (2m)); with principal moments 10, 10 and
            // 20 and mass 2 it is sqrt(40 / 4) ≈ 3.16. A zero or negative mass gives 0.
            return new PartInfo
            {
                Volume = p.v,
                Mass = p.m,
                Area = p.F,
                CenterX = p.xc,
                CenterY = p.yc,
                CenterZ = p.zc,
                Inertia = new InertiaInfo
                {
                    Central = (p.jx, p.jy, p.jz),
                    CentralProducts = (p.jxy, p.jxz, p.jyz),
                    AboutOrigin = (p.lx, p.ly, p.lz),
                    Principal = (p.jx0, p.jy0, p.jz0),
                    Axis1 = ReadPoint(p.GetAxisX),
                    Axis2 = ReadPoint(p.GetAxisY),
                    Axis3 = ReadPoint(p.GetAxisZ),
                    // p.r is the material density, so the radius is the polar one about the centre of mass.
                    GyrationRadius = p.m > 0 ? Math.Sqrt((p.jx0 + p.jy0 + p.jz0) / (2 * p.m)) : 0,
                },
            };
        }
        catch
        {
            // масса не рассчитывается — паспорт без неё
            return null;
        }
        finally
        {
            Release(raw);
        }
    }

    /// <remarks>
    /// Нормаль в середине параметрической области поверхности грани, развёрнутая по ориентации грани.
    /// <c>null</c>, если поверхность или нормаль не читаются.
    /// </remarks>
    private static (double X, double Y, double Z)? FaceNormal(ksFaceDefinition def)
    {
        // Unlike FaceMidPoint, every failure here gives null instead of an exception.
        object? surfaceRaw = null;
        try
        {
            surfaceRaw = def.GetSurface();
            if (surfaceRaw is not ksSurface surface)
            {
                return null;
            }
            var paramU = (surface.GetParamUMin() + surface.GetParamUMax()) / 2.0;
            var paramV = (surface.GetParamVMin() + surface.GetParamVMax()) / 2.0;
            if (!surface.GetNormal(paramU, paramV, out var nx, out var ny, out var nz))
            {
                return null;
            }
            // When the face's normal orientation flag is false the surface normal is reversed: (0,
            // 0, 1) becomes (0, 0, -1).
            if (!def.normalOrientation)
            {
                nx = -nx;
                ny = -ny;
                nz = -nz;
            }
            return (nx, ny, nz);
        }
        catch
        {
            return null;
        }
        finally
        {
            Release(surfaceRaw);
        }
    }

    /// <summary>
    /// Начальная или конечная вершина ребра; <c>null</c> у замкнутого ребра (круг), где концов нет.
    /// </summary>
    private static (double X, double Y, double Z)? Vertex(ksEdgeDefinition def, bool start)
    {
        object? vertexRaw = null;
        try
        {
            vertexRaw = def.GetVertex(start);
            // A vertex that is not a ksVertexDefinition or whose point cannot be read gives null,
            // the same as a closed edge.
            if (vertexRaw is ksVertexDefinition vertex && vertex.GetPoint(out var x, out var y, out var z))
            {
                return (x, y, z);
            }
        }
        catch
        {
            // замкнутое ребро или COMException в GetVertex — концевой вершины нет
        }
        finally
        {
            Release(vertexRaw);
        }
        return null;
    }

    /// <summary>
    /// Верхний компонент активного 3D-документа.
    /// </summary>
    private ksPart GetTopPart() => GetTopPartWithDocRef().Part;

    /// <summary>
    /// Takes the top part through the API5 active 3D document together with that document's
    /// reference.
    /// </summary>
    private (ksPart Part, int DocRef) GetTopPartWithDocRef()
    {
        var doc3d = _session.Kompas.ActiveDocument3D() as ksDocument3D
            ?? throw new InvalidOperationException("Нет активного 3D-документа.");
        try
        {
            // The top part is returned to the caller, who must release it; the document is
            // released here in the finally.
            var part = doc3d.GetPart((int)Part_Type.pTop_Part) as ksPart
                ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
            var docRef = 0;
            try
            {
                // A reference that cannot be read stays 0, which makes EnsureSameDocument skip the
                // comparison.
                docRef = doc3d.reference;
            }
            catch
            {
                // идентификатор документа не читается — сверка документов пропускается
            }
            return (part, docRef);
        }
        finally
        {
            Release(doc3d);
        }
    }

    /// <summary>
    /// Сверяет идентификатор документа, из которого взята деталь, с активным документом API7:
    /// если вкладку переключили между захватами, паспорт склеился бы из двух документов — осмотр прерывается.
    /// </summary>
    private static void EnsureSameDocument(int partDocRef, IKompasDocument doc)
    {
        // идентификатор не прочитан или документа нет — сверять не с чем
        if (partDocRef == 0 || doc is null)
        {
            return;
        }

        var docRef = 0;
        try
        {
            // A failure reading the API7 reference also skips the check instead of failing the
            // passport.
            docRef = doc.Reference;
        }
        catch
        {
            return;
        }
        // A zero reference from the API7 side is also treated as unknown.
        if (docRef == 0 || docRef == partDocRef)
        {
            return;
        }

        throw new InvalidOperationException(
            "Активный документ сменился во время осмотра — паспорт склеился бы из двух документов. " +
            "Повторите describe_model (в общем экземпляре КОМПАС вкладку мог переключить человек; " +
            "изолироваться от этого позволяет kompas_connect(instance=\"private\")).");
    }

    /// <summary>
    /// Та же сверка для двух объектов измерения: оба должны принадлежать одному документу.
    /// </summary>
    private static void EnsureSameDocumentRef(int first, int second)
    {
        // Either reference being 0 means unknown and lets the measurement continue.
        if (first == 0 || second == 0 || first == second)
        {
            return;
        }

        throw new InvalidOperationException(
            "Активный документ сменился во время измерения — объекты пары достались бы разным документам. " +
            "Повторите measure (в общем экземпляре КОМПАС вкладку мог переключить человек; " +
            "изолироваться позволяет kompas_connect(instance=\"private\")).");
    }

    private static KompasDocumentType DocKind(IKompasDocument doc)
    {
        if (doc is null)
        {
            return KompasDocumentType.Part; // безопасное значение: ветка детали/3D в DescribeModelAsync.
        }
        try
        {
            // Any exception while mapping the type also falls back to Part.
            return DocumentTypes.FromEnum(doc.DocumentType);
        }
        catch
        {
            return KompasDocumentType.Part;
        }
    }

    /// <summary>
    /// Part and any kind not listed are named "деталь".
    /// </summary>
    private static string DocumentTypeText(KompasDocumentType kind) => kind switch
    {
        KompasDocumentType.Assembly => "сборка",
        KompasDocumentType.Drawing => "чертёж",
        KompasDocumentType.Fragment => "фрагмент",
        KompasDocumentType.Specification => "спецификация",
        KompasDocumentType.Text => "текст",
        _ => "деталь",
    };

    /// <summary>
    /// The `as` cast gives null when the collection is of another type; FaceAt and CollectTypes
    /// handle that null.
    /// </summary>
    private static ksEntityCollection? Faces(ksPart part) =>
        part.EntityCollection((short)Obj3dType.o3d_face) as ksEntityCollection;

    private static ksEntityCollection? Edges(ksPart part) =>
        part.EntityCollection((short)Obj3dType.o3d_edge) as ksEntityCollection;

    /// <summary>
    /// Returns the definition of one face; the entity itself is released by DefinitionAt and the
    /// caller owns the definition.
    /// </summary>
    private static ksFaceDefinition FaceAt(ksEntityCollection? faces, int index)
    {
        if (faces is null)
        {
            throw new InvalidOperationException("Не удалось получить коллекцию граней.");
        }
        // For 4 faces, index 4 or -1 throws with the range [0; 3] in the message.
        if (index < 0 || index >= faces.GetCount())
        {
            throw new ArgumentOutOfRangeException(nameof(index),
                $"Индекс грани вне диапазона [0; {faces.GetCount() - 1}]. Сверьтесь с list_faces.");
        }

        return DefinitionAt<ksFaceDefinition>(faces.GetByIndex(index))
            ?? throw new InvalidOperationException($"Грань[{index}] не приводится к ksFaceDefinition.");
    }

    /// <summary>
    /// Same rules as FaceAt, for edges.
    /// </summary>
    private static ksEdgeDefinition EdgeAt(ksEntityCollection? edges, int index)
    {
        if (edges is null)
        {
            throw new InvalidOperationException("Не удалось получить коллекцию рёбер.");
        }
        if (index < 0 || index >= edges.GetCount())
        {
            throw new ArgumentOutOfRangeException(nameof(index),
                $"Индекс ребра вне диапазона [0; {edges.GetCount() - 1}]. Сверьтесь с list_edges.");
        }

        return DefinitionAt<ksEdgeDefinition>(edges.GetByIndex(index))
            ?? throw new InvalidOperationException($"Ребро[{index}] не приводится к ksEdgeDefinition.");
    }

    /// <summary>
    /// The raw entity is always released; the definition is returned only when it has type T,
    /// otherwise released at once.
    /// </summary>
    private static T? DefinitionAt<T>(object? raw) where T : class
    {
        try
        {
            var definitionRaw = (raw as ksEntity)?.GetDefinition();
            if (definitionRaw is T definition)
            {
                return definition;
            }

            // определение другого типа не нужно — освобождается сразу
            Release(definitionRaw);
            return null;
        }
        finally
        {
            Release(raw);
        }
    }

    /// <summary>
    /// Sorts each axis: corners (10, 0, 5) and (0, 8, -5) give min (0, 0, -5) and max (10, 8, 5).
    /// </summary>
    private static BoundingBox Box(double x1, double y1, double z1, double x2, double y2, double z2)
        => new()
        {
            MinX = Math.Min(x1, x2), MinY = Math.Min(y1, y2), MinZ = Math.Min(z1, z2),
            MaxX = Math.Max(x1, x2), MaxY = Math.Max(y1, y2), MaxZ = Math.Max(z1, z2),
        };

    /// <summary>
    /// Formats with the invariant culture so numbers use a dot whatever the thread culture: 2.5
    /// with F2 gives "2.50".
    /// </summary>
    private static string Inv(FormattableString fs) => FormattableString.Invariant(fs);

    /// <summary>Чтение одной стороны вытягивания: тип окончания и глубина; <c>true</c> — прочитано.</summary>
    private delegate bool SideDepth(bool side, out short endType, out double depth);
}
