/*
 * Reports build errors and the built state of the active KOMPAS 3D document. The public methods
 * run their COM work on the dispatcher's STA thread. ReadErrors walks TopPart and its subfeatures
 * through the API7 tree. It tags component nodes with an index into the part's Parts collection,
 * but only when the names agree. CheckFeature turns failed or unregenerated nodes into
 * OperationError records. ReadState uses the API5 objects for the body count, volume, optional
 * bounding box and face count. COM objects are released in finally blocks, and failed property
 * reads fall back to defaults or null.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Kompas.Mcp.Core.Documents;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Query;
using Kompas.Mcp.Core.Threading;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;
using KompasAPI7;

namespace Kompas.Mcp.Core.Validation;

//Состояние построенной детали: ошибки дерева + 3D-интроспекция. Идёт через поток диспетчера (COM STA)
[SupportedOSPlatform("windows")]
public sealed class ValidationService
{
    private readonly KompasSession _session;
    private readonly KompasDispatcher _dispatcher;

    private const int KsFsRebuild = 2;     	// ksFeatureStateEnum.ksFsRebuild
    private const int MixMmKg = 17;        	// ksCalcMassInertiaParamType.mix_MM_KG
    // ksFeatureStateEnum: ksFsUndefined = $100, ksFsRedefined = $400
    private const int KsFsUndefined = 0x100; // 256
    private const int KsFsRedefined = 0x400; // 1024
    /// <summary>
    /// These are the FeatureType codes compared in IsComponentNode and IsContainerNode.
    /// </summary>
    private const int PartFeatureType = 104;
    private const int ContainerFeatureType = 143;
    private const ksTreeTypeEnum AllTreeKinds = 0;

    public ValidationService(KompasSession session, KompasDispatcher dispatcher)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    //Проход по дереву TopPart: ошибки построения
    public Task<IReadOnlyList<OperationError>> ValidatePartAsync(CancellationToken ct = default)
        => _dispatcher.InvokeAsync(() => ValidateCore(readState: false).Errors, ct);

    //Один вызов: ошибки дерева + состояние детали
    public Task<(IReadOnlyList<OperationError> Errors, PartBuildState? State)> ValidatePartWithStateAsync(
        bool withBox = false, CancellationToken ct = default, bool withFaces = false)
        => _dispatcher.InvokeAsync(() => ValidateCore(readState: true, withBox, withFaces), ct);

    //Только состояние детали, без прохода по дереву ошибок; не деталь или сбой — null
    public Task<PartBuildState?> ReadStateAsync(bool withBox, CancellationToken ct = default, bool withFaces = false)
        => _dispatcher.InvokeAsync(() =>
        {
            // ActiveDocument is read inside the dispatcher delegate and released in finally,
            // whether or not it is a part. Any exception, COM ones included, returns null instead
            // of faulting the task.
            IKompasDocument active = _session.Application.ActiveDocument;
            try
            {
                if (active is not IKompasDocument3D doc3d || !IsPart(doc3d)) return null;
                return ReadState(withBox, withFaces);
            }
            catch { return null; }
            finally { ComHelper.Release(active); }
        }, ct);

    //Ошибки дерева — для любого 3D-документа; состояние читается только у детали
    private (IReadOnlyList<OperationError> Errors, PartBuildState? State) ValidateCore(
        bool readState, bool withBox = false, bool withFaces = false)
    {
        // Unlike ReadStateAsync, a document that is not 3D throws here. The task from
        // ValidatePartAsync or ValidatePartWithStateAsync then faults with
        // InvalidOperationException.
        IKompasDocument active = _session.Application.ActiveDocument;
        try
        {
            if (active is not IKompasDocument3D doc3d)
                throw new InvalidOperationException("Активный документ не является 3D-документом.");

            var errors = ReadErrors(doc3d);
            // Errors are read for any 3D document. State is read only for a part, and it stays
            // null when readState is false.
            PartBuildState? state = readState && IsPart(doc3d) ? ReadState(withBox, withFaces) : null;
            return (errors, state);
        }
        finally
        {
            ComHelper.Release(active);
        }
    }

    //Ошибки по дереву TopPart: сам TopPart и все его подэлементы
    internal static IReadOnlyList<OperationError> ReadErrors(IKompasDocument3D doc3d)
    {
        if (doc3d.TopPart is not IFeature7 top)
            throw new InvalidOperationException("Не удалось получить TopPart как IFeature7.");

        try
        {
            var acc = new List<OperationError>();
            // TopPart is checked first, with no component index, and then each subfeature in tree
            // order.
            CheckFeature(top, acc);

            var componentNames = ComponentNames(top);
            // ordinal counts only component nodes, so the n-th component node is compared with the
            // n-th entry of Parts. For example, nodes [sketch, A, B] give A ordinal 0 and B
            // ordinal 1.
            int ordinal = 0;
            foreach (IFeature7 f in EnumerateSubFeatures(top))
            {
                try
                {
                    int? component = null;
                    bool isComponent = IsComponentNode(f);
                    if (isComponent) { component = MatchComponent(f, componentNames, ordinal); ordinal++; }
                    CheckFeature(f, acc, component, isComponent);
                }
                finally { ComHelper.Release(f); }
            }
            return acc;
        }
        finally
        {
            ComHelper.Release(top);
        }
    }

    //Узел-компонент сборки в дереве
    private static bool IsComponentNode(IFeature7 f)
    {
        // If FeatureType cannot be read, the node counts as not a component and is checked without
        // a component index.
        try { return (int)f.FeatureType == PartFeatureType; }
        catch { return false; }
    }

    //Имена компонентов из коллекции Parts верхней детали. Привязка проверяется по имени:
    //порядок узлов в дереве и порядок Parts могут расходиться, одна позиция врала бы.
    private static IReadOnlyList<string> ComponentNames(IFeature7 top)
    {
        if (top is not IPart7 part) return Array.Empty<string>();
        object? pc = null;
        try
        {
            pc = ComHelper.SafeObj(() => part.Parts);
            if (pc is not IParts7 parts) return Array.Empty<string>();
            int count;
            try { count = parts.Count; }
            catch { return Array.Empty<string>(); }   //коллекция недоступна — привязки не будет, но ошибки остаются
            var names = new List<string>(count);
            // An entry that is not IPart7 adds an empty name, which keeps list positions aligned
            // with Parts indices.
            for (int i = 0; i < count; i++)
            {
                var p = ComHelper.SafeObj(() => parts.get_Part(i));
                try { names.Add(p is IPart7 typed ? ComHelper.SafeStr(() => typed.Name) : ""); }
                finally { ComHelper.Release(p); }
            }
            return names;
        }
        finally { ComHelper.Release(pc); }
    }

    private static int? MatchComponent(IFeature7 f, IReadOnlyList<string> names, int ordinal)
    {
        // An ordinal out of range, an unreadable name or a name mismatch gives null, so a
        // misaligned tree leaves a component unindexed instead of wrongly indexed. For example,
        // names [A, B] with node B at ordinal 0 give null.
        if (ordinal < 0 || ordinal >= names.Count) return null;
        string fName;
        try { fName = f.Name ?? ""; } catch { return null; }
        return string.Equals(fName, names[ordinal], StringComparison.Ordinal) ? ordinal : null;
    }

    //Узел-контейнер без кода ошибки — не ошибка построения
    private static bool IsContainerNode(IFeature7 f)
    {
        try { return (int)f.FeatureType == ContainerFeatureType; }
        catch { return false; }
    }

    private static bool IsPart(IKompasDocument3D doc)
    {
        // Any failure to read or map the document type makes the document count as not a part, so
        // no state is read.
        try { return DocumentTypes.FromEnum(doc.DocumentType) == KompasDocumentType.Part; }
        catch { return false; }
    }

    //Состояние активной детали через API5: число тел, объём и по запросу габарит и число граней. Любой сбой — null
    private PartBuildState? ReadState(bool withBox, bool withFaces = false)
    {
        try
        {
            // State is read through the API5 ksDocument3D of the active document, separately from
            // the API7 document used for errors.
            var doc3d = _session.Kompas.ActiveDocument3D() as ksDocument3D;
            if (doc3d is null) return null;
            try
            {
                var part = doc3d.GetPart((int)Part_Type.pTop_Part) as ksPart;   //верхняя деталь
                if (part is null) return null;
                try
                {
                    var bodyColl = part.BodyCollection() as ksBodyCollection;
                    if (bodyColl is null) return null;
                    int bodies;
                    try { bodies = bodyColl.GetCount(); }
                    finally { ComHelper.Release(bodyColl); }

                    double? volume = null;
                    // Volume is computed only when at least one body exists. A part with no bodies
                    // therefore reports bodies 0 and volume null, not 0.
                    if (bodies > 0)
                    {
                        var mass = part.CalcMassInertiaProperties(MixMmKg) as ksMassInertiaParam;
                        if (mass is not null)
                        {
                            try { volume = mass.v; }
                            finally { ComHelper.Release(mass); }
                        }
                    }

                    BoundingBox? box = null;
                    // GetGabarit returns two opposite corners, and Min/Max orders them on each
                    // axis. For example, x1 = 10 and x2 = -5 give MinX -5 and MaxX 10.
                    if (withBox && part.GetGabarit(false, false, out double x1, out double y1, out double z1,
                                                   out double x2, out double y2, out double z2))
                        box = new BoundingBox
                        {
                            MinX = Math.Min(x1, x2), MinY = Math.Min(y1, y2), MinZ = Math.Min(z1, z2),
                            MaxX = Math.Max(x1, x2), MaxY = Math.Max(y1, y2), MaxZ = Math.Max(z1, z2),
                        };

                    int? faceCount = null;
                    if (withFaces)
                    {
                        object? faces = null;
                        try
                        {
                            faces = part.EntityCollection((short)Obj3dType.o3d_face);
                            if (faces is ksEntityCollection fc) faceCount = fc.GetCount();
                        }
                        catch (COMException) { }   //число граней остаётся неизвестным
                        finally { ComHelper.Release(faces); }
                    }

                    return new PartBuildState(bodies, volume, box, faceCount);
                }
                finally { ComHelper.Release(part); }
            }
            finally { ComHelper.Release(doc3d); }
        }
        catch
        {
            // A throw from GetPart, CalcMassInertiaProperties, GetGabarit or any other call sets
            // the whole state to null, even after the body count was read.
            return null;
        }
    }

    //3D-дерево IFeature7
    private static IEnumerable<IFeature7> EnumerateSubFeatures(IFeature7 root)
    {
        object? coll;
        try { coll = root.get_SubFeatures(AllTreeKinds, true, false); }
        catch { coll = null; }
        if (coll is null) yield break;

        try
        {
            // A failed get_SubFeatures call or a null result has already ended the sequence empty.
            // The result may be an object array or another enumerable. Elements that are not
            // IFeature7 are released at once; the yielded ones are released by the caller.
            switch (coll)
            {
                case object[] arr:
                    foreach (var o in arr)
                        if (o is IFeature7 f) yield return f;
                        else ComHelper.Release(o);
                    break;
                case System.Collections.IEnumerable enumerable:
                    foreach (var o in enumerable)
                        if (o is IFeature7 f) yield return f;
                        else ComHelper.Release(o);
                    break;
            }
        }
        finally
        {
            ComHelper.Release(coll);
        }
    }

    private static void CheckFeature(IFeature7 f, List<OperationError> acc, int? component = null, bool isComponent = false)
    {
        //Недоступное свойство оставляет значение по умолчанию: валиден, без ошибки, без флагов состояния
        bool valid = true; int err = 0; int state = 0;
        try { valid = f.Valid; } catch { }
        try { err = f.ObjectError; } catch { }
        try { state = f.State; } catch { }       //ksFeatureStateEnum: ksFsRebuild=2 → регенерация НЕ пройдена

        // These are bit tests on State. For example, State = 0x102 sets needsRebuild and
        // undefined, but not redefined.
        bool needsRebuild = (state & KsFsRebuild) != 0;
        // Неопределённость сама по себе ошибкой не считается: флаг лишь уточняет описание
        bool undefined = (state & KsFsUndefined) != 0;
        bool redefined = (state & KsFsRedefined) != 0;       // переопределённый элемент

        // A node fails only when it is not Valid, has a non-OK error code or needs a rebuild. The
        // undefined and redefined flags therefore only change the description of a node that
        // already fails for another reason.
        bool ok = valid && Errors3d.IsOk(err) && !needsRebuild;
        if (ok) return;

        //контейнер без кода ошибки — шум
        if (Errors3d.IsOk(err) && IsContainerNode(f)) return;

        string name;
        try { name = f.Name ?? string.Empty; } catch { name = string.Empty; }

        acc.Add(new OperationError
        {
            Name = name,
            ErrorCode = err,
            Description = Describe(err, valid, undefined, redefined, isComponent),
            Valid = valid,
            NeedsRebuild = needsRebuild,
            Undefined = undefined,
            Redefined = redefined,
            ComponentIndex = component,
            IsComponent = isComponent,
        });
    }

    private static string Describe(int err, bool valid, bool undefined, bool redefined, bool isComponent)
    {
        // A real error code takes priority, then redefined over undefined, then plain invalidity.
        // A node that fails only because it needs a rebuild, with an OK code, reaches the last
        // line and gets Errors3d.Describe of that OK code.
        if (!Errors3d.IsOk(err)) return Errors3d.Describe(err);
        if (redefined) return isComponent
            ? "положение переопределено: сопряжений больше, чем степеней свободы"
            : "эскиз переопределён: связей и размеров больше, чем нужно";
        if (undefined) return isComponent
            ? "положение не определено — компоненту не хватает сопряжений (это не ошибка построения)"
            : "эскиз не определён: не хватает размеров или связей (это не ошибка построения)";
        if (!valid) return "объект помечен невалидным, кода ошибки КОМПАС не дал";
        return Errors3d.Describe(err);
    }
}
