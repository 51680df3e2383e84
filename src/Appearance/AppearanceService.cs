/*
 * Reads and changes the colour, opacity, surface finish and texture maps of objects in the active
 * KOMPAS-3D model: the top part, its bodies, faces and build-tree features, and assembly
 * components. Each public call runs its work through KompasDispatcher. ApplyAsync resolves each
 * requested object, wraps it in an IColorSlot and passes it to ApplyCore, which writes, commits
 * with Update, rereads and compares the result with the request, throwing on a mismatch. ReadAsync
 * and TranslucentAsync share ReadCore, which walks the same objects read-only through TryRead and
 * adds the objects it cannot read to one shared Misses counter. EntitySlot and PartSlot wrap API5
 * objects and fetch texture maps through a lazily transferred API7 interface, while BodySlot wraps
 * an API7 body and its colour parameter.
 */
using System.Runtime.Versioning;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Query;
using Kompas.Mcp.Core.Threading;
using Kompas6API5;
using Kompas6Constants3D;
using KompasAPI7;

namespace Kompas.Mcp.Core.Appearance;

/// <summary>
/// Цвет и отделка объектов модели: тело, поверхность (грань), деталь, сборочный
/// компонент, операция. Объекты API5 (<c>ksEntity</c>, <c>ksPart</c>) читаются и пишутся
/// через <c>GetAdvancedColor</c>/<c>SetAdvancedColor</c>, тела — через <c>IColorParam7</c>
/// (API7); карты текстур — через <c>ITexturesParam</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AppearanceService
{
    // ksUseColorEnum: 0 — свой цвет без наследования, 1 — от владельца, 2 — от источника.
    private const int UseOwn = 0;
    private const int UseSource = 2;

    /// <summary>
    /// The three map kinds a texture parameter holds: picture, relief and cutout. WriteMaps walks
    /// them to remember each existing map's placement before any file is overwritten.
    /// </summary>
    private static readonly ksTextureTypeEnum[] AllMaps =
    [
        ksTextureTypeEnum.ksTextureMap, ksTextureTypeEnum.ksTextureRelief, ksTextureTypeEnum.ksTextureCutout,
    ];

    /// <summary>
    /// _session supplies the KOMPAS application object and the active document on each call;
    /// nothing taken from it is kept between calls.
    /// </summary>
    private readonly KompasSession _session;
    private readonly KompasDispatcher _dispatcher;
    /// <summary>
    /// _modeler turns a feature handle into its ksEntity for target=feature requests that name
    /// handles.
    /// </summary>
    private readonly PartModeler _modeler;

    /// <summary>
    /// All three dependencies are required, so a null argument fails here rather than at the first
    /// call.
    /// </summary>
    public AppearanceService(KompasSession session, KompasDispatcher dispatcher, PartModeler modeler)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _modeler = modeler ?? throw new ArgumentNullException(nameof(modeler));
    }

    /// <summary>
    /// Красит объект (или пакет объектов одного типа) и сверяет перечитанный результат
    /// с запрошенным. Пакет не транзакционен: при сбое посреди пакета ошибка называет
    /// позицию и уже применённое.
    /// </summary>
    public Task<AppearanceResult> ApplyAsync(AppearanceRequest request, CancellationToken ct = default)
    {
        // Checked before dispatch, so a null request throws directly from ApplyAsync instead of
        // inside the returned task.
        ArgumentNullException.ThrowIfNull(request);
        return _dispatcher.InvokeAsync(() =>
        {
            // done collects one AppearanceChange per object in the order applied. It is the result
            // on success and, on a batch failure, the list of changes that stay in the model.
            var done = new List<AppearanceChange>(request.Count);
            var position = 0; // позиция внутри пакета — для текста ошибки
            // Each branch raises position only after its item succeeds, so on failure it equals
            // the zero-based place of the failing item. For indices [3, 5, 9] failing at 9,
            // position is 2 and done holds two changes. The Part branch has a single item and
            // never raises it.
            try
            {
                switch (request.Target)
                {
                    // The top part is one object and is applied directly. Its slot is marked
                    // IsTop, which is the only case where ApplyCore accepts a FALSE from Update.
                    case AppearanceTarget.Part:
                        {
                            var part = PartLocator.TopPart(_session);
                            try
                            {
                                done.Add(Apply(new PartSlot(part, _session.Kompas, isTop: true),
                                    "Деталь", request, inherit: UseSource));
                            }
                            finally
                            {
                                // The part is released whether Apply succeeds or throws.
                                ComHelper.Release(part);
                            }
                            break;
                        }

                    case AppearanceTarget.Component:
                        {
                            var doc = _session.Kompas.ActiveDocument3D() as ksDocument3D
                                      ?? throw new InvalidOperationException("Нет активного 3D-документа.");
                            ksPartCollection? collection = null;
                            try
                            {
                                // A part document gets null here instead of a collection, so it
                                // fails the same check as an assembly without components.
                                collection = doc.IsDetail() ? null : doc.PartCollection(true) as ksPartCollection;
                                if (collection == null || collection.GetCount() == 0)
                                {
                                    throw new InvalidOperationException(
                                        "target=component применим только к сборке с компонентами; " +
                                        "у детали — target=part|body|face|feature.");
                                }

                                // total is read once before the loop, and each index is checked
                                // against it before GetByIndex is called.
                                var total = collection.GetCount();
                                foreach (var index in request.Indices)
                                {
                                    RequireRange(index, total, "компонента", "describe_model(sections=components)");
                                    var raw = collection.GetByIndex(index);
                                    try
                                    {
                                        if (raw is not ksPart part)
                                        {
                                            throw new InvalidOperationException($"Компонент [{index}] недоступен как ksPart.");
                                        }
                                        // The label carries the component name when SafeStr
                                        // returns a non-empty one, for example «Компонент [2]
                                        // «Вал»».
                                        var label = Label("Компонент", index,
                                            ComHelper.SafeStr(() => part.name));
                                        done.Add(Apply(new PartSlot(part, _session.Kompas, isTop: false),
                                            label, request, inherit: UseSource));
                                    }
                                    finally
                                    {
                                        // The collection item is released even when it does not
                                        // cast to ksPart.
                                        ComHelper.Release(raw);
                                    }
                                    position++;
                                }
                            }
                            finally
                            {
                                ComHelper.Release(collection);
                                ComHelper.Release(doc);
                            }
                            break;
                        }

                    case AppearanceTarget.Face:
                        // Face indices refer to the order of the top part's face collection, the
                        // same order ReadOwnFaces enumerates.
                        WithTopPart(part =>
                        {
                            var raw = part.EntityCollection((short)ksObj3dTypeEnum.o3d_face);
                            try
                            {
                                if (raw is not ksEntityCollection faces)
                                {
                                    throw new InvalidOperationException("Не удалось получить коллекцию граней.");
                                }
                                var total = faces.GetCount();
                                foreach (var index in request.Indices)
                                {
                                    RequireRange(index, total, "грани", "list_faces");
                                    var entityRaw = faces.GetByIndex(index);
                                    try
                                    {
                                        if (entityRaw is not ksEntity entity)
                                        {
                                            throw new InvalidOperationException($"Грань [{index}] недоступна как ksEntity.");
                                        }
                                        // A face takes only 0 and 2, so a reset returns it to its source's look.
                                        done.Add(Apply(new EntitySlot(entity, _session.Kompas),
                                            $"Грань [{index}]", request, inherit: UseSource));
                                    }
                                    finally
                                    {
                                        ComHelper.Release(entityRaw);
                                    }
                                    position++;
                                }
                            }
                            finally
                            {
                                ComHelper.Release(raw);
                            }
                        });
                        break;

                    case AppearanceTarget.Body:
                        // Bodies go through WithBody, which converts each API5 body into an API7
                        // slot. Apply runs inside its callback because WithBody releases the
                        // converted interface once the callback returns.
                        WithTopPart(part =>
                        {
                            var raw = part.BodyCollection();
                            try
                            {
                                if (raw is not ksBodyCollection bodies)
                                {
                                    throw new InvalidOperationException("Не удалось получить коллекцию тел.");
                                }
                                var total = bodies.GetCount();
                                foreach (var index in request.Indices)
                                {
                                    RequireRange(index, total, "тела", "describe_model(sections=bodies)");
                                    done.Add(WithBody(bodies, index, slot =>
                                        Apply(slot, $"Тело [{index}]", request, inherit: UseSource)));
                                    position++;
                                }
                            }
                            finally
                            {
                                ComHelper.Release(raw);
                            }
                        });
                        break;

                    case AppearanceTarget.Feature:
                        // По handle операции либо по индексу узла дерева построения.
                        if (request.Handles.Count > 0)
                        {
                            // With handles present, indices are ignored. Each handle is resolved
                            // to an entity by _modeler and labelled «Операция <handle>».
                            var kompas = _session.Kompas;
                            foreach (var handle in request.Handles)
                            {
                                var entity = _modeler.FeatureEntityOnSta(handle);
                                done.Add(Apply(new EntitySlot(entity, kompas),
                                    "Операция " + handle, request, inherit: UseSource));
                                position++;
                            }
                        }
                        else
                        {
                            var kompas = _session.Kompas;
                            // Without handles, indices count nodes of the top part's build tree,
                            // and the node count from WithTree bounds each index.
                            WithTopPart(part => WithTree(part, (tree, count) =>
                            {
                                foreach (var index in request.Indices)
                                {
                                    RequireRange(index, count, "узла", "describe_model(sections=tree)");
                                    WithTreeEntity(tree, index, (entity, name) =>
                                        done.Add(Apply(new EntitySlot(entity, kompas),
                                            Label("Узел #", index, name),
                                            request, inherit: UseSource)));
                                    position++;
                                }
                            }));
                        }
                        break;
                }
            }
            catch (Exception ex) when (request.Count > 1 && ex is not OperationCanceledException)
            {
                // Only batches get this extended message. A single-item request rethrows its own
                // exception, and cancellation always passes through unchanged. Example: three
                // faces requested and the third fails gives «Пакет остановлен на позиции 2 (из 3)»
                // followed by the two applied targets.
                var lead = $"Пакет остановлен на позиции {position} (из {request.Count}): {ex.Message} ";
                // The tail either states that nothing was applied or lists the target labels of
                // the changes already made, joined by commas.
                var tail = done.Count == 0
                    ? "До неё не применено ничего."
                    : $"До неё применено {done.Count}: {string.Join(", ", done.Select(c => c.Target))} — " +
                      "пакет не транзакционен, сделанное осталось.";
                // The original exception stays reachable as InnerException.
                throw new InvalidOperationException(lead + tail, ex);
            }

            return new AppearanceResult(request, done);
        }, ct);
    }

    /// <summary>Цвет и отделка всей модели: верхняя деталь, её тела, грани и операции
    /// со своим цветом, сборочные компоненты (describe_model(sections=appearance)).</summary>
    public Task<ModelAppearance> ReadAsync(CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => ReadCore(withFaces: true), ct);

    /// <summary>Прозрачные объекты модели (непрозрачность меньше 1) без перебора граней:
    /// list_translucent_bodies.</summary>
    public Task<TranslucentReport> TranslucentAsync(CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() =>
        {
            // Faces are skipped here. Translucency is reported for the whole part or assembly, for
            // bodies, tree features and components.
            var o = ReadCore(withFaces: false);
            var found = new List<string>();
            var whole = o.Part;
            // 0.999999 is the cut-off for fully opaque, so a read-back value such as 0.9999999 is
            // not listed. whole is null when the top part could not be read, and then no line is
            // added for it.
            if (whole is { Opacity: < 0.999999 })
            {
                // Invariant formatting with "0.##" prints 0.5 as "0.5" whatever the current
                // culture.
                found.Add(FormattableString.Invariant(
                    $"{(o.IsAssembly ? "сборка" : "деталь")} {whole.Opacity:0.##}"));
            }
            // Bodies are listed only with their own colour. Features are already limited to their
            // own colour by ReadOwnFeatures, while components are listed with whatever opacity
            // they read back.
            found.AddRange(o.Bodies.Where(b => b.State.Own && b.State.Opacity < 0.999999)
                .Select(b => FormattableString.Invariant($"тело [{b.Index}] {b.State.Opacity:0.##}")));
            found.AddRange(o.Features.Where(f => f.State.Opacity < 0.999999)
                .Select(f => FormattableString.Invariant($"операция #{f.Index} «{f.Name}» {f.State.Opacity:0.##}")));
            found.AddRange(o.Components.Where(c => c.State.Opacity < 0.999999)
                .Select(c => FormattableString.Invariant($"компонент [{c.Index}] {c.State.Opacity:0.##}")));
            // The report carries the same miss count and document reference as the snapshot.
            return new TranslucentReport(found, o.Unreadable, o.DocumentRef);
        }, ct);

    /// <summary>
    /// Builds one snapshot of the active document. Part documents get bodies and optionally faces,
    /// and assemblies get components. Both get the top part and the tree features with their own
    /// colour. Objects that cannot be read add to one Misses count instead of stopping the read.
    /// </summary>
    private ModelAppearance ReadCore(bool withFaces)
    {
        var doc = _session.Kompas.ActiveDocument3D() as ksDocument3D
                  ?? throw new InvalidOperationException("Нет активного 3D-документа.");
        object? outerRaw = null;
        try
        {
            var detail = doc.IsDetail();
            // The top part is fetched from the document here, and it is released together with the
            // document in finally.
            outerRaw = doc.GetPart((int)Part_Type.pTop_Part);
            if (outerRaw is not ksPart part)
            {
                throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
            }

            var misses = new Misses();
            var faceCount = 0;
            // Faces are enumerated only for a part document and only when withFaces is set;
            // otherwise faceCount stays 0.
            var faces = !detail || !withFaces ? [] : ReadOwnFaces(part, _session.Kompas, misses, out faceCount);
            // TryRead also disposes the slot, and a null result adds one miss.
            var whole = TryRead(new PartSlot(part, _session.Kompas, isTop: false));
            if (whole == null)
            {
                misses.Count++;
            }
            return new ModelAppearance
            {
                IsAssembly = !detail,
                Part = whole,
                Bodies = detail ? ReadBodies(part, misses) : [],
                Features = ReadOwnFeatures(part, _session.Kompas, misses),
                Faces = faces,
                FaceCount = faceCount,
                Components = detail ? [] : ReadComponents(doc, _session.Kompas, misses),
                Unreadable = misses.Count,
                DocumentRef = SafeRef(doc),
            };
        }
        finally
        {
            ComHelper.Release(outerRaw);
            ComHelper.Release(doc);
        }
    }

    // --- Применение ---------------------------------------------------------

    /// <summary>Одно применение; слот освобождается в любом случае.</summary>
    private static AppearanceChange Apply(IColorSlot slot, string target,
        AppearanceRequest req, int inherit)
    {
        // using disposes the slot after ApplyCore returns or throws, releasing any API7 interface
        // an API5 slot fetched for maps.
        using var _ = slot;
        return ApplyCore(slot, target, req, inherit);
    }

    /// <summary>
    /// One write-and-verify cycle. It reads the current state, then either resets it or writes
    /// merged values, commits with Update, optionally writes maps, then rereads and compares. Each
    /// failure throws InvalidOperationException that starts with the target label, so batch
    /// messages can quote it.
    /// </summary>
    private static AppearanceChange ApplyCore(IColorSlot slot, string target,
        AppearanceRequest req, int inherit)
    {
        var before = slot.Read();
        // An object without optics, such as a sketch, is refused before anything is written.
        if (!before.HasOptics)
        {
            throw new InvalidOperationException(
                $"{target} не несёт цвета тела (эскиз, вспомогательный объект) — красить нечего. " +
                $"Цвет задаётся операции, телу, грани или детали.");
        }

        // A reset ignores colour, opacity, finish and maps. It only switches useColor to inherit,
        // which every caller in this class passes as UseSource.
        if (req.Reset)
        {
            // Сброс подтверждается перечитанным useColor.
            slot.SetUseColor(inherit);
            if (!slot.Update())
            {
                throw new InvalidOperationException(
                    $"{target}: КОМПАС не принял сброс цвета (Update вернул FALSE).");
            }

            // ReadBack is used instead of TryRead, so a failed reread reports that the write may
            // have happened rather than returning null.
            var cleared = ReadBack(slot, target);
            // A reread useColor other than the requested one means KOMPAS kept the object's own
            // colour.
            if (cleared.UseColor != inherit)
            {
                throw new InvalidOperationException(
                    $"{target}: сброс не принят — объект по-прежнему со своим цветом " +
                    $"{AppearanceColor.Format(cleared.Color)}.");
            }

            return new AppearanceChange(target, before, cleared);
        }

        // Unset request fields keep current values. A request with only Opacity 0.5 rewrites the
        // current colour and optics together with the new opacity.
        var color = req.Color ?? before.Color;
        var opacity = req.Opacity ?? before.Opacity;
        // A finish recomputes optics through AppearanceOptics.For from the current optics; without
        // one the optics are written back unchanged.
        var optics = req.Finish is { } f ? AppearanceOptics.For(f, before.Optics) : before.Optics;

        // An inherited object is switched to its own colour before the write. The later readback
        // demands Own in most cases, and RollBack restores inheritance if the write is rejected.
        if (!before.Own)
        {
            slot.SetUseColor(UseOwn);
        }

        // Write returns the SetAdvancedColor result; on FALSE the message is extended by
        // RollBack's note.
        if (!slot.Write(color, opacity, optics))
        {
            throw new InvalidOperationException(
                $"{target}: КОМПАС отверг цвет (SetAdvancedColor вернул FALSE)." + RollBack(slot, before));
        }

        // A FALSE from Update is accepted only for a PartSlot marked IsTop. Any other slot rolls
        // back and throws.
        if (!slot.Update() && slot is not PartSlot { IsTop: true })
        {
            throw new InvalidOperationException(
                $"{target}: КОМПАС не применил цвет (Update вернул FALSE)." + RollBack(slot, before));
        }

        // placed stays empty unless maps are written, and CheckMaps then has no placements to
        // compare.
        IReadOnlyDictionary<ksTextureTypeEnum, MapPlacement> placed =
            new Dictionary<ksTextureTypeEnum, MapPlacement>();
        if (req.TouchesMaps)
        {
            try
            {
                // before.Own tells WriteMaps whether existing placements are worth keeping.
                placed = WriteMaps(slot, target, req, before.Own);
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
            {
                // Colour and finish are already committed when the maps fail, so the message says
                // so. For an object that inherited its colour before, it points to reset=true.
                var note = before.Own
                    ? " Цвет и отделка к этому моменту уже записаны."
                    : " Цвет и отделка уже записаны, и объект стал «своим» — вернуть наследование: reset=true.";
                // The matched phrase is the one WriteMaps uses when its second Update rejects
                // tiling and layout.
                if (ex is InvalidOperationException && ex.Message.Contains("плитку или раскладку", StringComparison.Ordinal))
                {
                    note += " Файлы карт записаны, а их плитка и раскладка сброшены КОМПАС к 100 мм и 0 — повторите вызов.";
                }
                throw new InvalidOperationException(ex.Message + note, ex);
            }
        }

        var after = ReadBack(slot, target);
        // mustOwn is false only when a map is cleared and none is set. Example: texture File null
        // and no cutout gives clearsMap true, setsMap false, mustOwn false, so the object may read
        // back as inherited. A request that sets a map, or touches no map at all, must read back
        // as own.
        var clearsMap = req.Texture is { File: null } || req.Cutout is { File: null };
        var setsMap = req.Texture is { File: not null } || req.Cutout is { File: not null };
        var mustOwn = setsMap || !clearsMap;
        // Colour must match exactly, and opacity must match within 1e-6.
        if (after.Color != color || Math.Abs(after.Opacity - opacity) > 1e-6
            || (mustOwn && !after.Own))
        {
            throw new InvalidOperationException(
                $"{target}: КОМПАС не подтвердил запись — просили {AppearanceColor.Format(color)}, непрозрачность {opacity:0.##}, " +
                $"прочитано {AppearanceColor.Format(after.Color)}, {after.Opacity:0.##}" +
                $"{(after.Own ? "." : ", и цвет остался унаследованным.")}");
        }

        if (req.Finish is { } finish)
        {
            // Only diffuse, specularity and shininess are compared, each within 0.001; ambient and
            // emission are not checked.
            var diff = Math.Abs(after.Optics.Diffuse - optics.Diffuse);
            var spec = Math.Abs(after.Optics.Specularity - optics.Specularity);
            var shine = Math.Abs(after.Optics.Shininess - optics.Shininess);
            if (diff > 0.001 || spec > 0.001 || shine > 0.001)
            {
                throw new InvalidOperationException(
                    $"{target}: КОМПАС не подтвердил отделку {AppearanceText.FinishName(finish)} — " +
                    $"прочитано: диффузия {after.Optics.Diffuse:0.##}, зеркальность {after.Optics.Specularity:0.##}, " +
                    $"блеск {after.Optics.Shininess:0.##}.");
            }
        }

        if (req.TouchesMaps)
        {
            // The reread texture state is checked against both the requested files and the
            // placements WriteMaps returned.
            CheckMaps(target, req, after.Texture, placed);
        }

        return new AppearanceChange(target, before, after);
    }

    /// <summary>Записывает файлы карт, затем плитку и раскладку тех карт, что несут файл.
    /// Не заданные в запросе размер и раскладка берутся из прежней раскладки карты, а для
    /// рельефа и выреза — из раскладки рисунка. Возвращает записанную раскладку по видам карт.</summary>
    private static Dictionary<ksTextureTypeEnum, MapPlacement> WriteMaps(IColorSlot slot, string target,
        AppearanceRequest req, bool wasOwn)
    {
        // For a body, Textures is the colour parameter itself. For API5 objects it is the
        // interface transferred on first access.
        var tp = slot.Textures
                 ?? throw new InvalidOperationException($"{target}: объект не отдал ITexturesParam — текстуру задать нечем.");
        // When the texture parameter is also an IColorParam7, its UseColor is set to own before
        // any file is written.
        if (tp is IColorParam7 cp)
        {
            cp.UseColor = (ksUseColorEnum)UseOwn;
        }

        // Раскладка карт до записи — чтобы сохранить её у перезаписываемых карт.
        var before = new Dictionary<ksTextureTypeEnum, MapPlacement>();
        // Existing placements are recorded only for an object that already had its own colour, and
        // only for maps that carry a file.
        if (wasOwn)
        {
            foreach (var kind in AllMaps)
            {
                if (!string.IsNullOrEmpty(tp.get_TextureFileName(kind)))
                {
                    before[kind] = Placement(tp, kind);
                }
            }
        }

        // A picture request writes both the picture and the relief file. A null File or Relief
        // becomes an empty string, which clears that map, so a picture without relief also clears
        // an existing relief.
        if (req.Texture is { } picture)
        {
            tp.set_TextureFileName(ksTextureTypeEnum.ksTextureMap, picture.File ?? "");
            tp.set_TextureFileName(ksTextureTypeEnum.ksTextureRelief, picture.Relief ?? "");
        }
        if (req.Cutout is { } cutout)
        {
            tp.set_TextureFileName(ksTextureTypeEnum.ksTextureCutout, cutout.File ?? "");
        }

        // The files are committed before any size or offset is written.
        if (!tp.Update())
        {
            throw new InvalidOperationException(
                $"{target}: КОМПАС отверг карту (ITexturesParam.Update вернул FALSE) — файл не читается как картинка?");
        }

        // Плитка и раскладка пишутся после записи файлов.
        var placed = Written(tp, req);
        // When nothing carries a file, as in a request that only clears maps, tiling is skipped
        // and an empty plan is returned.
        if (placed.Count == 0)
        {
            (tp as IModelObject)?.Update();
            return new Dictionary<ksTextureTypeEnum, MapPlacement>();
        }

        // One size sets both width and height of every written map. The texture size wins over the
        // cutout size when both are given.
        var size = req.Texture?.Size ?? req.Cutout?.Size;
        // layout supplies offsets and angle for every written map. anchor is the picture's current
        // placement, taken only when the picture is not being rewritten but still has a file.
        var layout = req.Layout;
        // Рельеф и вырез без своей прежней раскладки наследуют раскладку рисунка.
        var anchor = (placed.Contains(ksTextureTypeEnum.ksTextureMap) ||
                      string.IsNullOrEmpty(tp.get_TextureFileName(ksTextureTypeEnum.ksTextureMap)))
            ? null
            : Placement(tp, ksTextureTypeEnum.ksTextureMap);
        var after = new Dictionary<ksTextureTypeEnum, MapPlacement>();
        // Written puts the picture first, so anchor is replaced by the picture's new placement
        // before relief and cutout are handled. Example: picture and relief written with size 50,
        // no layout and no earlier placements. The picture keeps its current offsets and becomes
        // 50×50, and the relief then takes those offsets and angle and also becomes 50×50.
        foreach (var kind in placed)
        {
            // Fallback order: the kind's own earlier placement, then the anchor for relief or
            // cutout, then whatever the parameter reports now.
            var keep = before.GetValueOrDefault(kind);
            keep ??= (kind == ksTextureTypeEnum.ksTextureMap ? null : anchor) ?? Placement(tp, kind);
            var width = size ?? keep.Width;
            var height = size ?? keep.Height;
            var offsetX = layout?.OffsetX ?? keep.OffsetX;
            var offsetY = layout?.OffsetY ?? keep.OffsetY;
            var angle = layout?.Angle ?? keep.Angle;
            var placement = new MapPlacement(width, height, offsetX, offsetY, angle);

            tp.set_TextureWidth(kind, width);
            tp.set_TextureHeight(kind, height);
            tp.set_TextureDx(kind, offsetX);
            tp.set_TextureDy(kind, offsetY);
            tp.set_TextureAngle(kind, angle);
            after[kind] = placement;
            if (kind == ksTextureTypeEnum.ksTextureMap)
            {
                anchor = placement;
            }
        }

        // Second commit, for tiling only. Its message contains the phrase ApplyCore checks to add
        // the note about the tiling being reset.
        if (!tp.Update())
        {
            throw new InvalidOperationException(
                $"{target}: КОМПАС не принял плитку или раскладку карт (ITexturesParam.Update вернул FALSE).");
        }

        (tp as IModelObject)?.Update();
        // The returned plan is exactly what CheckMaps expects to read back.
        return after;
    }

    /// <summary>Раскладка карты из ITexturesParam.</summary>
    private static MapPlacement Placement(ITexturesParam tp, ksTextureTypeEnum kind)
        => new(tp.get_TextureWidth(kind), tp.get_TextureHeight(kind),
            tp.get_TextureDx(kind), tp.get_TextureDy(kind), tp.get_TextureAngle(kind));

    /// <summary>Раскладка карты из перечитанного TextureState (CheckMaps).</summary>
    private static MapPlacement? Placement(TextureState? t, ksTextureTypeEnum kind) => t is null ? null
        : kind switch
        {
            ksTextureTypeEnum.ksTextureMap => new MapPlacement(t.Width, t.Height, t.OffsetX, t.OffsetY, t.Angle),
            ksTextureTypeEnum.ksTextureRelief => new MapPlacement(t.ReliefWidth, t.ReliefHeight,
                t.ReliefOffsetX, t.ReliefOffsetY, t.ReliefAngle),
            _ => new MapPlacement(t.CutoutWidth, t.CutoutHeight,
                t.CutoutOffsetX, t.CutoutOffsetY, t.CutoutAngle),
        };

    /// <summary>Карты, которым пишутся плитка и раскладка: заданный рисунок вместе со своим
    /// рельефом, заданный вырез — из них только те, что после записи несут файл.</summary>
    private static List<ksTextureTypeEnum> Written(ITexturesParam tp, AppearanceRequest req)
    {
        // The order is picture, relief, cutout, which the anchor handling in WriteMaps relies on.
        var list = new List<ksTextureTypeEnum>();
        if (req.Texture is { File: not null })
        {
            list.Add(ksTextureTypeEnum.ksTextureMap);
            // Relief is included whenever the request names one, even as an empty string; the
            // final filter drops it if no file remains.
            if (req.Texture.Relief is not null)
            {
                list.Add(ksTextureTypeEnum.ksTextureRelief);
            }
        }

        if (req.Cutout is { File: not null })
        {
            list.Add(ksTextureTypeEnum.ksTextureCutout);
        }

        // The filter reads each file name back from the parameter after the first commit.
        return list.Where(k => !string.IsNullOrEmpty(tp.get_TextureFileName(k))).ToList();
    }

    /// <summary>Сверяет перечитанные файлы карт и их раскладку с запрошенными.</summary>
    private static void CheckMaps(string target, AppearanceRequest req, TextureState? got,
        IReadOnlyDictionary<ksTextureTypeEnum, MapPlacement> plan)
    {
        if (req.Texture is { } picture)
        {
            // A picture with null File means clear. Any remaining picture file or relief file
            // fails the check.
            if (picture.File is null)
            {
                if (got is { File.Length: > 0 } || got?.ReliefFile is not null)
                {
                    throw new InvalidOperationException($"{target}: текстура не снята — по-прежнему «{got!.File}».");
                }
            }
            else
            {
                // File names are compared ignoring case.
                if (got is null || !string.Equals(got.File, picture.File, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"{target}: КОМПАС не подтвердил текстуру — просили «{picture.File}», прочитано «{got?.File ?? "нет"}».");
                }

                // A missing relief on either side counts as empty, so no relief requested and none
                // read is a match.
                if (!string.Equals(got.ReliefFile ?? "", picture.Relief ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"{target}: рельеф не подтвердился — просили «{picture.Relief ?? "нет"}», прочитано «{got.ReliefFile ?? "нет"}».");
                }
            }
        }

        if (req.Cutout is { } cutout)
        {
            var cutoutFile = got?.CutoutFile;
            // The cutout uses the same empty-equals-null rule, which also covers a cutout that was
            // cleared.
            if (!string.Equals(cutoutFile ?? "", cutout.File ?? "", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"{target}: вырез не подтвердился — просили «{cutout.File ?? "нет"}», прочитано «{cutoutFile ?? "нет"}».");
            }
        }

        foreach (var (kind, want) in plan)
        {
            var now = Placement(got, kind);
            // Near scales its tolerance with the expected value: for 200 the difference may be
            // 0.0002, for 0.5 it may be 1e-6. A null TextureState gives a null placement and
            // fails.
            if (now is null || !Near(now.Width, want.Width) || !Near(now.Height, want.Height)
                || !Near(now.OffsetX, want.OffsetX) || !Near(now.OffsetY, want.OffsetY) || !Near(now.Angle, want.Angle))
            {
                var what = kind switch
                {
                    ksTextureTypeEnum.ksTextureMap => "рисунка",
                    ksTextureTypeEnum.ksTextureRelief => "рельефа",
                    _ => "выреза",
                };
                throw new InvalidOperationException(
                    FormattableString.Invariant(
                        $"{target}: плитка и раскладка {what} не подтвердились — ждали {want.Width}×{want.Height} мм, ") +
                    FormattableString.Invariant(
                        $"сдвиг ({want.OffsetX}; {want.OffsetY}), поворот {want.Angle}°; прочитано ") +
                    (now is null
                        ? "нет карты."
                        : FormattableString.Invariant(
                            $"{now.Width}×{now.Height} мм, сдвиг ({now.OffsetX}; {now.OffsetY}), поворот {now.Angle}°.")));
            }
        }
    }

    /// <summary>Сравнение с относительным допуском.</summary>
    private static bool Near(double a, double b)
        => Math.Abs(a - b) <= 1e-6 * Math.Max(1, Math.Abs(b));

    /// <summary>Файлы и раскладка всех трёх карт (рисунок, рельеф, вырез); null — карт нет.</summary>
    private static TextureState? ReadTexture(ITexturesParam? tp)
    {
        // No texture parameter means no maps.
        if (tp == null)
        {
            return null;
        }

        var map = tp.get_TextureFileName(ksTextureTypeEnum.ksTextureMap);
        var relief = tp.get_TextureFileName(ksTextureTypeEnum.ksTextureRelief);
        var cutout = tp.get_TextureFileName(ksTextureTypeEnum.ksTextureCutout);
        // With all three file names empty the result is also null, so placement values alone never
        // produce a TextureState.
        if (string.IsNullOrEmpty(map) && string.IsNullOrEmpty(relief) && string.IsNullOrEmpty(cutout))
        {
            return null;
        }

        // The picture file becomes an empty string when absent, while relief and cutout become
        // null. Each placement is read even for maps without a file.
        return new TextureState(map ?? "",
            tp.get_TextureWidth(ksTextureTypeEnum.ksTextureMap),
            tp.get_TextureHeight(ksTextureTypeEnum.ksTextureMap),
            string.IsNullOrEmpty(relief) ? null : relief)
        {
            ReliefWidth = tp.get_TextureWidth(ksTextureTypeEnum.ksTextureRelief),
            ReliefHeight = tp.get_TextureHeight(ksTextureTypeEnum.ksTextureRelief),
            ReliefOffsetX = tp.get_TextureDx(ksTextureTypeEnum.ksTextureRelief),
            ReliefOffsetY = tp.get_TextureDy(ksTextureTypeEnum.ksTextureRelief),
            ReliefAngle = tp.get_TextureAngle(ksTextureTypeEnum.ksTextureRelief),
            OffsetX = tp.get_TextureDx(ksTextureTypeEnum.ksTextureMap),
            OffsetY = tp.get_TextureDy(ksTextureTypeEnum.ksTextureMap),
            Angle = tp.get_TextureAngle(ksTextureTypeEnum.ksTextureMap),
            CutoutFile = string.IsNullOrEmpty(cutout) ? null : cutout,
            CutoutWidth = tp.get_TextureWidth(ksTextureTypeEnum.ksTextureCutout),
            CutoutHeight = tp.get_TextureHeight(ksTextureTypeEnum.ksTextureCutout),
            CutoutOffsetX = tp.get_TextureDx(ksTextureTypeEnum.ksTextureCutout),
            CutoutOffsetY = tp.get_TextureDy(ksTextureTypeEnum.ksTextureCutout),
            CutoutAngle = tp.get_TextureAngle(ksTextureTypeEnum.ksTextureCutout),
        };
    }

    /// <summary>Возвращает наследование цвета после неудачной записи; результат —
    /// дополнение к сообщению об ошибке.</summary>
    private static string RollBack(IColorSlot slot, AppearanceState before)
    {
        // An object that already had its own colour needs no restoring, and the empty string adds
        // nothing to the message.
        if (before.Own)
        {
            return "";
        }

        try
        {
            // Restores the earlier useColor and commits. The result of Update is not checked; the
            // reread decides which note is returned.
            slot.SetUseColor(before.UseColor);
            slot.Update();
            return slot.Read().UseColor == before.UseColor
                ? ""
                : " Вернуть наследование не удалось — объект остался «своим».";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes a message suffix, so the caller still
            // throws its original error.
            return $" Вернуть наследование не удалось ({ex.Message}) — объект мог остаться «своим».";
        }
    }

    private static AppearanceState ReadBack(IColorSlot slot, string target)
    {
        try
        {
            // Only COM and InvalidOperation failures are rewrapped. Their message says the write
            // went through but the object's state is unknown.
            return slot.Read();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            throw new InvalidOperationException(
                $"{target}: запись прошла, но перечитать её не удалось ({ex.Message}) — " +
                "состояние объекта неизвестно; сверьтесь с describe_model(sections=appearance).", ex);
        }
    }

    private static int SafeRef(ksDocument3D doc)
    {
        try
        {
            // Any exception gives 0, so the reference never stops a read.
            return doc.reference;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    // --- Цель и объекты -----------------------------------------------------

    private void WithTopPart(Action<ksPart> action)
    {
        // PartLocator.TopPart supplies the part. It is released after the action even when the
        // action throws.
        var part = PartLocator.TopPart(_session);
        try
        {
            action(part);
        }
        finally
        {
            ComHelper.Release(part);
        }
    }

    /// <summary>Дерево построения детали с числом узлов. <paramref name="part"/> освобождает
    /// вызывающий.</summary>
    private static void WithTree(ksPart part, Action<ksFeatureCollection, int> action)
    {
        // When GetFeature does not return a ksFeature, the part itself is tried as one. A missing
        // collection throws InvalidOperationException, which ReadOwnFeatures counts as a single
        // miss.
        var raw = part.GetFeature();
        object? tree = null;
        try
        {
            tree = ((raw as ksFeature) ?? (part as ksFeature))?.SubFeatureCollection(true, false);
            if (tree is not ksFeatureCollection collection)
            {
                throw new InvalidOperationException("Дерево построения недоступно.");
            }
            // The node count is read once and passed on, so callers bound their loops and indices
            // by the same value.
            action(collection, collection.GetCount());
        }
        finally
        {
            ComHelper.Release(tree);
            ComHelper.Release(raw);
        }
    }

    /// <summary>Объект узла дерева как ksEntity вместе с именем узла.</summary>
    private static void WithTreeEntity(ksFeatureCollection tree, int index,
        Action<ksEntity, string> action)
    {
        var raw = tree.GetByIndex(index);
        object? obj = null;
        try
        {
            if (raw is not ksFeature node)
            {
                throw new InvalidOperationException($"Узел #{index} прочитать не удалось.");
            }
            // The name is read before GetObject so the error below can quote it.
            var name = ComHelper.SafeStr(() => node.name);
            obj = node.GetObject();
            if (obj is not ksEntity entity)
            {
                throw new InvalidOperationException(
                    $"Узел #{index} «{name}» не отдал объект (GetObject) — красить нечего.");
            }
            // The entity is valid only inside the action; the object and the node are released
            // afterwards.
            action(entity, name);
        }
        finally
        {
            ComHelper.Release(obj);
            ComHelper.Release(raw);
        }
    }

    /// <summary>Тело по индексу как слот API7 (<c>IBody7</c> + <c>IColorParam7</c>).</summary>
    private T WithBody<T>(ksBodyCollection bodies, int index, Func<IColorSlot, T> action)
    {
        var raw = bodies.GetByIndex(index);
        object? api7 = null;
        try
        {
            // The API5 body is converted through TransferInterface, and the result must expose
            // both IBody7 and IColorParam7.
            api7 = _session.Kompas.TransferInterface(raw, 2, 0);
            if (api7 is not IBody7 body || api7 is not IColorParam7 color)
            {
                throw new InvalidOperationException(
                    $"Тело [{index}] не отдало IColorParam7 — цвет телу задать нечем.");
            }
            // BodySlot's Dispose does nothing, so the release in finally is what frees the
            // converted interface. The action's result is returned before that release.
            return action(new BodySlot(body, color));
        }
        finally
        {
            ComHelper.Release(api7);
            ComHelper.Release(raw);
        }
    }

    private static void RequireRange(int index, int count, string what, string source)
    {
        // Example: index 7 with 5 objects reports the range [0; 4]; with none, the message says
        // the model has none. source names the call that lists valid indices.
        if (index >= count)
        {
            throw new ArgumentOutOfRangeException(nameof(index),
                count == 0 ? $"Индекс {what} {index}: в модели их нет." :
                    $"Индекс {what} {index} вне диапазона [0; {count - 1}]. Сверьтесь с {source}.");
        }
    }

    private static string Label(string what, int index, string name)
    {
        // A trailing '#' joins the index directly, as in "Узел #3"; otherwise the index goes in
        // brackets, as in "Компонент [3]". A non-empty name is added in «».
        var label = what.EndsWith('#') ? $"{what}{index}" : $"{what} [{index}]";
        return string.IsNullOrEmpty(name) ? label : $"{label} «{name}»";
    }

    // --- Чтение -------------------------------------------------------------

    private IReadOnlyList<AppearanceItem> ReadBodies(ksPart part, Misses misses)
    {
        var raw = part.BodyCollection();
        try
        {
            if (raw is not ksBodyCollection bodies)
            {
                misses.Count++;
                return [];
            }

            var list = new List<AppearanceItem>();
            // Each body is visited, with GetCount called on each pass. A body that fails
            // conversion or reading counts one miss, and readable bodies are listed whatever their
            // useColor.
            for (var index = 0; index < bodies.GetCount(); index++)
            {
                AppearanceState? state;
                try
                {
                    // TryRead disposes the slot inside WithBody's callback.
                    state = WithBody(bodies, index, slot => TryRead(slot));
                }
                catch (InvalidOperationException)
                {
                    state = null;
                }

                if (state != null)
                {
                    list.Add(new AppearanceItem(index, null, state));
                }
                else
                {
                    misses.Count++;
                }
            }
            return list;
        }
        finally
        {
            ComHelper.Release(raw);
        }
    }

    private static IReadOnlyList<AppearanceItem> ReadOwnFeatures(ksPart part, KompasObject kompas, Misses misses)
    {
        var list = new List<AppearanceItem>();
        try
        {
            WithTree(part, (tree, count) =>
            {
                // Only nodes with their own colour and with optics are listed. A node whose colour
                // read fails counts one miss, while nodes that cannot be read or give no object
                // are skipped without a count.
                for (var index = 0; index < count; index++)
                {
                    try
                    {
                        WithTreeEntity(tree, index, (entity, name) =>
                        {
                            var state = TryRead(new EntitySlot(entity, kompas));
                            if (state == null)
                            {
                                misses.Count++;
                                return;
                            }
                            if (state.Own && state.HasOptics)
                            {
                                list.Add(new AppearanceItem(index, name, state));
                            }
                        });
                    }
                    catch (InvalidOperationException)
                    {
                        // узел не прочитан или не отдал объект — пропускается
                    }
                }
            });
        }
        catch (InvalidOperationException)
        {
            // A tree that cannot be obtained counts as one miss, and the list stays empty.
            misses.Count++;
        }
        return list;
    }

    private static IReadOnlyList<AppearanceItem> ReadOwnFaces(ksPart part, KompasObject kompas, Misses misses,
        out int faceCount)
    {
        // faceCount becomes the full collection size, so FaceCount shows how many faces exist
        // while Faces holds only those with their own colour.
        faceCount = 0;
        var raw = part.EntityCollection((short)ksObj3dTypeEnum.o3d_face);
        try
        {
            if (raw is not ksEntityCollection faces)
            {
                misses.Count++;
                return [];
            }

            faceCount = faces.GetCount();
            var list = new List<AppearanceItem>();
            for (var index = 0; index < faceCount; index++)
            {
                var entityRaw = faces.GetByIndex(index);
                try
                {
                    // Items that are not ksEntity count as misses, just like faces whose colour
                    // cannot be read.
                    var state = entityRaw is ksEntity entity ? TryRead(new EntitySlot(entity, kompas)) : null;
                    if (state == null)
                    {
                        misses.Count++;
                        continue;
                    }
                    if (state.Own)
                    {
                        list.Add(new AppearanceItem(index, null, state));
                    }
                }
                finally
                {
                    ComHelper.Release(entityRaw);
                }
            }
            return list;
        }
        finally
        {
            ComHelper.Release(raw);
        }
    }

    private static IReadOnlyList<AppearanceItem> ReadComponents(ksDocument3D doc, KompasObject kompas, Misses misses)
    {
        // Unlike bodies, faces and features, each readable component is listed whether or not it
        // has its own colour.
        var raw = doc.PartCollection(true);
        try
        {
            if (raw is not ksPartCollection parts)
            {
                misses.Count++;
                return [];
            }

            var list = new List<AppearanceItem>();
            for (var index = 0; index < parts.GetCount(); index++)
            {
                object partRaw = parts.GetByIndex(index);
                try
                {
                    var state = partRaw is ksPart part ? TryRead(new PartSlot(part, kompas, isTop: false)) : null;
                    if (state == null)
                    {
                        misses.Count++;
                        continue;
                    }
                    // The component name is read through SafeStr.
                    list.Add(new AppearanceItem(index, ComHelper.SafeStr(() => ((ksPart)partRaw).name), state));
                }
                finally
                {
                    ComHelper.Release(partRaw);
                }
            }
            return list;
        }
        finally
        {
            ComHelper.Release(raw);
        }
    }

    /// <summary>
    /// COM and InvalidOperation failures both become null, which callers count as misses. The slot
    /// is disposed in every case, so callers must not use it again.
    /// </summary>
    private static AppearanceState? TryRead(IColorSlot slot)
    {
        try
        {
            return slot.Read();
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        finally
        {
            slot.Dispose();
        }
    }

    /// <summary>
    /// One map's tiling: width and height, the two offsets and the angle, as written to and read
    /// from ITexturesParam.
    /// </summary>
    private sealed record MapPlacement(double Width, double Height, double OffsetX, double OffsetY, double Angle);

    /// <summary>
    /// A class, so ReadCore, its helpers and the lambdas they run can all add to one shared count.
    /// </summary>
    private sealed class Misses
    {
        public int Count;
    }

    /// <summary>Цветовой параметр одного объекта модели: чтение, запись, переключатель
    /// наследования, применение и карты текстур.</summary>
    private interface IColorSlot : IDisposable
    {
        /// <summary>
        /// Read throws when the colour cannot be read, while Write and Update report rejection by
        /// returning false.
        /// </summary>
        AppearanceState Read();
        bool Write(int color, double opacity, AppearanceOptics o);
        void SetUseColor(int useColor);
        bool Update();
        /// <summary>
        /// Null when the object offers no texture parameter; WriteMaps then throws.
        /// </summary>
        ITexturesParam? Textures { get; }
    }

    private abstract class Api5Slot : IColorSlot
    {
        private object? _raw;
        private KompasObject _kompas;
        private object? _api7;
        /// <summary>
        /// _tried makes the transfer happen once per slot, even when it yields nothing usable.
        /// </summary>
        private bool _tried;

        protected Api5Slot(object api5, KompasObject kompas)
        {
            _raw = api5;
            _kompas = kompas;
        }

        public abstract AppearanceState Read();
        public abstract bool Write(int color, double opacity, AppearanceOptics o);
        public abstract void SetUseColor(int useColor);
        public abstract bool Update();

        public ITexturesParam? Textures
        {
            get
            {
                if (!_tried)
                {
                    _tried = true;
                    _api7 = _kompas.TransferInterface(_raw, 2, 0);
                }

                return _api7 as ITexturesParam;
            }
        }

        /// <summary>
        /// Only the transferred API7 interface is released; the wrapped API5 object belongs to the
        /// caller that created the slot.
        /// </summary>
        public void Dispose()
        {
            ComHelper.Release(_api7);
            _api7 = null;
        }

        /// <summary>Дополняет состояние картами текстур — у объекта со своим цветом
        /// (или всегда при <paramref name="always"/>) и только если он несёт цвет тела.</summary>
        protected AppearanceState WithTexture(AppearanceState s, bool always = false)
            => !(s.Own || always) || !s.HasOptics ? s : s with { Texture = ReadTexture(Textures) };
    }

    private sealed class EntitySlot : Api5Slot
    {
        private ksEntity _e;

        public EntitySlot(ksEntity e, KompasObject kompas) : base(e, kompas) => _e = e;

        /// <summary>
        /// Reads colour, optics and the raw useColor. Maps are added only for objects with their
        /// own colour and with optics.
        /// </summary>
        public override AppearanceState Read()
        {
            if (!_e.GetAdvancedColor(out var c, out var ambient, out var diffuse, out var specular,
                out var shininess, out var transparency, out var emission))
            {
                throw new InvalidOperationException($"GetAdvancedColor вернул FALSE.");
            }

            return WithTexture(new AppearanceState(c, transparency,
                new AppearanceOptics(ambient, diffuse, specular, shininess, emission), _e.useColor));
        }

        public override bool Write(int color, double opacity, AppearanceOptics o)
            => _e.SetAdvancedColor(color, o.Ambient, o.Diffuse, o.Specularity, o.Shininess, opacity, o.Emission);

        /// <summary>
        /// useColor is written as the plain int held by the constants.
        /// </summary>
        public override void SetUseColor(int useColor) => _e.useColor = useColor;
        public override bool Update() => _e.Update();
    }

    private sealed class PartSlot : Api5Slot
    {
        private ksPart _p;

        /// <summary>
        /// isTop only changes whether ApplyCore accepts a FALSE from Update.
        /// </summary>
        public PartSlot(ksPart p, KompasObject kompas, bool isTop = false) : base(p, kompas)
        {
            _p = p;
            IsTop = isTop;
        }

        /// <summary>Верхняя деталь документа (true) или компонент сборки (false); задаётся
        /// вызывающим.</summary>
        public bool IsTop { get; }

        public override AppearanceState Read()
        {
            if (!_p.GetAdvancedColor(out var c, out var ambient, out var diffuse, out var specular,
                out var shininess, out var transparency, out var emission))
            {
                throw new InvalidOperationException($"GetAdvancedColor вернул FALSE.");
            }

            // Отрицательный useColor читается как свой цвет.
            var useColor = _p.useColor;
            // always: true reads maps even when the part inherits its colour, as long as it has
            // optics.
            return WithTexture(new AppearanceState(c, transparency,
                new AppearanceOptics(ambient, diffuse, specular, shininess, emission),
                useColor < 0 ? UseOwn : useColor), always: true);
        }

        public override bool Write(int color, double opacity, AppearanceOptics o)
            => _p.SetAdvancedColor(color, o.Ambient, o.Diffuse, o.Specularity, o.Shininess, opacity, o.Emission);

        public override void SetUseColor(int useColor) => _p.useColor = useColor;
        public override bool Update() => _p.Update();
    }

    private sealed class BodySlot : IColorSlot
    {
        private IBody7 _body;
        private IColorParam7 _p;

        public BodySlot(IBody7 body, IColorParam7 p)
        {
            _body = body;
            _p = p;
        }

        /// <summary>
        /// The colour parameter also serves as the texture parameter when it implements
        /// ITexturesParam.
        /// </summary>
        public ITexturesParam? Textures => _p as ITexturesParam;

        /// <summary>
        /// Empty because WithBody releases the converted interface after the slot has been used.
        /// </summary>
        public void Dispose()
        {
        }

        public AppearanceState Read()
        {
            if (!_p.GetAdvancedColor(out var c, out var ambient, out var diffuse, out var specular,
                out var shininess, out var transparency, out var emission))
            {
                throw new InvalidOperationException($"GetAdvancedColor вернул FALSE.");
            }

            var s = new AppearanceState(c, transparency,
                new AppearanceOptics(ambient, diffuse, specular, shininess, emission), (int)_p.UseColor);
            // Maps are read only when the body has its own colour; unlike the API5 slots, this
            // does not also require optics.
            return s.Own ? s with { Texture = ReadTexture(Textures) } : s;
        }

        public bool Write(int color, double opacity, AppearanceOptics o)
            => _p.SetAdvancedColor(color, o.Ambient, o.Diffuse, o.Specularity, o.Shininess, opacity, o.Emission);

        /// <summary>
        /// The int is cast to ksUseColorEnum because the API7 property is typed.
        /// </summary>
        public void SetUseColor(int useColor) => _p.UseColor = (ksUseColorEnum)useColor;
        /// <summary>
        /// Changes are committed through the body rather than through the colour parameter.
        /// </summary>
        public bool Update() => _body.Update();
    }
}
