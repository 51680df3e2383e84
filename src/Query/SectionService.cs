/*
 * Measures the section of the solid bodies in the active KOMPAS part by a plane. MeasureAsync
 * sends Measure through the dispatcher. Measure walks the bodies and leaves out surface bodies and
 * bodies whose extent misses the plane. SliceBody walks each face, and SliceFace cuts its mesh
 * triangles into segments that go into a per-body accumulator; on curved faces each chord becomes
 * a polyline through points that OnCurve finds on the surface. Each body's contour must close
 * before it is merged into the total. The counters shared in SliceStats become the SectionAccuracy
 * of the result.
 */
using System.Runtime.InteropServices;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Threading;
using Kompas6API5;
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Query;

/// <summary>
/// Считает свойства сечения твёрдых тел активной детали плоскостью: грани режутся по своей
/// триангуляции, хорды на кривых гранях уточняются по поверхности.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SectionService
{
    /// <summary>
    /// The session supplies the KOMPAS application object, and the dispatcher is where Measure and
    /// all its COM calls run.
    /// </summary>
    private readonly KompasSession _session;
    private readonly KompasDispatcher _dispatcher;

    /// <summary>
    /// The same tolerance is used for the body extent test, for triangle slicing in TrySlice, for
    /// the in-plane test of flat faces and for accepting an OnCurve point.
    /// </summary>
    private const double PlaneEps = 1e-6;  // мм: смещение вершины сетки считается лежащим на плоскости
    /// <summary>
    /// Passed straight to SectionGeometry.Refine together with RefineTolerance for every chord on a
    /// curved face that has a surface.
    /// </summary>
    private const int RefineDepth = 3;     // глубина уточнения хорды кривой грани
    private const double RefineTolerance = 0.0001; // мм: допуск уточнения хорды

    /// <summary>
    /// Допуск замкнутости контура, мм. Если концам отрезков не нашлась пара в этом радиусе,
    /// контур не замкнут, площадь и моменты по нему были бы неверными — метод отказывается.
    /// </summary>
    public const double ClosureTolerance = 1e-7;

    /// <summary>
    /// Both dependencies are stored as given and used only from Measure.
    /// </summary>
    public SectionService(KompasSession session, KompasDispatcher dispatcher)
    {
        _session = session;
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// Measure is private, so this is the only way in, and all KOMPAS access happens inside the
    /// dispatcher call with the caller's token.
    /// </summary>
    public Task<SectionResult> MeasureAsync(SectionRequest request, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() => Measure(request), ct);

    private SectionResult Measure(SectionRequest request)
    {
        var plane = request.Plane;
        // The COM references are held as object so the finally block can release whatever was
        // obtained, even when a later type check throws.
        object? document = null;
        object? part = null;
        object? bodies = null;
        try
        {
            document = _session.Kompas.ActiveDocument3D();
            if (document is not ksDocument3D)
                throw new InvalidOperationException(
                    "Нет активного 3D-документа: сечение меряется у открытой детали.");

            // Takes the top-level part of the document, whose body collection is sliced below.
            part = ((ksDocument3D)document).GetPart((int)Part_Type.pTop_Part);
            if (part is not ksPart)
                throw new InvalidOperationException(
                    "Не удалось получить деталь активного документа (ksPart).");

            bodies = ((ksPart)part).BodyCollection();
            // An empty collection is an error, not an empty result, because an assembly's geometry
            // belongs to its components.
            if (bodies is not ksBodyCollection bodyCollection || bodyCollection.GetCount() == 0)
                throw new InvalidOperationException(
                    "В активном документе нет тел. В сборке геометрия принадлежит " +
                    "компонентам — откройте деталь.");

            var total = bodyCollection.GetCount();
            // Only an index at or above the count is rejected here: with 3 bodies, bodyIndex 3
            // fails and the message gives the range 0…2.
            if (request.BodyIndex is { } index && index >= total)
                throw new ArgumentOutOfRangeException(
                    nameof(request),
                    $"bodyIndex={index} вне диапазона: тел в детали {total} (индексы 0…{total - 1}, " +
                    "см. describe_model(sections=bodies)).");

            // solid sums all bodies, perBody lists each body's area, and ranges holds extent text
            // that appears only in the error when nothing is cut; stats is shared by every body
            // and face.
            var solid = new SectionAccumulator();
            var perBody = new List<(int Index, double Area)>();
            var skipped = new List<int>();
            var ranges = new List<string>();
            var stats = new SliceStats();

            for (var i = 0; i < total; i++)
            {
                if (request.BodyIndex is { } wanted && wanted != i) continue;

                object? item = null;
                try
                {
                    item = bodyCollection.GetByIndex(i);
                    if (item is not ksBody body) continue;

                    // Поверхностное тело (лист) не имеет площади сечения — его пропускаем явно.
                    var isSolid = true;
                    // If IsSolid throws, the body is treated as solid and still sliced.
                    try { isSolid = body.IsSolid(); } catch (COMException) { /* не ответило — считаем твёрдым */ }
                    if (!isSolid)
                    {
                        skipped.Add(i);
                        continue;
                    }

                    // Тело, габарит которого плоскость не задевает, не режется.
                    var extent = Extent(body, plane.NormalIndex);
                    // With no extent (GetGabarit false or a COM error) the body is sliced anyway.
                    // Example on Z: extent 0…10, offset 10.0000005 is still sliced, offset
                    // 10.00001 is skipped.
                    if (extent is { } ext)
                    {
                        ranges.Add(FormattableString.Invariant(
                            $"тело [{i}]: {plane.NormalName} от {ext.Min:0.###} до {ext.Max:0.###}"));
                        if (plane.Offset < ext.Min - PlaneEps || plane.Offset > ext.Max + PlaneEps)
                            continue;
                    }

                    // A fresh accumulator per body lets closure and area sign be judged for that
                    // body alone before merging.
                    var acc = new SectionAccumulator();
                    SliceBody(body, i, plane, acc, stats);
                    if (acc.Segments == 0) continue; // плоскость прошла мимо этого тела

                    // Any dangling end aborts the whole measurement, so no partial area is
                    // returned; the largest gap among closed bodies becomes MaxJoinGap.
                    var (open, gap) = acc.CheckClosure(ClosureTolerance);
                    if (open > 0)
                        throw NotClosed(i, open);
                    stats.MaxGap = Math.Max(stats.MaxGap, gap);

                    // Знак площади контура тела задаёт знак, с которым его моменты входят в итог.
                    var sign = acc.SignedArea < 0 ? -1 : +1;
                    if (Math.Abs(acc.SignedArea) < 1e-9) continue;
                    perBody.Add((i, Math.Abs(acc.SignedArea)));
                    solid.Merge(acc, sign);
                }
                finally { ComHelper.Release(item); }
            }

            // A null result is reported as no solid body crossed, with the extents and skipped
            // surface bodies added to the message.
            var result = solid.Result();
            if (result is null)
            {
                var detail = ranges.Count > 0
                    ? " Положение тел: " + string.Join("; ", ranges) + "."
                    : "";
                var skipNote = skipped.Count > 0
                    ? " Поверхностные тела пропущены (у листа нет площади сечения): " +
                      $"[{string.Join(", ", skipped)}]."
                    : "";
                throw new InvalidOperationException(
                    FormattableString.Invariant(
                        $"Плоскость {plane.Plane} ({plane.NormalName} = {plane.Offset:0.###} мм) не ") +
                    FormattableString.Invariant(
                        $"пересекает ни одного твёрдого тела.{detail}{skipNote}") +
                    " Если плоскость совпала с крайней гранью, сместите её внутрь тела на 0.001 мм.");
            }

            // SkippedSurfaceBodies lists every non-solid body whether or not the plane reaches it.
            return new SectionResult
            {
                Request = request,
                Properties = result,
                Bodies = perBody,
                Accuracy = new SectionAccuracy
                {
                    CurvedFacesCut = stats.CurvedFacesCut,
                    CurvedChords = stats.CurvedChords,
                    RefinedChords = stats.RefinedChords,
                    RefinedPoints = stats.RefinedPoints,
                    ProjectionFailures = stats.ProjectionFailures,
                    CurvedFacesWithoutSurface = stats.CurvedFacesWithoutSurface,
                    MaxJoinGap = stats.MaxGap,
                },
                TouchesPlanarFace = stats.Touches,
                SkippedSurfaceBodies = skipped,
            };
        }
        finally
        {
            // Released in the reverse order of acquisition; item references are released per
            // iteration in the loop.
            ComHelper.Release(bodies);
            ComHelper.Release(part);
            ComHelper.Release(document);
        }
    }

    /// <summary>Габарит тела по заданной оси.</summary>
    private static (double Min, double Max)? Extent(ksBody body, int axis)
    {
        try
        {
            // A false return from GetGabarit means no extent, and the caller then slices the body
            // without the extent test.
            if (!body.GetGabarit(
                    out double x1, out double y1, out double z1,
                    out double x2, out double y2, out double z2))
                return null;
            // Axis 0 picks X, 1 picks Y, and any other value falls to Z.
            var (a, b) = axis switch
            {
                0 => (x1, x2),
                1 => (y1, y2),
                _ => (z1, z2),
            };
            // Ordered with Min and Max so the result holds whichever corner KOMPAS reports first.
            return (Math.Min(a, b), Math.Max(a, b));
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>Сообщение об отказе по несшитому контуру (см. <see cref="ClosureTolerance"/>).</summary>
    public static InvalidOperationException NotClosed(int body, int open) =>
        new(FormattableString.Invariant(
            $"Тело [{body}]: контур сечения не замкнут ({open} висящих концов отрезков при ") +
            FormattableString.Invariant($"допуске {ClosureTolerance} мм). ") +
            "Часть кромок потеряна — площадь и моменты были бы правдоподобными, но неверными, " +
            "поэтому ответа нет. Сместите плоскость на 0.01 мм (вершина сетки на самой плоскости) " +
            "или проверьте тело: describe_model(sections=errors,bodies).");

    /// <summary>Отказ по грани, чью триангуляцию не удалось прочитать: пропустить её нельзя.</summary>
    public static InvalidOperationException Unreadable(int body, int face, string why) =>
        new($"Тело [{body}], грань [{face}]: {why}. Без неё контур сечения неполон, и площадь с моментами " +
            "были бы неверны — ответа нет. Проверьте тело: describe_model(sections=errors,bodies).");

    /// <summary>Сечение одного тела плоскостью как сумма сечений его граней.</summary>
    private static void SliceBody(ksBody body, int bodyIndex, SectionPlane plane, SectionAccumulator acc,
        SliceStats stats)
    {
        object? faces = null;
        try
        {
            // A COM failure here is turned into InvalidOperationException so the caller sees one
            // exception type with the body index.
            try { faces = body.FaceCollection(); }
            catch (COMException ex)
            {
                throw new InvalidOperationException(
                    $"Тело [{bodyIndex}]: не прочитался список граней ({ex.Message}).");
            }

            if (faces is not ksFaceCollection collection)
                throw new InvalidOperationException(
                    $"Тело [{bodyIndex}]: не прочитался список граней — сечение посчитать не из чего.");

            var faceCount = collection.GetCount();
            // A face that cannot be read throws instead of being skipped, since a missing face
            // would leave the contour open.
            for (var i = 0; i < faceCount; i++)
            {
                object? item = null;
                try
                {
                    item = collection.GetByIndex(i);
                    if (item is not ksFaceDefinition def)
                        throw Unreadable(bodyIndex, i, "грань не приводится к ksFaceDefinition");
                    SliceFace(def, bodyIndex, i, plane, acc, stats);
                }
                finally { ComHelper.Release(item); }
            }
        }
        finally { ComHelper.Release(faces); }
    }

    /// <summary>
    /// Сечение одной грани: треугольники сетки режутся плоскостью; на кривой грани каждая хорда
    /// уточняется точками на поверхности.
    /// </summary>
    private static void SliceFace(ksFaceDefinition def, int bodyIndex, int faceIndex, SectionPlane plane,
        SectionAccumulator acc, SliceStats stats)
    {
        // Both holders are released in the finally block, including the surface fetched lazily
        // inside the loop.
        object? tessellationHolder = null;
        object? surfaceHolder = null;
        try
        {
            double[] points;
            int[] facets;
            bool isPlanar;
            try
            {
                tessellationHolder = def.GetTessellation();
                if (tessellationHolder is not ksTessellation tessellation)
                    throw Unreadable(bodyIndex, faceIndex, "КОМПАС не отдал триангуляцию");
                // The tessellation is refreshed before its points are read; fewer than three facet
                // indices mean not even one triangle.
                tessellation.refresh();
                if (!FaceTessellation.TryReadPoints(tessellation, out points, out facets) ||
                    facets.Length < 3)
                    throw Unreadable(bodyIndex, faceIndex, "сетка грани не прочиталась (GetFacetPoints)");
                // IsPlanar is read inside the same try, so a COM failure there is also reported as
                // an unreadable face.
                isPlanar = def.IsPlanar();
            }
            catch (COMException ex)
            {
                throw Unreadable(bodyIndex, faceIndex,
                    $"отказ COM при чтении сетки: {ex.Message}");
            }

            // A flat face lying in the plane adds nothing to the contour and only sets
            // TouchesPlanarFace.
            if (isPlanar && FlatFaceIsInPlane(points, plane))
            {
                stats.Touches = true; // грань лежит в плоскости: площади сечения не даёт
                return;
            }

            // The surface is fetched only at the first triangle the plane cuts, so faces the plane
            // misses never query it, and each cut curved face is counted once.
            ksSurface? curvedSurface = null;
            var curved = false;
            var chordPoints = new List<Point3d>();
            // Facet indices are read in threes; one or two left over at the end are ignored by the
            // loop condition.
            for (var index = 0; index + 2 < facets.Length; index += 3)
            {
                if (!Vertex(points, facets[index], out var p0) ||
                    !Vertex(points, facets[index + 1], out var p1) ||
                    !Vertex(points, facets[index + 2], out var p2))
                    throw Unreadable(bodyIndex, faceIndex, "индекс вершины сетки вне массива точек");

                // A false return means this triangle gives no segment, and the next one is tried.
                if (!SectionGeometry.TrySlice(plane, p0, p1, p2, PlaneEps, out var a, out var b))
                    continue;

                // Planar chords are exact and go in straight, in the plane's own A and B
                // coordinates.
                if (isPlanar)
                {
                    acc.Add(plane.A(a), plane.B(a), plane.A(b), plane.B(b));
                    continue;
                }

                if (!curved)
                {
                    curved = true;
                    stats.CurvedFacesCut++;
                    try { surfaceHolder = def.GetSurface(); } catch (COMException) { /* поверхности нет */ }
                    curvedSurface = surfaceHolder as ksSurface;
                    if (curvedSurface is null) stats.CurvedFacesWithoutSurface++;
                }
                stats.CurvedChords++;

                // The list is reused for every chord, so it is cleared first; without a surface it
                // stays empty and the chord stays straight.
                chordPoints.Clear();
                if (curvedSurface is not null)
                {
                    // The surface is copied into a non-nullable local that the lambda captures.
                    ksSurface surface = curvedSurface;
                    var failures = SectionGeometry.Refine(a, b,
                        m => OnCurve(surface, plane, m),
                        RefineDepth, RefineTolerance, chordPoints);
                    // A chord counts as refined only with zero failures, but its points are still
                    // counted and used when some projections failed.
                    stats.ProjectionFailures += failures;
                    if (failures == 0) stats.RefinedChords++;
                    stats.RefinedPoints += chordPoints.Count;
                }

                // Хорда идёт в контур ломаной через найденные точки кривой пересечения.
                var prev = a;
                // Example: points s1 and s2 turn chord a→b into segments a–s1, s1–s2 and s2–b;
                // with no points it stays a–b.
                foreach (var split in chordPoints)
                {
                    acc.Add(plane.A(prev), plane.B(prev), plane.A(split), plane.B(split));
                    prev = split;
                }
                acc.Add(plane.A(prev), plane.B(prev), plane.A(b), plane.B(b));
            }
        }
        finally
        {
            ComHelper.Release(surfaceHolder);
            ComHelper.Release(tessellationHolder);
        }
    }

    /// <summary>
    /// Точка на кривой пересечения поверхности с плоскостью рядом с <paramref name="hint"/>:
    /// проекции на поверхность и на плоскость чередуются, пока отход от плоскости не станет
    /// меньше <see cref="PlaneEps"/>. <c>null</c> — если проекция не удалась.
    /// </summary>
    private static Point3d? OnCurve(ksSurface surface, SectionPlane plane, Point3d hint)
    {
        // Up to 8 rounds: project onto the surface, measure that point's distance from the plane,
        // then drop it onto the plane. The loop stops early once the distance is below 1e-9, and
        // the point is accepted if the last distance is below PlaneEps.
        var p = hint;
        var last = double.PositiveInfinity;
        for (var iter = 0; iter < 8 && last >= 1e-9; iter++)
        {
            try
            {
                if (!surface.NearPointProjection(p.X, p.Y, p.Z, out var u, out var v, false))
                    return null;
                if (!surface.GetPoint(u, v, out var x, out var y, out var z)) return null;
                var on = new Point3d(x, y, z);
                last = Math.Abs(plane.Side(on));
                p = plane.OnPlane(on);
            }
            catch (COMException)
            {
                // A projection that returns false or throws gives null, which reaches
                // SectionGeometry.Refine through the lambda.
                return null;
            }
        }

        // The returned point is the plane projection, so it lies in the section plane even when
        // the surface point was up to PlaneEps away.
        return last < PlaneEps ? p : null;
    }

    /// <summary>Лежат ли все вершины сетки плоской грани в плоскости сечения.</summary>
    private static bool FlatFaceIsInPlane(double[] points, SectionPlane plane)
    {
        // Every vertex is checked, and a single vertex off the plane by PlaneEps or more makes the
        // face not in the plane.
        if (points.Length < 3) return false;

        for (var i = 0; i + 2 < points.Length; i += 3)
        {
            var side = plane.Side(new Point3d(points[i], points[i + 1], points[i + 2]));
            if (Math.Abs(side) >= PlaneEps) return false;
        }
        return true;
    }

    /// <summary>
    /// Вершина треугольника по индексу; <c>false</c> — если индекс вне массива точек.
    /// </summary>
    private static bool Vertex(double[] points, int index, out Point3d p)
    {
        p = default;
        // Example: index 4 reads coordinates 12, 13 and 14, so the array needs at least 15 values.
        var at = index * 3;
        if (index < 0 || at + 2 >= points.Length) return false;
        p = new Point3d(points[at], points[at + 1], points[at + 2]);
        return true;
    }

    /// <summary>
    /// One instance collects counters over all bodies and faces of a Measure call; SliceFace
    /// updates the counters and Touches, and Measure updates MaxGap.
    /// </summary>
    private sealed class SliceStats
    {
        public int CurvedFacesCut;
        public int CurvedChords;
        public int RefinedChords;
        public int RefinedPoints;
        public int ProjectionFailures;
        public int CurvedFacesWithoutSurface;
        public bool Touches;
        public double MaxGap;
    }
}
