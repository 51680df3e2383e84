/*
 * Cuts round holes into the active 3D part, one hole per given point, and returns what the part
 * modeler registers for each new node. Each public method runs inside the dispatcher delegate. It
 * resolves expression parameters to numbers, checks the numeric limits, and hands a per-point
 * callback to Series. Series counts tree nodes before each point and calls HoleCore. HoleCore
 * builds a free point and a hole through API7, keeps whichever direction actually reduces the part
 * volume (measured through API5), binds expressions, and registers the node. Every hole is built,
 * checked and rolled back on its own, so a failure mid-series leaves earlier holes in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Threading;
using Kompas6API5;
using Kompas6Constants3D;
using KompasAPI7;

namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Отверстия круглого профиля на детали: простое отверстие (<see cref="HoleAsync"/>),
/// цековка (<see cref="CounterboreHoleAsync"/>), зенковка (<see cref="CountersinkHoleAsync"/>)
/// и нестандартный конус (<see cref="ConicHoleAsync"/>).
///
/// Расположение отверстия задаётся точкой (IPoint3D, свободная точка) в системе координат
/// детали, грань привязки (BaseSurface) находится по этой же точке через FaceLookup.
/// Нормаль выставляется напрямую: IHoleDisposal.Perpendicular = true.
///
/// Корректность проверяется фактическим уменьшением объёма детали: сначала пробуется
/// Direction = true, затем Direction = false; если ни одно направление не удалило материал,
/// построение отменяется.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class HoleService
{
    /// <summary>
    /// Reached in two ways: through Application for the API7 document that holds the geometry, and
    /// through Kompas for the API5 document used for volume, tree counting and expression binding.
    /// </summary>
    private readonly KompasSession _session;
    private readonly KompasDispatcher _dispatcher;
    /// <summary>
    /// Used only at the end of a successful HoleCore, where its result becomes the string returned
    /// for that point.
    /// </summary>
    private readonly PartModeler _modeler;

    /// <param name="modeler">регистрирует созданный узел дерева построения по подписи значения
    /// «Диаметр отверстия» (см. <see cref="HoleCore"/>).</param>
    public HoleService(KompasSession session, KompasDispatcher dispatcher, PartModeler modeler)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _modeler = modeler ?? throw new ArgumentNullException(nameof(modeler));
    }

    /// <summary>Простые отверстия на детали. <paramref name="points"/> — серия: каждая точка →
    /// своё отверстие со своим именем (<see cref="FeatureName"/>). При ошибке на очередной
    /// точке уже созданные отверстия серии ОСТАЮТСЯ (серия не транзакционна).</summary>
    public Task<IReadOnlyList<string>> HoleAsync(
        IReadOnlyList<Point3d> points,
        ParameterInput diameter, ParameterInput depth, bool throughAll, string? name = null,
        CancellationToken ct = default, FeatureLinkReport? report = null)
        => _dispatcher.InvokeAsync(() =>
        {
            // All checks run before any model object is created, so invalid input changes nothing.
            RequirePoints(points);
            (diameter, depth) = ResolveBase(diameter, depth, throughAll);
            // A simple hole has no extra links and no configure callback, so only diameter and
            // depth can be bound to expressions.
            return Series(points, name, Array.Empty<(string, ParameterInput)>(),
                diameter, depth, throughAll,
                (p, title, treeBefore) => HoleCore(p, diameter, depth, throughAll, ksHoleTypeEnum.ksHoleSimple, null, title, Array.Empty<(string, ParameterInput)>(), report, treeBefore));
        }, ct);

    /// <summary>Цековка — цилиндрическая углубка (SpotfacingDiameter/SpotfacingDepth).
    /// <paramref name="spotDiameter"/> должен быть БОЛЬШЕ диаметра отверстия, глубина глухого
    /// отверстия — больше глубины цековки.</summary>
    public Task<IReadOnlyList<string>> CounterboreHoleAsync(
        IReadOnlyList<Point3d> points,
        ParameterInput diameter, ParameterInput depth, bool throughAll,
        ParameterInput spotDiameter, ParameterInput spotDepth,
        string? name = null, CancellationToken ct = default, FeatureLinkReport? report = null)
        => _dispatcher.InvokeAsync(() =>
        {
            RequirePoints(points);
            (diameter, depth) = ResolveBase(diameter, depth, throughAll);
            (spotDiameter, spotDepth) = Resolve2(spotDiameter, "spotDiameter", spotDepth, "spotDepth");
            // The compared values are already resolved numbers, because Resolve2 and ResolveBase
            // ran first. For example, with diameter 6, a spot diameter of 6 is rejected and 10 is
            // accepted.
            if (!double.IsFinite(spotDiameter.Value) || spotDiameter.Value <= diameter.Value)
            {
                throw new ArgumentOutOfRangeException(nameof(spotDiameter),
                    "Диаметр цековки должен быть больше диаметра отверстия.");
            }
            if (!double.IsFinite(spotDepth.Value) || spotDepth.Value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(spotDepth), "Глубина цековки должна быть > 0.");
            }
            // This check applies only to blind holes with a finite depth; a non-finite depth is
            // rejected later by the guard in HoleCore. Depth 5 with spot depth 5 fails here.
            if (!throughAll && double.IsFinite(depth.Value) && depth.Value <= spotDepth.Value)
            {
                throw new ArgumentOutOfRangeException(nameof(depth),
                    "Глубина глухого отверстия должна быть больше глубины цековки.");
            }
            // The labels name the values that LinkHole binds. They are appended after the hole
            // diameter and depth in HoleCore, so the binding order is diameter, depth (blind
            // only), then these.
            IReadOnlyList<(string Label, ParameterInput P)> extra = [("Диаметр цековки", spotDiameter), ("Глубина цековки", spotDepth)];
            return Series(points, name, extra, diameter, depth, throughAll,
                (p, title, treeBefore) => HoleCore(p, diameter, depth, throughAll, ksHoleTypeEnum.ksSpotfacingHole, hole =>
                {
                    // The callback runs after the base size, depth type, end face and name are
                    // set, and before the placement face and direction are assigned.
                    var par = hole.HoleParameters as ISpotfacingHoleParameters
                        ?? throw new InvalidOperationException("HoleParameters не приводится к ISpotfacingHoleParameters.");
                    par.SpotfacingDiameter = spotDiameter.Value;
                    par.SpotfacingDepth = spotDepth.Value;
                }, title, extra, report, treeBefore));
        }, ct);

    /// <summary>Зенковка — конусная углубка (CountersinkDiameter/CountersinkAngle). Диаметр
    /// зенковки должен быть больше диаметра отверстия, угол — в (0; 180) градусов.</summary>
    public Task<IReadOnlyList<string>> CountersinkHoleAsync(
        IReadOnlyList<Point3d> points,
        ParameterInput diameter, ParameterInput depth, bool throughAll,
        ParameterInput sinkDiameter, ParameterInput sinkAngle,
        string? name = null, CancellationToken ct = default, FeatureLinkReport? report = null)
        => _dispatcher.InvokeAsync(() =>
        {
            RequirePoints(points);
            (diameter, depth) = ResolveBase(diameter, depth, throughAll);
            (sinkDiameter, sinkAngle) = Resolve2(sinkDiameter, "sinkDiameter", sinkAngle, "sinkAngle");
            if (!double.IsFinite(sinkDiameter.Value) || sinkDiameter.Value <= diameter.Value)
            {
                throw new ArgumentOutOfRangeException(nameof(sinkDiameter),
                    "Диаметр зенковки должен быть больше диаметра отверстия.");
            }
            // Both bounds are exclusive: 0 and 180 are rejected, 90 is accepted. NaN fails through
            // the IsFinite test.
            if (!double.IsFinite(sinkAngle.Value) || sinkAngle.Value <= 0 || sinkAngle.Value >= 180)
            {
                throw new ArgumentOutOfRangeException(nameof(sinkAngle),
                    "Угол зенковки должен быть в (0; 180) градусов.");
            }
            IReadOnlyList<(string Label, ParameterInput P)> extra = [("Диаметр зенковки", sinkDiameter), ("Угол зенковки", sinkAngle)];
            return Series(points, name, extra, diameter, depth, throughAll,
                (p, title, treeBefore) => HoleCore(p, diameter, depth, throughAll, ksHoleTypeEnum.ksCounterdrillHole, hole =>
                {
                    var par = hole.HoleParameters as ICountersinkHoleParameters
                        ?? throw new InvalidOperationException("HoleParameters не приводится к ICountersinkHoleParameters.");
                    // The counterbore type is set explicitly before the diameter and angle are
                    // written.
                    par.CountersinkType = ksCountersinkTypeEnum.ksCountersinkSimple;
                    par.CountersinkDiameter = sinkDiameter.Value;
                    par.CountersinkAngle = sinkAngle.Value;
                }, title, extra, report, treeBefore));
        }, ct);

    /// <summary>Нестандартный конус: конусность задаётся углом
    /// (ConicType=ksConicAngle/ConicAngle), угол — в (0; 180) градусов.</summary>
    public Task<IReadOnlyList<string>> ConicHoleAsync(
        IReadOnlyList<Point3d> points,
        ParameterInput diameter, ParameterInput depth, bool throughAll,
        ParameterInput conicAngle, string? name = null, CancellationToken ct = default, FeatureLinkReport? report = null)
        => _dispatcher.InvokeAsync(() =>
        {
            RequirePoints(points);
            (diameter, depth) = ResolveBase(diameter, depth, throughAll);
            (conicAngle, _) = Resolve2(conicAngle, "conicAngle", default, "");
            if (!double.IsFinite(conicAngle.Value) || conicAngle.Value <= 0 || conicAngle.Value >= 180)
            {
                throw new ArgumentOutOfRangeException(nameof(conicAngle),
                    "Угол конуса должен быть в (0; 180) градусов.");
            }
            IReadOnlyList<(string Label, ParameterInput P)> extra = [("Угол конуса", conicAngle)];
            return Series(points, name, extra, diameter, depth, throughAll,
                (p, title, treeBefore) => HoleCore(p, diameter, depth, throughAll, ksHoleTypeEnum.ksConeHole, hole =>
                {
                    // A failed cast throws inside the callback. HoleCore's rollback then deletes
                    // the half-built hole and point.
                    var conic = hole.HoleParameters as IConicHoleParameters
                        ?? throw new InvalidOperationException("HoleParameters не приводится к IConicHoleParameters.");
                    conic.ConicType = ksConicTypeEnum.ksConicAngle;
                    conic.ConicAngle = conicAngle.Value;
                }, title, extra, report, treeBefore));
        }, ct);

    /// <summary>Общий цикл серии: каждая точка — свой <see cref="HoleCore"/> со своим именем
    /// (<see cref="FeatureName.Series"/>). Число узлов дерева (<c>treeBefore</c>) считывается
    /// заново перед каждой точкой. При ошибке уже созданные отверстия серии остаются (серия
    /// НЕ транзакционна); сообщение об отказе называет число созданных отверстий, чтобы клиент
    /// повторил только недостающее.</summary>
    private IReadOnlyList<string> Series(
        IReadOnlyList<Point3d> points, string? name,
        IReadOnlyList<(string Label, ParameterInput P)> extraLinks,
        ParameterInput diameter, ParameterInput depth, bool throughAll,
        Func<Point3d, string?, int, string> drill)
    {
        // All titles are built before the first hole and outside the try. An exception from naming
        // therefore comes before any geometry exists and is not wrapped in the per-hole message.
        var titles = new string[points.Count];
        for (var i = 0; i < points.Count; i++)
            titles[i] = FeatureName.Series(name, i + 1, points.Count, "name");
        var done = new List<string>(points.Count);
        for (var i = 0; i < points.Count; i++)
        {
            try
            {
                // The node count is read again for every point, because each earlier hole added
                // nodes. HoleCore uses this count to find the node it created for binding and
                // registration.
                done.Add(drill(points[i], titles[i], TreeCountBefore()));
            }
            catch (Exception ex)
            {
                // The index i is zero-based, so it also equals the number of holes already built.
                // If the third point fails, i is 2, and the message reports that two holes remain
                // in the part.
                throw new InvalidOperationException(
                    $"Отверстие [{i}] серии (точка ({points[i].X:0.###}, {points[i].Y:0.###}, {points[i].Z:0.###})) не построено: {ex.Message} " +
                    (i == 0
                        ? "Ни одно отверстие серии не создано."
                        : $"Просверлено до отказа: {i} — эти отверстия ОСТАЮТСЯ в детали (серия не транзакционна); повторите вызов с оставшимися точками."),
                    ex);
            }
        }
        // Holds one entry per point, in the same order as the points, only when every point
        // succeeded.
        return done;
    }

    private static void RequirePoints(IReadOnlyList<Point3d>? points)
    {
        // A null list and an empty list are both rejected with the same ArgumentException.
        if (points is null || points.Count == 0)
        {
            throw new ArgumentException("Не задана ни одна точка отверстия.", nameof(points));
        }
    }

    private (ParameterInput Diameter, ParameterInput Depth) ResolveBase(
        ParameterInput diameter, ParameterInput depth, bool throughAll)
    {
        // For a through hole, depth is returned unresolved. HoleCore never reads depth when
        // throughAll is set: it skips the depth check, the Depth property and the depth binding.
        if (throughAll)
        {
            return (Resolve2(diameter, nameof(diameter), default, "").First, depth);
        }
        return Resolve2(diameter, nameof(diameter), depth, nameof(depth));
    }

    private (ParameterInput First, ParameterInput Second) Resolve2(
        ParameterInput first, string firstName, ParameterInput second, string secondName)
    {
        // When both values are literals, the API5 part is not opened at all.
        if (!first.IsExpression && !second.IsExpression)
        {
            return (first, second);
        }
        // One part reference serves both resolutions and is released in finally, including when
        // Resolve throws.
        var part = Api5Part();
        try
        {
            if (first.IsExpression)
            {
                // The with expression copies the parameter and replaces only Value, so the input
                // stays marked as an expression for LinkHole later.
                first = first with { Value = FeatureParameterBinder.Resolve(part, first, firstName) };
            }
            if (second.IsExpression)
            {
                second = second with { Value = FeatureParameterBinder.Resolve(part, second, secondName) };
            }
            return (first, second);
        }
        finally
        {
            ComHelper.Release(part);
        }
    }

    /// <summary>Ядро отверстия: точка размещения (IPoint3D) + IHole3D, привязанное к грани
    /// (BaseSurface) и к точке. Пробуются оба направления (сначала внутрь, затем наружу);
    /// принимается то, при котором объём тела действительно уменьшился.</summary>
    private string HoleCore(
        Point3d point,
        ParameterInput diameter, ParameterInput depth, bool throughAll,
        ksHoleTypeEnum holeType, Action<IHole3D>? configure, string? name,
        IReadOnlyList<(string Label, ParameterInput P)> extraLinks, FeatureLinkReport? report,
        int treeBefore)
    {
        // The coordinates are in the part's coordinate system. The same point both locates the
        // base face and positions the hole.
        var x = point.X;
        var y = point.Y;
        var z = point.Z;
        // Гард у сервиса: координаты и размеры проверяются до обращения к API
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
        {
            throw new ArgumentException("Координаты точки отверстия должны быть конечными числами.");
        }
        if (!double.IsFinite(diameter.Value) || diameter.Value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(diameter), "Диаметр должен быть конечным и > 0.");
        }
        if (!throughAll && (!double.IsFinite(depth.Value) || depth.Value <= 0))
        {
            throw new ArgumentOutOfRangeException(nameof(depth),
                "Глубина должна быть конечной и > 0 (или throughAll).");
        }

        // The document is read again for every hole, so the series always works on whichever 3D
        // document is currently active.
        var doc = _session.Application.ActiveDocument as IKompasDocument3D
            ?? throw new InvalidOperationException("Активный документ не является 3D-документом.");
        var part = doc.TopPart
            ?? throw new InvalidOperationException("Не удалось получить TopPart активного документа.");
        // baseFace is obtained before the try, and it is still released in finally on every path
        // after this line.
        IFace baseFace = FaceLookup.At(part, x, y, z)
            ?? throw new InvalidOperationException(
                $"В точке ({x}, {y}, {z}) не найдена грань. Сверьте координаты точки на грани (model_snapshot).");
        // These start as null so that rollback and release can run safely when a failure occurs
        // partway through building.
        IPoint3D? vertex = null;
        IHole3D? hole = null;
        Points3D? points3d = null;
        Holes3D? holes3d = null;
        try
        {
            var geom = part as IModelContainer;
            if (geom is null)
            {
                throw new InvalidOperationException("Деталь не приводится к IModelContainer.");
            }
            // The baseline volume is taken before the point and hole are added. Both direction
            // attempts compare against it.
            var volumeBefore = CurrentVolume();
            points3d = geom.Points3D
                ?? throw new InvalidOperationException("IModelContainer.Points3D вернул null.");
            vertex = points3d.Add()
                ?? throw new InvalidOperationException("Points3D.Add() вернул null.");
            // The point is free, with explicit coordinates, so it does not depend on any other
            // geometry.
            vertex.ParameterType = ksPoint3DTypeEnum.ksFree;
            vertex.X = x;
            vertex.Y = y;
            vertex.Z = z;
            // If Update fails on the point, the catch deletes it before rethrowing.
            if (!vertex.Update())
            {
                throw new InvalidOperationException("Update() точки размещения вернул FALSE.");
            }

            holes3d = geom.Holes3D
                ?? throw new InvalidOperationException("IModelContainer.Holes3D вернул null.");
            // The hole properties below are set before Update, which TryDirection calls.
            hole = holes3d.Add()
                ?? throw new InvalidOperationException("Holes3D.Add() вернул null.");
            hole.HoleType = holeType;
            hole.Diameter = diameter.Value;
            // A through hole gets no Depth value at all, so an unresolved depth can never reach
            // the API.
            hole.DepthType = throughAll ? ksDepthTypeEnum.ksThroughAll : ksDepthTypeEnum.ksBlindHole;
            if (!throughAll)
            {
                hole.Depth = depth.Value;
            }
            hole.EndFaceType = ksEndFaceTypeEnum.ksPlaneEnd;
            // Чистая геометрия: без оси и без изображения резьбы
            hole.Axis = false;
            hole.ShowThread = false;
            // A null result from Normalize leaves the default name in place.
            var holeName = FeatureName.Normalize(name, "name");
            if (holeName is not null)
            {
                ((IModelObject)hole).Name = holeName;
            }
            if (configure is not null)
            {
                configure(hole);
            }

            // The same COM object is used through its placement interface. The face, the
            // perpendicular flag and the anchor point must all be set before TryDirection calls
            // Update.
            var disposal = (IHoleDisposal)hole;
            disposal.BaseSurface = (IModelObject)baseFace;
            disposal.Perpendicular = true;
            disposal.AssociationVertex = (IModelObject)vertex;
            // The second call runs only if the first fails. When the first attempt fails, the flag
            // is left at false and the document has already been rebuilt once.
            if (!TryDirection(hole, disposal, doc, direction: true, volumeBefore)
                && !TryDirection(hole, disposal, doc, direction: false, volumeBefore))
            {
                throw new InvalidOperationException(
                    "Отверстие не удалило материал ни в одном направлении (точка вне тела или диаметр/глубина несовместимы?).");
            }
            // Capacity is the extras plus diameter and depth. The diameter label is also the
            // caption that the modeler looks up when registering.
            var bindList = new List<(string, ParameterInput)>(extraLinks.Count + 2)
            {
                ("Диаметр отверстия", diameter),
            };
            if (!throughAll)
            {
                bindList.Add(("Глубина выреза", depth));
            }
            bindList.AddRange(extraLinks);
            // Binding and registration both rely on treeBefore to locate the node created after
            // that count. Binding happens first, and only on a successful cut.
            LinkHole(bindList, report, treeBefore);
            // This value becomes the series entry for this point.
            return _modeler.RegisterApi7NodeOnSta(treeBefore, "Диаметр отверстия", true);
        }
        catch
        {
            // Откат: удалить созданные отверстие и точку, перестроить документ
            try { DeleteNode(hole?.Owner); } catch { }
            // The hole is deleted before its anchor point because it refers to that point. Each
            // step is wrapped separately, so one failure does not stop the rest of the rollback.
            try { DeleteNode(vertex?.Owner); } catch { }
            // The rebuild brings the model back to its state without the removed nodes. The throw
            // below then rethrows the original exception unchanged.
            try { doc.RebuildDocument(); } catch { }
            throw;
        }
        finally
        {
            // The references are released on success and on failure alike. Deletion in the catch
            // has already released the Owner objects separately.
            ComHelper.Release(hole);
            ComHelper.Release(vertex);
            ComHelper.Release(holes3d);
            ComHelper.Release(points3d);
            ComHelper.Release(baseFace);
        }
    }

    /// <summary>Удаляет узел дерева построения, ошибки удаления игнорируются.</summary>
    internal static void DeleteNode(IFeature7? node)
    {
        // Any exception from Delete is swallowed, so callers in rollback paths cannot be
        // interrupted by it.
        try
        {
            if (node is not null)
            {
                node.Delete();
            }
        }
        catch
        {
        }
        finally
        {
            // The node is released even when Delete throws.
            ComHelper.Release(node);
        }
    }

    /// <summary>Связывает параметры только что созданного отверстия с выражениями (если хотя бы
    /// один параметр задан выражением) и заполняет отчёт о связях.</summary>
    private void LinkHole(
        IReadOnlyList<(string Label, ParameterInput P)> links,
        FeatureLinkReport? report, int treeBefore)
    {
        // When every value is a literal, API5 is not touched and the report is left unfilled.
        if (!links.Any(l => l.P.IsExpression))
            return;

        object? doc = null;
        object? part = null;
        try
        {
            doc = _session.Kompas.ActiveDocument3D();
            if (doc is not ksDocument3D api5)
            {
                throw new InvalidOperationException(
                    "Нет активного 3D-документа (API5) — связать выражение нечем.");
            }
            part = api5.GetPart((int)Part_Type.pTop_Part);
            if (part is not ksPart api5Part)
            {
                throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
            }
            // Binding works on the links in list order, against the node that appeared after
            // treeBefore.
            FeatureParameterBinder.BindRecentNode(api5Part, api5, links, treeBefore);
            if (report is not null)
            {
                // The report is filled only after binding succeeded. A binding exception leaves it
                // unfilled and goes to HoleCore's rollback.
                report.Fill(FeatureParameterBinder.Describe(links));
            }
        }
        finally
        {
            ComHelper.Release(part);
            ComHelper.Release(doc);
        }
    }

    /// <summary>Сколько узлов дерева построения в активной 3D-детали — до создания
    /// очередного узла</summary>
    private int TreeCountBefore()
    {
        // Opens a fresh API5 part for each count and releases it immediately.
        var part = Api5Part() ;
        try
        {
            return FeatureParameterBinder.TreeCount(part);
        }
        finally
        {
            ComHelper.Release(part);
        }
    }

    /// <summary>Вершинный ksPart активной 3D-детали (API5)</summary>
    private ksPart Api5Part()
    {
        object? doc = null;
        try
        {
            doc = _session.Kompas.ActiveDocument3D();
            if (doc is not ksDocument3D api5)
            {
                throw new InvalidOperationException("Нет активного 3D-документа (API5).");
            }
            // The document wrapper is released in finally, but the returned part is owned by the
            // caller, who must release it.
            return api5.GetPart((int)Part_Type.pTop_Part) as ksPart
                ?? throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
        }
        finally
        {
            ComHelper.Release(doc);
        }
    }

    /// <summary>Пробует направление отверстия: true, если после перестроения объём детали
    /// уменьшился</summary>
    private bool TryDirection(IHole3D hole, IHoleDisposal disp, IKompasDocument3D doc3d, bool direction, double before)
    {
        // The direction flag is set before Update so that the new side is what gets rebuilt and
        // measured.
        disp.Direction = direction;
        if (!hole.Update())
        {
            return false;
        }
        // The rebuild comes before the volume is read. Without it, the volume could still reflect
        // the previous state.
        doc3d.RebuildDocument();
        // A fixed tolerance of 1e-6 filters out numeric noise. For example, with a baseline of
        // 1000, a volume of 999.9999995 does not count as a cut, while 999.99 does.
        return CurrentVolume() < before - 1e-6;
    }

    /// <summary>Объём детали активного 3D-документа через API5</summary>
    private double CurrentVolume()
    {
        object? doc = null;
        object? part = null;
        object? props = null;
        try
        {
            doc = _session.Kompas.ActiveDocument3D();
            if (doc is not ksDocument3D api5)
            {
                throw new InvalidOperationException("Нет активного 3D-документа (API5).");
            }
            part = api5.GetPart((int)Part_Type.pTop_Part);
            if (part is not ksPart api5Part)
            {
                throw new InvalidOperationException("Не удалось получить вершинный компонент (ksPart).");
            }
            props = api5Part.CalcMassInertiaProperties(17);
            if (props is not ksMassInertiaParam param)
            {
                throw new InvalidOperationException("CalcMassInertiaProperties вернул null.");
            }
            return param.v;
        }
        finally
        {
            // The objects are released in reverse order of acquisition. Any of them may still be
            // null when an earlier check threw.
            ComHelper.Release(props);
            ComHelper.Release(part);
            ComHelper.Release(doc);
        }
    }
}
