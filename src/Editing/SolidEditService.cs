/*
 * Edits the solid bodies of the active 3D document's top part through the KOMPAS API: splitting by
 * an offset plane, moving a body, Boolean operations and scaling. Each public operation runs
 * inside KompasDispatcher.InvokeAsync, resolves the document and top part through ActivePart, adds
 * one feature to a collection of the part's IModelContainer, calls Update on it and then rebuilds
 * the document. Bodies are addressed by index into the part's ResultBodies, except in scaling,
 * which indexes the API5 body collection. Splitting and scaling remove the feature they created
 * when a step fails, and Boolean and scaling release their COM references in finally blocks.
 */
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Threading;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;
using KompasAPI7;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Kompas.Mcp.Core.Editing;

/// <summary>
/// Правка трёхмерного состава детали: рассечение, перенос, булевы операции
/// и масштабирование тел.
/// </summary>
/// <remarks>
/// Тела читаются из расчётного состава верхней детали (<c>IPart7.ResultBodies</c>);
/// после каждой операции выполняется полный пересчёт (<c>RebuildDocument</c>).
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class SolidEditService
{
    /// <summary>
    /// Supplies both the API7 Application used by ActivePart and the API5 Kompas object used by
    /// BodiesByApi5 and CountBodies.
    /// </summary>
    private readonly KompasSession _session;
    /// <summary>
    /// Every public operation passes its whole body, together with the caller's cancellation token,
    /// to this dispatcher's InvokeAsync.
    /// </summary>
    private readonly KompasDispatcher _dispatcher;

    /// <summary>Создаёт сервис без побочных эффектов; все операции ленивы.</summary>
    public SolidEditService(KompasSession session, KompasDispatcher dispatcher)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>
    /// Рассекает тела детали плоскостью, построенной со смещением <paramref name="offset"/>
    /// от базовой плоскости <paramref name="basePlane"/> в направлении
    /// <paramref name="direction"/>.
    /// </summary>
    /// <returns>Габариты тел результата сразу после рассечения.</returns>
    public Task<IReadOnlyList<BodyBox>> SplitByPlaneAsync(
        BasePlane basePlane,
        double offset,
        bool direction = true,
        string? name = null,
        CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            // The name is checked before the plane is added, so a rejected name leaves the model
            // unchanged.
            var featureName = FeatureName.Normalize(name, nameof(name));
            // ActivePart throws InvalidOperationException when the active document is not 3D or
            // has no top part, so nothing has been added to the model at that point.
            var (doc3d, part) = ActivePart();
            // The offset plane enters the part's auxiliary geometry before the try block, so from
            // here on it exists in the tree and the catch below must remove it if any later step
            // fails.
            var oplane = (IPlane3DByOffset)((IPlanes3D)(part as IAuxiliaryGeomContainer
                    ?? throw new InvalidOperationException("Деталь не приводится к IAuxiliaryGeomContainer."))
                .Planes3D)
                .Add(ksObj3dTypeEnum.o3d_planeOffset);
            // Split stays null until SplitSolids.Add returns, so the rollback deletes a split node
            // only if one was actually created.
            ISplitSolid? split = null;
            try
            {
                // The base plane is the part's own default plane. PlaneType throws for an unknown
                // BasePlane value, and the new plane is then removed below.
                oplane.BasePlane = part.get_DefaultObject(PlaneType(basePlane));
                oplane.Offset = offset;
                oplane.Direction = direction;
                // A false Update means the plane could not be built; throwing here sends control
                // to the rollback, which removes the plane.
                if (!oplane.Update())
                    throw new InvalidOperationException("Не удалось построить секущую плоскость.");
                // Only the cutting object is assigned to the split feature here; the new offset
                // plane is what divides the bodies.
                split = ((ISplitSolids)ModelContainer(part).SplitSolids).Add();
                split.CutObjects = oplane;
                // The name is set before Update, so the feature is built under the requested name;
                // a null normalized name leaves the name untouched.
                if (featureName is not null)
                    ((IModelObject)split).Name = featureName;
                if (!split.Update())
                    throw new InvalidOperationException(
                        "SplitSolid.Update вернул FALSE (рассечение не удалось).");
            }
            catch
            {
                // Откат: несостоявшееся рассечение и его плоскость удаляются из дерева
                try { HoleService.DeleteNode(split?.Owner); } catch { }
                // Each cleanup step has its own try, so a failure in one neither skips the rest
                // nor replaces the original exception. The split, which references the plane, is
                // removed before the plane.
                try { HoleService.DeleteNode(oplane.Owner); } catch { }
                // The rebuild brings the model in line with the trimmed tree, and the bare throw
                // then rethrows the original exception with its stack.
                try { doc3d.RebuildDocument(); } catch { }
                throw;
            }
            // The rebuild comes before BodyBoxes, so the boxes read from ResultBodies describe the
            // bodies produced by the split.
            doc3d.RebuildDocument();
            return BodyBoxes(part);
        }, ct);

    /// <summary>
    /// Переносит тело в пространстве: система координат тела от стартовой ориентации
    /// получает сдвиг (<paramref name="dx"/>, <paramref name="dy"/>, <paramref name="dz"/>).
    /// </summary>
    /// <returns>Завершается по <c>RebuildDocument</c>.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="bodyIndex"/> вне
    /// расчётного состава.</exception>
    public Task MoveBodyAsync(
        int bodyIndex,
        double dx = 0,
        double dy = 0,
        double dz = 0,
        string? name = null,
        CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            var (doc3d, part) = ActivePart();
            var bodies = ResultBodies(part);
            // Casting to uint turns a negative index into a large value, so one comparison rejects
            // both ends. With 3 bodies, -1 becomes 4294967295 and fails, and 3 fails as well.
            if ((uint)bodyIndex >= (uint)bodies.Count)
                throw new ArgumentOutOfRangeException(
                    nameof(bodyIndex), $"Индекс тела вне диапазона [0; {bodies.Count - 1}].");
            // A BodyReposition feature is added to the part's model container and pointed at the
            // chosen body from ResultBodies.
            var reposition =
                ((BodyReposition)((IBodyRepositions)ModelContainer(part).BodyRepositions).Add());
            reposition.RepositionBody = (IKompasAPIObject)bodies[bodyIndex];
            var position = reposition.Position;
            // Сдвиг задаётся положением системы координат тела от стартовой ориентации.
            position.SetStartingOrientation();
            // The offsets are written only after SetStartingOrientation, so the shift is measured
            // from that starting orientation of the body's coordinate system.
            position.X = dx;
            position.Y = dy;
            position.Z = dz;
            // The property pattern assigns a name only when Normalize returns a non-null value.
            if (FeatureName.Normalize(name, nameof(name)) is { } moveName)
                ((IModelObject)reposition).Name = moveName;
            // Update applies the shift; the document is rebuilt only after it succeeds.
            if (!reposition.Update())
                throw new InvalidOperationException("BodyReposition.Update вернул FALSE.");
            doc3d.RebuildDocument();
        }, ct);

    /// <summary>
    /// Булева операция Объединение: первое тело по <paramref name="bodyIndices"/>
    /// — <c>BaseObject</c>, остальные — <c>ModifyObjects</c>. Индексы не повторяются;
    /// если список не задан — берутся все тела по порядку расчётного состава.
    /// </summary>
    /// <returns>Число тел до и после операции.</returns>
    public Task<BooleanUnionResult> UnionAsync(
        IReadOnlyList<int>? bodyIndices = null,
        string? name = null,
        CancellationToken ct = default) =>
        BooleanAsync(BooleanOp.Union, bodyIndices, name, ct);

    /// <summary>
    /// Булева операция (объединение, вычитание, пересечение): для вычитания и пересечения
    /// <paramref name="bodyIndices"/> задаётся явно — первое тело база, остальные
    /// инструменты. При отказе <c>Update</c> сообщение дополняется описанием
    /// взаимного расположения тел.
    /// </summary>
    public Task<BooleanUnionResult> BooleanAsync(
        BooleanOp op,
        IReadOnlyList<int>? bodyIndices = null,
        string? name = null,
        CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            // Only Union may run without explicit indices. Subtract and Intersect need at least
            // two entries, so the caller chooses base and tools instead of getting them from body
            // order, and this check runs before any COM access.
            if (op != BooleanOp.Union
                && (bodyIndices is not { Count: >= 2 }))
                throw new ArgumentException(
                    $"op={op.ToString().ToLowerInvariant()} — задайте bodyIndices явно: первое тело — база, " +
                    $"остальные — инструменты (индексы из describe_model(sections=bodies)).",
                    nameof(bodyIndices));
            // The name is validated before the model is touched, so a rejected name adds no
            // feature.
            var normalizedName = FeatureName.Normalize(name, nameof(name));
            // These are declared outside the try so the finally can release whatever was obtained
            // before a failure. Bodies starts as an empty list, so the release loop also works
            // when ActivePart throws.
            IKompasDocument3D? doc3d = null;
            IPart7? part = null;
            var bodies = new List<IBody7>();
            object? container = null;
            IBoolean? boolean = null;
            try
            {
                (doc3d, part) = ActivePart();
                bodies = ResultBodies(part);
                var bodiesBefore = bodies.Count;
                var picked = Pick(bodies, bodyIndices);
                // Pick drops duplicates, so an explicit [1, 1] counts as one body and is an error
                // below. An implicit all-bodies request on a part with zero or one body returns
                // unchanged counts without adding any feature.
                if (picked.Count < 2)
                {
                    if (bodyIndices is { Count: > 0 })
                        throw new ArgumentException(
                            $"Для булевой операции нужно минимум два тела, а bodyIndices задаёт {picked.Count}.",
                            nameof(bodyIndices));
                    return new BooleanUnionResult(bodiesBefore, bodiesBefore);
                }
                container = ModelContainer(part).Booleans;
                boolean = ((IBooleans)container).Add();
                // The order of bodyIndices is kept, so [2, 0, 1] makes body 2 the base and bodies
                // 0 and 1 the modifiers.
                boolean.BaseObject = (IKompasAPIObject)bodies[picked[0]];
                boolean.ModifyObjects = picked.Skip(1).Select(i => (object)bodies[i]).ToArray();
                // Any other op value, Union included, maps to TYPE_UNION.
                boolean.BooleanType = op switch
                {
                    BooleanOp.Subtract => ksBooleanType.TYPE_DIFFERENCE,
                    BooleanOp.Intersect => ksBooleanType.TYPE_INTERSECTION,
                    _ => ksBooleanType.TYPE_UNION,
                };
                if (normalizedName is not null)
                    ((IModelObject)boolean).Name = normalizedName;
                // On failure the message is extended with BodyContact.Describe over the boxes of
                // only the picked bodies, keeping their original indices.
                if (!boolean.Update())
                    throw new InvalidOperationException(
                        $"Булева операция {op.ToString().ToLowerInvariant()}: Update вернул FALSE. " +
                        BodyContact.Describe(Boxes(bodies, picked)));
                doc3d.RebuildDocument();
                // The count after the operation comes from CountBodies, which returns null on any
                // failure instead of throwing, so a failed recount does not turn a finished
                // operation into an error.
                return new BooleanUnionResult(bodiesBefore, CountBodies());
            }
            finally
            {
                // Reached on every path, including the early return and failures before any COM
                // object was obtained, so some of these variables may still be null or empty here.
                ComHelper.Release(boolean);
                ComHelper.Release(container);
                foreach (var body in bodies) ComHelper.Release(body);
                ComHelper.Release(part);
                ComHelper.Release(doc3d);
            }
        }, ct);

    /// <summary>
    /// Масштабирует тела детали (все или одно по <paramref name="bodyIndex"/>) равномерно
    /// (<paramref name="scale"/>) либо по осям (<paramref name="scaleX"/>,
    /// <paramref name="scaleY"/>, <paramref name="scaleZ"/>) относительно точки
    /// <paramref name="center"/> или, если она не задана либо совпадает с началом
    /// координат, относительно начала координат детали.
    /// </summary>
    /// <returns>Фактически записанные коэффициенты, число тел и якорь масштабирования.</returns>
    public Task<ScaleResult> ScaleAsync(
        double? scale,
        double? scaleX,
        double? scaleY,
        double? scaleZ,
        Point3d? center = null,
        int? bodyIndex = null,
        string? name = null,
        CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            (var kx, var ky, var kz, var uniform) = ScaleFactors(scale, scaleX, scaleY, scaleZ);
            // ScaleFactors above and this Normalize both validate input before the capability
            // check, so bad arguments fail before any COM work.
            var title = FeatureName.Normalize(name, nameof(name));
            // The loaded interop is probed by name for IScaling3D and for
            // IModelContainer.Scalings3D, so an older interop gets a clear
            // InvalidOperationException before ScaleCore is entered.
            if (!KompasCapabilities.HasType("KompasAPI7.IScaling3D")
                || !KompasCapabilities.HasMember("KompasAPI7.IModelContainer", "Scalings3D"))
                throw new InvalidOperationException(
                    "Масштабирование тела: интерфейс IScaling3D не найден в подключённом интеропе " +
                    "КОМПАС (версия системы старше, чем нужно).");
            try
            {
                return ScaleCore(uniform, kx, ky, kz, center, bodyIndex, title);
            }
            // Отсутствие интерфейса в интеропе проявляется при компиляции ScaleCore.
            catch (TypeLoadException ex)
            {
                // Both load failures are rethrown with the same message as the capability check,
                // keeping the original exception as the inner one.
                throw new InvalidOperationException(
                    "Масштабирование тела: интерфейс IScaling3D не найден в подключённом интеропе " +
                    "КОМПАС (версия системы старше, чем нужно).", ex);
            }
            catch (MissingMemberException ex)
            {
                throw new InvalidOperationException(
                    "Масштабирование тела: интерфейс IScaling3D не найден в подключённом интеропе " +
                    "КОМПАС (версия системы старше, чем нужно).", ex);
            }
        }, ct);

    /// <summary>
    /// Канонизация коэффициентов масштабирования: один <c>scale</c> задают равномерно,
    /// либо хотя бы одну из <c>scaleX/Y/Z</c> — по осям (незаданные — единица);
    /// смешивать два способа нельзя, коэффициент должен быть конечным и больше нуля.
    /// </summary>
    public static (double Kx, double Ky, double Kz, bool Uniform) ScaleFactors(
        double? scale,
        double? scaleX,
        double? scaleY,
        double? scaleZ)
    {
        // Rejects null, NaN, infinities, zero and negative values; the message shows the value
        // that was received.
        static double Check(double? v, string what)
        {
            if (v is not { } d || !double.IsFinite(d) || d <= 0)
                throw new ArgumentException($"{what} должен быть больше нуля (получено {v}).");
            return d;
        }
        // A single given axis factor is enough to select per-axis mode.
        var anyAxis = scaleX is not null || scaleY is not null || scaleZ is not null;
        if (scale is not null && anyAxis)
            throw new ArgumentException(
                "Задайте либо scale (равномерно), либо scaleX/scaleY/scaleZ — не оба.");
        if (scale is null && !anyAxis)
            throw new ArgumentException(
                "Не задан коэффициент: нужен scale либо хотя бы одна из scaleX/scaleY/scaleZ.");
        // In uniform mode the one factor is copied to all three axes, so scale = 2 gives (2, 2, 2,
        // true).
        if (scale is not null)
        {
            var v = Check(scale, nameof(scale));
            return (v, v, v, true);
        }
        // Omitted axes default to 1 before Check, so scaleX = 2 alone gives (2, 1, 1, false); an
        // explicit zero or negative value on any axis still throws.
        return (Check(scaleX ?? 1, nameof(scaleX)),
                Check(scaleY ?? 1, nameof(scaleY)),
                Check(scaleZ ?? 1, nameof(scaleZ)),
                false);
    }

    /// <summary>
    /// NoInlining keeps this method's references to IScaling3D out of ScaleAsync's compiled body,
    /// so a type or member missing from the interop fails at the call inside ScaleAsync's try and
    /// reaches its catch blocks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ScaleResult ScaleCore(
        bool uniform,
        double kx,
        double ky,
        double kz,
        Point3d? center,
        int? bodyIndex,
        string? title)
    {
        IKompasDocument3D? doc3d = null;
        IPart7? part = null;
        var bodies = new List<IBody7>();
        object? scalings = null;
        IScaling3D? scaling = null;
        object? basePoint = null;
        // Succeeded becomes true only after Update accepts the feature; the finally reads it to
        // decide whether to delete the new scaling.
        var succeeded = false;
        try
        {
            (doc3d, part) = ActivePart();
            // Here bodyIndex indexes the list built by BodiesByApi5, which follows the order of
            // the API5 ksPart.BodyCollection.
            bodies = BodiesByApi5();
            if (bodies.Count == 0)
                throw new InvalidOperationException("В детали нет тел для масштабирования.");
            // The same uint cast as in MoveBodyAsync rejects negative and too-large indices with
            // one comparison.
            if (bodyIndex is { } index && (uint)index >= (uint)bodies.Count)
                throw new ArgumentOutOfRangeException(nameof(bodyIndex),
                    $"Индекс тела {index} вне диапазона [0; {bodies.Count - 1}]. " +
                    $"Сверьтесь с describe_model(sections=bodies).");
            // A given index selects exactly one body; without one, every body from the collection
            // is scaled.
            var selected = bodyIndex is { } idx ? new List<object> { bodies[idx] }
                                                : bodies.Cast<object>().ToList();
            scalings = ModelContainer(part).Scalings3D;
            scaling = ((IScalings3D)scalings).Add()
                      ?? throw new InvalidOperationException("Scalings3D.Add() вернул null.");
            scaling.ScalingObjects = selected.ToArray();
            // Uniform mode writes the single Scale property; per-axis mode switches the type and
            // writes ScaleX, ScaleY and ScaleZ.
            if (uniform)
            {
                scaling.ScalingType =
                    ksScalingTypeEnum.SCALING_TYPE_BY_SCALE_FACTOR;
                scaling.Scale = kx;
            }
            else
            {
                scaling.ScalingType =
                    ksScalingTypeEnum.SCALING_TYPE_BY_SCALE_FACTORS;
                scaling.ScaleX = kx;
                scaling.ScaleY = ky;
                scaling.ScaleZ = kz;
            }
            // Базовая точка — заданная точка центра либо, если она не задана или
            // совпадает с началом координат, начало координат детали.
            string anchor;
            // GetValueOrDefault yields (0, 0, 0) for a null center. A center within 1e-9 of the
            // origin on all three axes counts as absent, so (0, 0, 1e-10) is anchored at the part
            // origin.
            var given = center.GetValueOrDefault();
            var zeroCenter = Math.Abs(given.X) < 1e-9 && Math.Abs(given.Y) < 1e-9 && Math.Abs(given.Z) < 1e-9;
            if (center.HasValue && !zeroCenter)
            {
                // Each coordinate passes through Nudge, so a center (5, 0, 0) is sent as (5, 1e-6,
                // 1e-6). A false result throws, and the finally then deletes the scaling.
                if (!scaling.SetCentrePoint(Nudge(given.X), Nudge(given.Y), Nudge(given.Z)))
                    throw new InvalidOperationException(
                        $"Scaling3D.SetCentrePoint отверг точку центра ({given.X}; {given.Y}; {given.Z}).");
                // The anchor text shows the requested coordinates, not the nudged ones, with up to
                // three decimals in invariant culture.
                anchor = FormattableString.Invariant(
                    $"точки ({given.X:0.###}; {given.Y:0.###}; {given.Z:0.###})");
            }
            else
            {
                // Without a usable center, the part's default coordinate-system point becomes the
                // BasePoint. It is kept in basePoint so the finally releases it.
                basePoint = part.get_DefaultObject(ksObj3dTypeEnum.o3d_pointCS)
                            ?? throw new InvalidOperationException(
                                "Начало координат у детали не найдено.");
                scaling.BasePoint = (IModelObject)basePoint;
                anchor = "начала координат";
            }
            if (title is not null) scaling.Name = title;
            // A false Update throws while succeeded is still false, so the finally removes the
            // rejected feature.
            if (!scaling.Update())
                throw new InvalidOperationException(
                    "Масштабирование отвергнуто КОМПАС (Scaling3D.Update вернул FALSE).");
            succeeded = true;
            // Коэффициенты читаются обратно из модели; при ошибке чтения остаются запрошенные.
            var recordedKx = kx;
            var recordedKy = ky;
            var recordedKz = kz;
            var readbackOk = true;
            try
            {
                // In uniform mode the single stored Scale is copied to all three recorded factors.
                if (uniform)
                {
                    var applied = scaling.Scale;
                    recordedKz = applied;
                    recordedKy = applied;
                    recordedKx = applied;
                }
                else
                {
                    recordedKx = scaling.ScaleX;
                    recordedKy = scaling.ScaleY;
                    recordedKz = scaling.ScaleZ;
                }
            }
            catch (COMException)
            {
                // Only COM errors during readback are tolerated, and readbackOk = false tells the
                // caller that the recorded values are only the requested ones.
                readbackOk = false;
                recordedKx = kx;
                recordedKy = ky;
                recordedKz = kz;
            }
            doc3d.RebuildDocument();
            // The result carries the recorded factors, the selected count, a flag that is true
            // when all bodies were targeted or the part has one body, the anchor text, the
            // requested factors and the readback status.
            return new ScaleResult(
                recordedKx, recordedKy, recordedKz, selected.Count,
                !bodyIndex.HasValue || bodies.Count == 1, anchor, kx, ky, kz, readbackOk);
        }
        finally
        {
            // При неудаче созданная в этом вызове операция удаляется из дерева.
            if (!succeeded && scaling is not null)
                DeleteScaling(doc3d, scaling);
            // Releases come after the optional deletion, so DeleteScaling can still use the
            // scaling object.
            ComHelper.Release(basePoint);
            ComHelper.Release(scaling);
            ComHelper.Release(scalings);
            foreach (var b in bodies) ComHelper.Release(b);
            ComHelper.Release(part);
            ComHelper.Release(doc3d);
        }
    }

    /// <summary>
    /// Maps exactly zero, including negative zero, to 1e-6 and leaves every other value unchanged:
    /// Nudge(0) = 1e-6, Nudge(-2.5) = -2.5.
    /// </summary>
    private static double Nudge(double v) => v == 0 ? 1e-6 : v;

    /// <summary>
    /// Тела верхней детали через API5 (<c>ksPart.BodyCollection()</c>), переведённые
    /// в <c>IBody7</c>; пустой список, если документ или деталь недоступны.
    /// </summary>
    private List<IBody7> BodiesByApi5()
    {
        // The list holds only bodies that converted successfully. The catch releases them before
        // rethrowing, because on failure the caller never receives the list.
        var result = new List<IBody7>();
        object? doc = null, top = null, collection = null;
        try
        {
            doc = _session.Kompas.ActiveDocument3D();
            // Each early return gives an empty list, which ScaleCore reports as a part with no
            // bodies.
            if (doc is not ksDocument3D doc3d)
                return result;
            // pTop_Part selects the top part, matching TopPart in the API7 path.
            top = doc3d.GetPart((int)Part_Type.pTop_Part);
            if (top is not ksPart topPart)
                return result;
            collection = topPart.BodyCollection();
            if (collection is not ksBodyCollection bodies)
                return result;
            // GetCount is called again on each pass of the loop.
            for (var i = 0; i < bodies.GetCount(); i++)
            {
                // Each API5 body is released after conversion whatever the outcome, and a
                // converted object that is not IBody7 is released at once.
                object? api5 = bodies.GetByIndex(i);
                try
                {
                    // 2 — интерфейс API7.
                    object? api7 = _session.Kompas.TransferInterface(api5, 2, 0);
                    if (api7 is IBody7 body)
                        result.Add(body);
                    else
                        ComHelper.Release(api7);
                }
                finally
                {
                    ComHelper.Release(api5);
                }
            }
            return result;
        }
        catch
        {
            foreach (var b in result) ComHelper.Release(b);
            throw;
        }
        finally
        {
            ComHelper.Release(collection);
            ComHelper.Release(top);
            ComHelper.Release(doc);
        }
    }

    /// <summary>
    /// NoInlining keeps this method's reference to IScaling3D out of its caller's compiled body, as
    /// with ScaleCore.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void DeleteScaling(IKompasDocument3D? doc3d, IScaling3D sc)
    {
        IFeature7? owner = null;
        try
        {
            // Deleting the feature's Owner removes the scaling node, and the rebuild makes the
            // model reflect that; any exception is swallowed by the catch below.
            owner = sc.Owner;
            owner?.Delete();
            doc3d?.RebuildDocument();
        }
        catch
        {
            // Уборка best-effort: пользователь получает исходную ошибку.
        }
        finally
        {
            ComHelper.Release(owner);
        }
    }

    /// <summary>
    /// Counts the top part's bodies through the API5 collection and returns null instead of
    /// throwing when the document, part or collection is unavailable or any call fails.
    /// </summary>
    private int? CountBodies()
    {
        object? doc = null, part = null, c = null;
        try
        {
            doc = _session.Kompas.ActiveDocument3D();
            if (doc is not ksDocument3D doc3d) return null;
            part = doc3d.GetPart((int)Part_Type.pTop_Part);
            if (part is not ksPart pt) return null;
            c = pt.BodyCollection();
            return c is ksBodyCollection coll ? coll.GetCount() : null;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            ComHelper.Release(c);
            ComHelper.Release(part);
            ComHelper.Release(doc);
        }
    }

    /// <summary>
    /// Null or empty indices select every body in order, so 3 bodies give [0, 1, 2]. Otherwise each
    /// index is range-checked and repeats are dropped, keeping the first occurrence, so [2, 0, 2]
    /// gives [2, 0].
    /// </summary>
    private static List<int> Pick(IReadOnlyList<IBody7> bodies, IReadOnlyList<int>? bodyIndices)
    {
        if (bodyIndices is not { Count: > 0 })
            return Enumerable.Range(0, bodies.Count).ToList();
        var picked = new List<int>(bodyIndices.Count);
        foreach (var index in bodyIndices)
        {
            // The uint cast makes negative indices fail the same bound check as indices that are
            // too large.
            if ((uint)index >= (uint)bodies.Count)
                throw new ArgumentOutOfRangeException(
                    nameof(bodyIndices),
                    $"Индекс тела {index} вне диапазона [0; {bodies.Count - 1}]. " +
                    "Сверьтесь с describe_model(sections=bodies).");
            if (!picked.Contains(index)) picked.Add(index);
        }
        return picked;
    }

    /// <summary>
    /// The returned document and part are COM references; BooleanAsync and ScaleCore release them
    /// in their finally blocks.
    /// </summary>
    private (IKompasDocument3D Doc3d, IPart7 Part) ActivePart()
    {
        if (_session.Application.ActiveDocument is not IKompasDocument3D doc3d)
            throw new InvalidOperationException("Активный документ не является 3D-документом.");
        var part = doc3d.TopPart ?? throw new InvalidOperationException(
            "Не удалось получить TopPart активного документа.");
        return (doc3d, part);
    }

    /// <summary>
    /// Приведение детали к <c>IModelContainer</c> для доступа к коллекциям операций.
    /// </summary>
    private static IModelContainer ModelContainer(IPart7 top) =>
        top as IModelContainer
        ?? throw new InvalidOperationException("Деталь не приводится к IModelContainer.");

    /// <summary>
    /// An unknown value throws ArgumentOutOfRangeException, which in SplitByPlaneAsync happens
    /// inside the try and so triggers the rollback.
    /// </summary>
    private static ksObj3dTypeEnum PlaneType(BasePlane p) => p switch
    {
        BasePlane.XOY => ksObj3dTypeEnum.o3d_planeXOY,
        BasePlane.XOZ => ksObj3dTypeEnum.o3d_planeXOZ,
        BasePlane.YOZ => ksObj3dTypeEnum.o3d_planeYOZ,
        _ => throw new ArgumentOutOfRangeException(nameof(p), p, "Неизвестная базовая плоскость."),
    };

    /// <summary>
    /// Расчётный состав детали (<c>IPart7.ResultBodies</c>), приведённый к <c>IBody7</c>;
    /// принимается как массив, так и перечисление.
    /// </summary>
    private static List<IBody7> ResultBodies(IPart7 top)
    {
        var bodies = new List<IBody7>();
        // ResultBodies may come back as an object array or as another enumerable. Items that are
        // not IBody7 are skipped, and any other shape yields an empty list, so indices refer only
        // to the IBody7 entries.
        object raw = ((IFeature7)top).ResultBodies;
        if (raw is object[] array)
        {
            foreach (var item in array)
                if (item is IBody7 body) bodies.Add(body);
        }
        else if (raw is System.Collections.IEnumerable enumerable)
        {
            foreach (var item in enumerable)
                if (item is IBody7 body) bodies.Add(body);
        }
        return bodies;
    }

    /// <summary>Габариты тел расчётного состава; тело, габарит которого не прочитан, помечается как неизмеренное.</summary>
    private static IReadOnlyList<BodyBox> BodyBoxes(IPart7 top)
    {
        var bodies = ResultBodies(top);
        // Every body in ResultBodies is measured, and each box keeps its body's position in that
        // list as its Index.
        return Boxes(bodies, Enumerable.Range(0, bodies.Count).ToList());
    }

    private static IReadOnlyList<BodyBox> Boxes(
        IReadOnlyList<IBody7> bodies,
        IReadOnlyList<int> indices)
    {
        var result = new List<BodyBox>(indices.Count);
        foreach (var i in indices)
        {
            // The coordinates start at zero, so every entry has values even when GetGabarit
            // throws.
            double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
            bool measured;
            try
            {
                measured = bodies[i].GetGabarit(out x1, out y1, out z1, out x2, out y2, out z2);
            }
            catch (Exception)
            {
                // A body whose box cannot be read is marked Measured = false instead of failing
                // the whole list.
                measured = false;
            }
            // Index is the position in the given bodies list, so boxes built from picked indices
            // keep the caller's numbering.
            result.Add(new BodyBox
            {
                Index = i, MinX = x1, MinY = y1, MinZ = z1, MaxX = x2, MaxY = y2, MaxZ = z2, Measured = measured,
            });
        }
        return result;
    }
}
