/*
 * Holds the build-session state for a part modeled through the KOMPAS COM API. Sketches and
 * features are kept in two dictionaries under text handles minted from the current BuildScope, and
 * COM work runs on the STA through KompasDispatcher. Helpers resolve the active document, the top
 * part and faces or edges by index, and they register tree nodes as features. When a handle is not
 * found, UnknownText explains why. ResetCore releases every stored COM reference, archives the
 * bound scope and starts the next generation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Threading;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Modeling;

[SupportedOSPlatform("windows")]
public sealed partial class PartModeler : IDisposable
{
    /// <summary>
    /// _scope is the current incarnation. ResetCore replaces it with one whose generation is one
    /// higher, so the first scope is generation 1.
    /// </summary>
    private PartModeler.BuildScope _scope = new(1); private const int MainLineStyle = 1; private const int AxisLineStyle = 3; private const int ConstructionLineStyle = 6;
    /// <summary>
    /// LiveHandlesShown caps how many handles Live lists, and ScopeHistoryKept caps how many
    /// retired scopes _pastScopes keeps for Stale's explanations.
    /// </summary>
    private const int LiveHandlesShown = 20; private const int ScopeHistoryKept = 32;
    private const uint EdgeLengthMm = 1u;
    private const short GroupModel = 0;
    private const short SplineOrder = 4;
    private const int PointStyle = 0;
    private const int TextLineArrType = 3;
    private const int TextItemArrType = 4;
    private const int FontItalicOn = 64;
    private const int FontBoldOn = 256;
    private const double JoinTolerance = 1e-06;
    private const int AllObjects = 0;
    private const int LineSegObj = 1;
    private const int CircleObj = 2;
    private const int ArcObj = 3;
    private const int TextObj = 4;
    private const int PointObj = 5;
    private const int BezierObj = 8;
    private const int ContourObj = 26;
    private const int PolylineObj = 31;
    private const int EllipseObj = 32;
    private const int NurbsObj = 33;
    private const int EllipseArcObj = 34;
    private const int RectangleObj = 35;
    private const short DocTypeFragment = 3;
    private const short DocRegimeBlind = 1;
    private readonly KompasSession _session; private readonly KompasDispatcher _dispatcher;
    /// <summary>
    /// Retired scopes in the order they were retired, oldest first; ResetCore trims from the front.
    /// </summary>
    private readonly List<PartModeler.BuildScope> _pastScopes = new();
    /// <summary>
    /// Handles are compared ordinally, so lookups match only character for character.
    /// </summary>
    private readonly Dictionary<string, PartModeler.SketchEntry> _sketches = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PartModeler.FeatureEntry> _features = new(StringComparer.Ordinal);

    public PartModeler(KompasSession session, KompasDispatcher dispatcher)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _guard = new ExclusiveGuard(_dispatcher);
    }

    /// <summary>Освободить все «живые» объекты построения и начать новую инкарнацию сессии.</summary>
    public Task ResetAsync(CancellationToken ct = default) => _dispatcher.InvokeAsync(ResetCore, ct);

    /// <summary>То же — для пути без диспатчера, на уже запущенном STA.</summary>
    public void ResetOnSta() => ResetCore();

    /// <summary>Структура параметров нужного типа из <c>GetParamStruct</c>; иначе — освобождение и отказ.</summary>
    private T NewParam<T>(Kompas6Constants.StructType2DEnum kind) where T : class
    {
        // A struct of the wrong type is released before the exception, so a mismatch leaks no COM
        // reference.
        var raw = _session.Kompas.GetParamStruct((short)kind);
        if (raw is T param) return param;
        ReleaseCom(raw);
        throw new InvalidOperationException($"GetParamStruct({kind}) вернул не {typeof(T).Name}.");
    }

    /// <summary>Активный 3D-документ или отказ, если его нет.</summary>
    private ksDocument3D ActiveDoc3D() =>
        ComHelper.As<ksDocument3D>(_session.Kompas.ActiveDocument3D())
        ?? throw new InvalidOperationException("Нет активного 3D-документа.");

    /// <summary>Вершинный компонент активного 3D-документа.</summary>
    private ksPart GetTopPart()
    {
        // The document reference is needed only to reach the part and is released in the finally.
        // The caller owns the returned part.
        var doc = ActiveDoc3D();
        try
        {
            return ComHelper.As<ksPart>(doc.GetPart((int)Part_Type.pTop_Part)) ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
        }
        finally { ReleaseCom(doc); }
    }

    private static EdgePicker.Result TrySelectEdgeByPoint(ksPart part, double x, double y, double z) =>
        EdgePicker.Pick(part, x, y, z);

    private static ksEntity SelectFaceByIndex(ksPart part, int faceIndex) =>
        SelectByIndex(part, Obj3dType.o3d_face, faceIndex, nameof(faceIndex),
            what: "грани", whats: "граней", source: "list_faces");

    private static ksEntity SelectEdgeByIndex(ksPart part, int edgeIndex) =>
        SelectByIndex(part, Obj3dType.o3d_edge, edgeIndex, nameof(edgeIndex),
            what: "ребра", whats: "рёбер", source: "list_edges");

    private static ksEntity SelectByIndex(
        ksPart part, Obj3dType type, int index, string parameter, string what, string whats, string source)
    {
        var entities = ComHelper.As<ksEntityCollection>(part.EntityCollection((short)type))
                      ?? throw new InvalidOperationException($"Не удалось получить коллекцию {whats}.");
        try
        {
            var count = entities.GetCount();
            // Bounds come from the live collection count. With 5 edges the valid indexes are 0 to
            // 4, and an empty collection shows the range [0; -1] in the message.
            if (index < 0 || index >= count)
                throw new ArgumentOutOfRangeException(parameter,
                    $"Индекс {what} вне диапазона [0; {count - 1}]. Сверьтесь с {source}.");
            // The returned entity belongs to the caller; only the collection is released here.
            return ComHelper.As<ksEntity>(entities.GetByIndex(index))
                         ?? throw new InvalidOperationException($"{char.ToUpperInvariant(what[0])}{what[1..]} по индексу не приводится к ksEntity.");
        }
        finally
        {
            ComHelper.Release(entities);
        }
    }

    private static ksEntity NewEntity(ksPart part, Obj3dType type, string? name)
    {
        // The name is normalized before NewEntity, so an invalid name fails before any COM object
        // exists. A null result leaves the entity's default name in place.
        var normalized = FeatureName.Normalize(name, nameof(name));
        var result = ComHelper.As<ksEntity>(part.NewEntity((short)type))
                     ?? throw new InvalidOperationException($"NewEntity({type}) вернул null.");
        try
        {
            if (normalized != null) result.name = normalized;
            return result;
        }
        catch
        {
            // If assigning the name throws, the new entity is released so the failure leaks no
            // reference.
            ReleaseCom(result);
            throw;
        }
    }

    private string Mint(BuildHandleKind kind)
    {
        // Binding is lazy, on the first handle minted in a scope, so a scope reset before any
        // handle stays unbound.
        EnsureScopeBound();
        return _scope.Next(kind).Text;
    }

    /// <summary>Привязать текущую инкарнацию к метке документа перед первым хендлом.</summary>
    private void EnsureScopeBound()
    {
        if (_scope.Bound) return;
        // The label may be null when no document name can be read; Bind receives it as is.
        _scope.Bind(ReadDocumentLabel());
    }

    /// <summary>Зарегистрировать операцию под новым хендлом; <paramref name="owned"/> освобождается вместе с ней.</summary>
    private string Register(ksEntity entity, ksEntity? owned = null)
    {
        var text = Mint(BuildHandleKind.Feature);
        // owned is stored with the entity, and ReleaseEntry releases both when the session resets.
        _features[text] = new FeatureEntry { Entity = entity, OwnedEntity = owned };
        return text;
    }

    /// <summary>Зарегистрировать операцию и вывести её объект из-под <paramref name="scope"/>:
    /// дальше им владеет сессия построения.</summary>
    private string RegisterOwned(ksEntity entity, ComScope scope)
    {
        var text = Register(entity);
        // Detach removes the entity from the ComScope so that disposing the scope does not release
        // a reference the session now holds.
        scope.Detach(entity);
        return text;
    }

    public string? RegisterApi7NodeOnSta(int minIndex, string? parameterNote = null, bool ownAuxiliary = false)
    {
        var doc = ActiveDoc3D();
        try
        {
            var part = doc.GetPart((int)Part_Type.pTop_Part) as ksPart
                       ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
            try
            {
                var feature = part.GetFeature() as ksFeature;
                if (feature == null) return null;
                try
                {
                    var tree = feature.SubFeatureCollection(true, false) as ksFeatureCollection;
                    if (tree == null) return null;
                    try
                    {
                        // A negative minIndex is clamped to 0. An empty range, such as first 5
                        // with last 4, registers nothing.
                        var first = Math.Max(minIndex, 0);
                        var last = tree.GetCount() - 1;
                        if (last < first) return null;

                        // Without a note, the newest node (last) is taken; with a note, the newest
                        // node in range that carries it.
                        var index = parameterNote == null ? last : NodeWithNote(tree, first, last, parameterNote);
                        if (index < 0) return null;
                        var entity = EntityAt(tree, index);
                        if (entity == null) return null;
                        ksEntity? auxiliary = null;
                        // An auxiliary entity is attached only when the range holds exactly two
                        // nodes, and it is the other node. For example, with first 7, last 8 and
                        // index 8, node 7 becomes the owned entity.
                        if (ownAuxiliary && last - first == 1)
                            auxiliary = EntityAt(tree, index == last ? first : last);
                        // Every earlier null return leaves nothing registered; here the feature
                        // handle is minted and returned.
                        return Register(entity, auxiliary);
                    }
                    finally { ReleaseCom(tree); }
                }
                finally { ReleaseCom(feature); }
            }
            finally { ReleaseCom(part); }
        }
        finally { ReleaseCom(doc); }
    }

    /// <summary>Последний узел дерева в диапазоне [<paramref name="floor"/>; <paramref name="last"/>]
    /// с пометкой <paramref name="note"/>; −1, если такого нет.</summary>
    private static int NodeWithNote(ksFeatureCollection tree, int floor, int last, string note)
    {
        // Scans backwards so that the most recent matching node wins.
        for (var i = last; i >= floor; i--)
        {
            var node = tree.GetByIndex(i);
            if (node == null) continue;
            try { if (FeatureParameterBinder.HasNotes(node, [note])) return i; }
            finally { ReleaseCom(node); }
        }
        return -1;
    }

    /// <summary>Объект узла дерева по индексу, если это <c>ksEntity</c>; иначе <c>null</c>.</summary>
    private static ksEntity? EntityAt(ksFeatureCollection tree, int index)
    {
        var node = tree.GetByIndex(index);
        if (node == null) return null;
        try
        {
            var raw = node.GetObject();
            // An object that is not a ksEntity is released and yields null; the node itself is
            // released either way.
            if (raw is ksEntity entity) return entity;
            ReleaseCom(raw);
            return null;
        }
        finally { ReleaseCom(node); }
    }

    /// <summary>Число узлов дерева детали — на STA.</summary>
    public int TreeCountOnSta()
    {
        var doc = ActiveDoc3D();
        try
        {
            // Without a top part the count is 0 rather than an error.
            if (doc.GetPart((int)Part_Type.pTop_Part) is not ksPart part) return 0;
            try { return FeatureParameterBinder.TreeCount(part); }
            finally { ReleaseCom(part); }
        }
        finally { ReleaseCom(doc); }
    }

    private string? ReadDocumentLabel()
    {
        object? document = null;
        object? part = null;
        try
        {
            // Uses the API7 application object; a missing or non-3D document yields null.
            document = _session.Application.ActiveDocument;
            if (document is not KompasAPI7.IKompasDocument3D document3d) return null;
            part = document3d.TopPart;
            // The top part's name is preferred, with the document name as fallback, and blank
            // values become null.
            if (part is KompasAPI7.IPart7 part7)
            {
                var name = ComHelper.SafeStr(() => part7.Name);
                if (name is { Length: > 0 }) return name;
            }
            var fileName = ComHelper.SafeStr(() => document3d.Name);
            return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
        }
        catch (Exception ex) when (ex is COMException or InvalidComObjectException or InvalidOperationException)
        {
            // Only COM and invalid-operation failures are mapped to null; other exceptions
            // propagate.
            return null;
        }
        finally { ReleaseCom(part); ReleaseCom(document); }
    }

    private SketchEntry RequireSketch(string handle)
    {
        if (!_sketches.TryGetValue(handle, out var sketch))
            throw Unknown(handle, BuildHandleKind.Sketch);
        return sketch;
    }

    /// <summary>Плоскость эскиза по хендлу — на STA, или <c>null</c>, если хендла в сессии нет.</summary>
    public Task<SketchPlane?> SketchPlaneAsync(string handle, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() => _sketches.TryGetValue(handle, out var s) ? s.Plane : null, ct);

    private ksEntity RequireFeature(string handle)
    {
        if (!_features.TryGetValue(handle, out var feature))
            throw Unknown(handle, BuildHandleKind.Feature);
        return feature.Entity;
    }

    /// <summary>Объект операции по хендлу — на STA.</summary>
    internal ksEntity FeatureEntityOnSta(string handle) => RequireFeature(handle);

    private SketchEntry RequireOpenSketch(string handle)
    {
        var sketch = RequireSketch(handle);
        // A null Editor marks a sketch that TryEndEdit has closed, so no geometry can be added to
        // it.
        if (sketch.Editor == null)
            throw new InvalidOperationException($"Эскиз {handle} уже закрыт — добавление геометрии невозможно.");
        return sketch;
    }

    /// <summary>Исключение о нераспознанном хендле.</summary>
    private Exception Unknown(string handle, BuildHandleKind? expected) =>
        new KeyNotFoundException(UnknownText(handle, expected));

    /// <summary>Текст сообщения о нераспознанном хендле; отделён от <see cref="Unknown"/>.</summary>
    private string UnknownText(string handle, BuildHandleKind? expected)
    {
        // Checks run in order: unparseable text, then wrong kind, then another scope or
        // generation, and only then a current-scope handle that is gone.
        if (!BuildHandles.TryParse(handle, out var parsed))
            return $"«{handle}» — не хендл: ожидается «sk_<область>_<инкарнация>_<номер>» для эскиза, «op_…» для операции. " +
                   $"Непрозрачный хендл из ответа инструмента («sk_…»/«op_…»), не число — help(topic=\"build-handles\") {Live()}";

        if (expected is { } kind && parsed.Kind != kind)
        {
            var got = parsed.Kind == BuildHandleKind.Sketch ? "эскиз" : "операцию";
            var need = kind == BuildHandleKind.Sketch ? "эскиза (sk_…)" : "операции (op_…)";
            return $"Хендл «{handle}» адресует {got}, а здесь нужен хендл {need}. {Live()}";
        }

        // A handle whose scope and generation both match the current scope was minted here, so its
        // absence means the object was removed.
        if (parsed.Scope != _scope.Scope || parsed.Generation != _scope.Generation)
            return Stale(handle, parsed);

        var noun = parsed.Kind == BuildHandleKind.Sketch ? "Эскиз" : "Операция";
        return $"{noun} «{handle}» в сессии построения не найден(а) — вероятно, уже удалён(а) " +
               $"(в том числе каскадом, вместе со своим эскизом). {Live()}";
    }

    /// <summary>Пояснение для хендла чужого процесса, другого документа или прошлой инкарнации сессии.</summary>
    private string Stale(string handle, BuildHandle parsed)
    {
        // Handles from another server process get their own message, and no history lookup is done
        // for them.
        if (!BuildHandles.IsOwnProcess(parsed.Scope))
            return $"Хендл «{handle}» здесь не действует: он выдан ДРУГИМ процессом MCP-сервера " +
                   $"(сервер с тех пор перезапускался). Состояние построения живёт в памяти сервера и перезапуск не " +
                   "переживает — сама модель в КОМПАС цела. Перечитайте её через describe_model(sections=tree) " +
                   $"и стройте заново. Сейчас идёт {_scope.Describe()}. {Live()}";

        // The archive is searched for a description of the scope that minted the handle. If that
        // scope has been trimmed away, a text is built from the parsed generation instead.
        var past = _pastScopes.FirstOrDefault(s => s.Scope == parsed.Scope && s.Generation == parsed.Generation);
        var then = past != null
            ? past.Describe()
            : $"инкарнация {parsed.Generation}{(parsed.Scope == _scope.Scope ? "" : ", другой документ")}";
        // A different scope means another document. The same scope with another generation means a
        // reset since the handle was issued.
        var cause = parsed.Scope != _scope.Scope
            ? $"создан в ДРУГОМ документе ({then})"
            : $"создан до сброса сессии построения ({then})";
        return $"Хендл «{handle}» здесь не действует: {cause}. " +
               $"Сейчас идёт {_scope.Describe()}. " +
               "Сессия построения сбрасывается при создании, открытии и закрытии документа — прежние хендлы после этого " +
               "мертвы. Перечитайте модель через describe_model(sections=tree) и постройте нужное заново. " +
               $"{Live()}";
    }

    /// <summary>Перечень живых хендлов сессии.</summary>
    public string DescribeLiveHandles() => Live();

    private string Live()
    {
        // Sketch and feature handles are merged and sorted by BuildHandles.OrderKey, with ties
        // broken ordinally, so the listing order is stable.
        var live = _sketches.Keys.Concat(_features.Keys)
                            .OrderBy(BuildHandles.OrderKey).ThenBy(h => h, StringComparer.Ordinal)
                            .ToList();
        if (live.Count == 0)
            return "Живых объектов в сессии построения сейчас нет.";
        var shown = string.Join(", ", live.Take(LiveHandlesShown));
        // With 23 live handles, 20 are listed and the text adds that 3 more exist.
        var more = live.Count > LiveHandlesShown ? $" и ещё {live.Count - LiveHandlesShown}" : "";
        return $"Живые хендлы сессии: {shown}{more}.";
    }

    /// <summary>Закрыть эскиз; отказ, если КОМПАС его не закрыл.</summary>
    /// <exception cref="InvalidOperationException">Эскиз остался открытым на редактирование.</exception>
    private void CloseSketchCore(string sketchId, SketchEntry s)
    {
        // On failure Editor stays set, so a later call on this handle retries closing.
        if (!TryEndEdit(s))
            throw new InvalidOperationException(SketchNotClosed(sketchId));
    }

    /// <summary>Завершить редактирование эскиза и освободить его редактор; <c>false</c> — эскиз не закрылся.</summary>
    private bool TryEndEdit(SketchEntry sketch)
    {
        // An already closed sketch counts as success, so closing twice is harmless.
        if (sketch.Editor == null) return true;
        // When EndEdit returns FALSE, NoSketchInEdit decides. If it reports true, the sketch is
        // treated as closed and its editor is released.
        if (!sketch.Definition.EndEdit() && !NoSketchInEdit())
            return false;
        ReleaseCom(sketch.Editor);
        sketch.Editor = null;
        return true;
    }

    private bool NoSketchInEdit()
    {
        // Only whether ActiveDocument3D returns an object is used. The reference is released at
        // once, and the local still holds the value that is tested.
        var raw = _session.Kompas.ActiveDocument3D();
        ReleaseCom(raw);
        return raw != null;
    }

    private static string SketchNotClosed(string sketchId) =>
        $"КОМПАС не закрыл эскиз {sketchId} (EndEdit = FALSE): эскиз ОСТАЛСЯ ОТКРЫТЫМ на редактирование, а пока он " +
        "открыт, КОМПАС не пускает ни в другой эскиз, ни в перестроение. Следующий вызов с этим хендлом " +
        "(операция по эскизу, sketch_update, feature_delete(" + sketchId + ")) попробует закрыть его снова.";

    private void ResetCore()
    {
        // Every stored COM reference is released before the dictionaries are cleared, so this
        // scope's handles become unknown.
        foreach (var sketch in _sketches.Values)
        {
            ReleaseEntry(sketch);
        }
        foreach (var feature in _features.Values)
        {
            ReleaseEntry(feature);
        }
        _sketches.Clear();
        _features.Clear();
        // Only a bound scope, one that minted a handle, is archived. The history then keeps the
        // newest 32, so 33 entries drop the oldest one.
        if (_scope.Bound) _pastScopes.Add(_scope);
        if (_pastScopes.Count > ScopeHistoryKept)
            _pastScopes.RemoveRange(0, _pastScopes.Count - ScopeHistoryKept);
        // The new scope gets the next generation, so handles minted earlier no longer match the
        // current scope.
        _scope = new BuildScope(_scope.Generation + 1);
    }

    /// <summary>Отпустить COM-оболочку.</summary>
    private static void ReleaseCom(object? comObject) => ComHelper.Release(comObject);

    private static void ReleaseEntry(SketchEntry sketch)
    {
        ReleaseCom(sketch.Editor);
        ReleaseCom(sketch.Definition);
        ReleaseCom(sketch.Entity);
        ReleaseCom(sketch.OwnedPlane);
    }

    private static void ReleaseEntry(FeatureEntry feature)
    {
        ReleaseCom(feature.Entity);
        ReleaseCom(feature.OwnedEntity);
    }

    /// <summary>Освободить объекты построения на STA, ожидая не дольше 5 секунд.</summary>
    public void Dispose()
    {
        // The Wait result is ignored, so Dispose returns after at most 5 seconds. Any exception
        // from scheduling or waiting is swallowed.
        try { _dispatcher.InvokeAsync(ResetCore).Wait(TimeSpan.FromSeconds(5)); }
        catch { }
    }

    /// <summary>Выдавливание или вырез по эскизу — на STA.</summary>
    public Task<string> ExtrudeAsync(
        string sketchId, ParameterInput depth, bool cut = false,
        bool forward = true, double draftAngle = 0, bool throughAll = false,
        ParameterInput thinThickness = default, ThinSide thinSide = ThinSide.Outward,
        string? name = null, CancellationToken ct = default, FeatureLinkReport? report = null,
        int? untilFace = null) =>
        _dispatcher.InvokeAsync(
            () => Extrude(sketchId, depth, cut, forward, draftAngle, thinThickness, thinSide,
                untilFace, throughAll, name, report), ct);

    /// <summary>Глубина «до поверхности» в направлении <paramref name="forward"/>: грань задаётся объектом глубины.</summary>
    private static void SetUntilFace(
        Func<bool, short, double, double, bool, bool> setSide, Func<bool, object, bool> setDepthObject,
        bool forward, double draftAngle, ksEntity target, int faceIndex)
    {
        // The side is set to end at a surface, with depth 0 and the given draft angle. The face is
        // then passed as the depth object.
        setSide(forward, (short)End_Type.etUpToSurfaceTo, 0, draftAngle, false);
        // Taking both setters as delegates keeps this routine independent of the concrete
        // definition type they belong to.
        if (!setDepthObject(forward, target))
            throw new InvalidOperationException(
                $"SetDepthObject(грань {faceIndex}) вернул FALSE.");
    }
}
