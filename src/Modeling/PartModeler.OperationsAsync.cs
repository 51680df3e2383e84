/*
 * Builds solid features on the top part of the active model and removes features or sketches by
 * handle. Each public method either forwards to a sibling overload or passes a lambda and the
 * caller's token to _dispatcher.InvokeAsync. Inside that lambda the top part is fetched, a new
 * entity of the matching Obj3dType is created, its definition is cast and filled, and Create() is
 * checked. RegisterOwned then turns the entity into the returned handle string. COM objects picked
 * up on the way are handed to a ComScope that lasts as long as the lambda or helper. When a report
 * is supplied, inputs are tied to the feature's parameters through LinkCreatedFeature, using
 * label/input pairs built by the small static helpers.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Kompas.Mcp.Core.Interop;
using Kompas.Mcp.Core.Threading;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Modeling;

public sealed partial class PartModeler : IDisposable
{
    /// <summary>
    /// Builds the label/input pairs for an extrusion-style feature, to be passed to
    /// LinkCreatedFeature. It yields at most three entries: one depth link and up to two
    /// wall-thickness links.
    /// </summary>
    private static (string Label, ParameterInput Input)[] ThinLinks(ParameterInput depth, bool throughAll, bool forward,
                                                                   ParameterInput thin, ThinSide side)
    {
        var links = new List<(string Label, ParameterInput Input)>(3);
        // A through-all extent has no depth parameter, so a depth link is only added for a finite
        // extent. The forward flag selects the first distance label and reverse selects the
        // second.
        if (!throughAll)
            links.Add((forward ? "Расстояние 1" : "Расстояние 2", depth));

        // A thickness of zero or less means there is no thin wall, so no wall-thickness link is
        // produced. This uses the same threshold as ThinParams.
        if (thin.Value > 0)
        {
            switch (side)
            {
                case ThinSide.Inward:
                    links.Add(("Толщина стенки 2", thin));
                    break;
                case ThinSide.Both:
                    // Both sides split the thickness evenly. An expression is wrapped in
                    // parentheses before halving, so "a+b" becomes "(a+b)/2" and not "a+b/2". A
                    // value of 4 gives two links of 2.
                    var half = thin.IsExpression
                        ? thin with { Expression = "(" + thin.Expression + ")/2", Value = thin.Value / 2 }
                        : thin with { Value = thin.Value / 2 };
                    links.Add(("Толщина стенки 1", half));
                    links.Add(("Толщина стенки 2", half));
                    break;
                // Any side other than Inward or Both links the full thickness to the first wall
                // label.
                default:
                    links.Add(("Толщина стенки 1", thin));
                    break;
            }
        }
        return links.ToArray();
    }

    private static Direction_Type Direction(bool forward) =>
        forward ? Direction_Type.dtNormal : Direction_Type.dtReverse;

    /// <summary>
    /// Returns the flag, type code and the per-direction thicknesses that go with the side.
    /// Examples for thickness 4: Inward gives (true, 1, 0, 4), Both gives (true, 2, 2, 2), and any
    /// other side gives (true, 0, 4, 0). Zero or a negative thickness turns the thin wall off, with
    /// all values set to 0.
    /// </summary>
    private static (bool Thin, short Type, double Normal, double Reverse) ThinParams(double thickness, ThinSide side)
    {
        if (thickness <= 0)
            return (false, 0, 0, 0);
        return side switch
        {
            ThinSide.Inward => (true, 1, 0, thickness),
            ThinSide.Both => (true, 2, thickness / 2, thickness / 2),
            _ => (true, 0, thickness, 0),
        };
    }

    /// <summary>
    /// Runs the synchronous Revolve on the dispatcher. A null angle is passed through unchanged for
    /// Revolve to handle.
    /// </summary>
    public Task<string> RevolveAsync(string sketchId, ParameterInput? angle = null, bool cut = false,
                                     bool forward = true, string? name = null,
                                     CancellationToken ct = default, FeatureLinkReport? report = null) =>
        _dispatcher.InvokeAsync(() => Revolve(sketchId, angle, cut, forward, name, report), ct);

    // --- Скругление и фаска по рёбрам: по индексам или по точкам на рёбрах ---
    public Task<string> FilletEdgeAsync(double x, double y, double z, ParameterInput radius, string? name = null,
                                        CancellationToken ct = default, FeatureLinkReport? report = null) =>
        FilletEdgesByPointsAsync([new Point3d(x, y, z)], radius, name, ct, report);

    /// <summary>
    /// Wraps one edge index in a one-element list so that every index-based fillet follows the same
    /// path through RequireEdges.
    /// </summary>
    public Task<string> FilletEdgeIndexAsync(int edgeIndex, ParameterInput radius, string? name = null,
                                             CancellationToken ct = default, FeatureLinkReport? report = null) =>
        FilletEdgesAsync([edgeIndex], radius, name, ct, report);

    public Task<string> FilletEdgesAsync(IReadOnlyList<int> edgeIndices, ParameterInput radius,
                                         string? name = null, CancellationToken ct = default,
                                         FeatureLinkReport? report = null) =>
        _dispatcher.InvokeAsync(() =>
        {
            // The scope owns the part and the selected edges until the lambda returns.
            // CreateFillet opens its own inner scope for the objects it creates.
            using var com = new ComScope();
            var part = com.Own(GetTopPart());
            return CreateFillet(part, RequireEdges(part, edgeIndices, com), radius, name, report);
        }, ct);

    public Task<string> FilletEdgesByPointsAsync(IReadOnlyList<Point3d> points, ParameterInput radius,
                                                 string? name = null, CancellationToken ct = default,
                                                 FeatureLinkReport? report = null) =>
        _dispatcher.InvokeAsync(() =>
        {
            using var com = new ComScope();
            var part = com.Own(GetTopPart());
            return CreateFillet(part, RequireEdgesAt(part, points, com), radius, name, report);
        }, ct);

    /// <summary>
    /// Resolves edge indices into PickedEdge entries labelled "[i]". The labels reappear in the
    /// failure message built from MeasureEdges.
    /// </summary>
    private static List<PickedEdge> RequireEdges(ksPart part, IReadOnlyList<int> edgeIndices, ComScope com)
    {
        ArgumentNullException.ThrowIfNull(edgeIndices);
        // Duplicate indices are dropped, so [2, 2, 5] selects two edges and each edge is added to
        // the feature only once. An input that is empty (before or after this step) is rejected.
        var indices = edgeIndices.Distinct().ToList();
        if (indices.Count == 0)
            throw new ArgumentException("Нужен хотя бы один индекс ребра.", nameof(edgeIndices));

        var edges = new List<PickedEdge>(indices.Count);
        // Each selected edge goes into the caller's scope right away. Edges selected earlier are
        // therefore still released if a later index makes SelectEdgeByIndex throw.
        foreach (var i in indices)
            edges.Add(new PickedEdge(com.Own(SelectEdgeByIndex(part, i)), $"[{i}]"));
        return edges;
    }

    // Ребро ищется по точке с допуском; все промахи собираются в одно сообщение.
    private static List<PickedEdge> RequireEdgesAt(ksPart part, IReadOnlyList<Point3d> points, ComScope com)
    {
        // Unlike RequireEdges, points are not deduplicated. Two points on the same edge each
        // produce their own entry.
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0)
            throw new ArgumentException("Нужна хотя бы одна точка на ребре.", nameof(points));

        var edges = new List<PickedEdge>(points.Count);
        var missing = new List<string>();
        for (var i = 0; i < points.Count; i++)
        {
            // Invariant formatting keeps a dot as the decimal separator whatever the thread
            // culture. For example, point 0 at (10.5, 0, 3) is labelled "[0] (10.5, 0, 3)".
            var where = FormattableString.Invariant($"[{i}] ({points[i].X}, {points[i].Y}, {points[i].Z})");
            var pick = TrySelectEdgeByPoint(part, points[i].X, points[i].Y, points[i].Z);
            // A miss does not stop the loop. Every point is tried, so a single exception can
            // report all the points that failed at once.
            if (pick.Entity is null)
            {
                missing.Add(where + EdgeMissReason(pick));
                continue;
            }
            // Only hits are taken into the scope. A miss has no entity to release.
            edges.Add(new PickedEdge(com.Own(pick.Entity), where));
        }
        // The message quotes EdgePicker.Tolerance, the search tolerance used by
        // TrySelectEdgeByPoint.
        if (missing.Count > 0)
            throw new InvalidOperationException(
                "Ребра нет в точках: " + string.Join("; ", missing) +
                ". Надёжнее адресовать рёбра индексами (edgeIndices) из list_edges: точка ищет ребро в допуске " +
                FormattableString.Invariant($"{EdgePicker.Tolerance:0.###}") + " мм, а индекс попадает всегда.");
        // Edges are returned in the order of the points that hit.
        return edges;
    }

    // Что перебор сказал о месте промаха: рёбер нет / стык двух рёбер / ближайшее ребро.
    private static string EdgeMissReason(EdgePicker.Result pick)
    {
        // A negative NearestIndex means the search had nothing to compare against, which is
        // reported as a part with no edges.
        if (pick.NearestIndex < 0)
            return " — рёбер в детали нет";
        // If a rival index is present, two edges were equally near and the user must choose one by
        // index. Otherwise the nearest edge and its distance are named, for example " — … #3 …
        // 0.25 mm". The format 0.### shows at most three decimals.
        return pick.RivalIndex is { } rival
            ? FormattableString.Invariant($" — точка на стыке рёбер #{pick.NearestIndex} и #{rival} (обе в {pick.NearestDistance:0.###} мм), выберите нужное через edgeIndices")
            : FormattableString.Invariant($" — ближайшее ребро #{pick.NearestIndex} в {pick.NearestDistance:0.###} мм");
    }

    // Длины рёбер — только для подсказки в ошибке, когда Create() скругления или фаски не удался; недоступная длина → null.
    private static List<EdgeLength> MeasureEdges(IReadOnlyList<PickedEdge> edges)
    {
        // Produces one entry per edge, in input order, even when no length could be read.
        var measured = new List<EdgeLength>(edges.Count);
        foreach (var edge in edges)
        {
            object? definition = null;
            double? length = null;
            try
            {
                // Any exception from reading the definition or the length is swallowed, and the
                // entry keeps a null length. A failing measurement must not hide the original
                // Create() failure.
                definition = edge.Entity.GetDefinition();
                if (definition is ksEdgeDefinition ed)
                    length = ed.GetLength(EdgeLengthMm);
            }
            catch (Exception) { }
            finally { ReleaseCom(definition); }
            measured.Add(new EdgeLength(edge.Label, length));
        }
        return measured;
    }

    /// <summary>
    /// The edges already belong to the caller's scope. This method owns only the objects it
    /// creates, and it returns the handle of the new fillet.
    /// </summary>
    private string CreateFillet(ksPart part, IReadOnlyList<PickedEdge> edges, ParameterInput radius,
                                string? name, FeatureLinkReport? report)
    {
        using var com = new ComScope();

        // The radius is checked before any entity is created, so a zero or negative radius adds
        // nothing to the part. Zero counts as invalid.
        if (radius.Value <= 0)
            throw new ArgumentOutOfRangeException(nameof(radius),
                $"Радиус скругления должен быть > 0, а {radius} дало {radius.Value:G6}.");

        var entity = com.Own(NewEntity(part, Obj3dType.o3d_fillet, name));
        var fillet = com.Own(entity.GetDefinition()) as ksFilletDefinition
                     ?? throw new InvalidOperationException("GetDefinition() скругления вернул не ksFilletDefinition.");
        fillet.radius = radius.Value;
        // The fillet is limited to the chosen edges and does not spread to tangent-connected ones.
        fillet.tangent = false;

        var collection = com.Own(fillet.array()) as ksEntityCollection
                         ?? throw new InvalidOperationException("array() скругления вернул не ksEntityCollection.");

        // All edges go into a single fillet feature, so they share one radius.
        foreach (var edge in edges)
            collection.Add(edge.Entity);

        // On failure, the message comes from EdgeSizeCheck, using the radius and the measured edge
        // lengths. Edges whose length could not be read are passed as null.
        if (!entity.Create())
            throw new InvalidOperationException(EdgeSizeCheck.Failure(EdgeSizeOperation.Fillet, radius.Value, MeasureEdges(edges)));

        // The radius is linked to the feature's radius parameter. When the radius is an
        // expression, this is what can keep it tied to a variable.
        LinkCreatedFeature(part, entity, [("Радиус", radius)], report);
        return RegisterOwned(entity, com);
    }

    /// <summary>
    /// Converts a single point into a one-element list and reuses the point-based path.
    /// </summary>
    public Task<string> ChamferEdgeAsync(double x, double y, double z, ParameterInput distance, string? name = null,
                                         CancellationToken ct = default, FeatureLinkReport? report = null) =>
        ChamferEdgesByPointsAsync([new Point3d(x, y, z)], distance, name, ct, report);

    public Task<string> ChamferEdgeIndexAsync(int edgeIndex, ParameterInput distance, string? name = null,
                                              CancellationToken ct = default, FeatureLinkReport? report = null) =>
        ChamferEdgesAsync([edgeIndex], distance, name, ct, report);

    public Task<string> ChamferEdgesAsync(IReadOnlyList<int> edgeIndices, ParameterInput distance,
                                          string? name = null, CancellationToken ct = default,
                                          FeatureLinkReport? report = null) =>
        _dispatcher.InvokeAsync(() =>
        {
            using var com = new ComScope();
            var part = com.Own(GetTopPart());
            return CreateChamfer(part, RequireEdges(part, edgeIndices, com), distance, name, report);
        }, ct);

    public Task<string> ChamferEdgesByPointsAsync(IReadOnlyList<Point3d> points, ParameterInput distance,
                                                  string? name = null, CancellationToken ct = default,
                                                  FeatureLinkReport? report = null) =>
        _dispatcher.InvokeAsync(() =>
        {
            using var com = new ComScope();
            var part = com.Own(GetTopPart());
            return CreateChamfer(part, RequireEdgesAt(part, points, com), distance, name, report);
        }, ct);

    /// <summary>
    /// Mirrors CreateFillet, but builds a chamfer and checks the distance instead of a radius.
    /// </summary>
    private string CreateChamfer(ksPart part, IReadOnlyList<PickedEdge> edges, ParameterInput distance,
                                 string? name, FeatureLinkReport? report)
    {
        using var com = new ComScope();

        if (distance.Value <= 0)
            throw new ArgumentOutOfRangeException(nameof(distance),
                $"Катет фаски должен быть > 0, а {distance} дало {distance.Value:G6}.");

        var entity = com.Own(NewEntity(part, Obj3dType.o3d_chamfer, name));
        var chamfer = com.Own(entity.GetDefinition()) as ksChamferDefinition
                      ?? throw new InvalidOperationException("GetDefinition() фаски вернул не ksChamferDefinition.");
        chamfer.tangent = false;
        // The same distance is passed for both legs, which gives a symmetric chamfer. Both length
        // parameters are linked to it further down.
        chamfer.SetChamferParam(true, distance.Value, distance.Value);

        var collection = com.Own(chamfer.array()) as ksEntityCollection
                         ?? throw new InvalidOperationException("array() фаски вернул не ksEntityCollection.");

        foreach (var edge in edges)
            collection.Add(edge.Entity);

        if (!entity.Create())
            throw new InvalidOperationException(EdgeSizeCheck.Failure(EdgeSizeOperation.Chamfer, distance.Value, MeasureEdges(edges)));

        // The one input is linked to both leg parameters, so both legs follow the same expression.
        LinkCreatedFeature(part, entity, [("Длина 1", distance), ("Длина 2", distance)], report);
        return RegisterOwned(entity, com);
    }

    /// <summary>
    /// Hollows the part by removing the faces selected by index. The outward flag decides which
    /// side of the walls receives the thickness.
    /// </summary>
    public Task<string> ShellAsync(IReadOnlyList<int> faceIndices, ParameterInput thickness, bool outward = false,
                                   string? name = null, CancellationToken ct = default,
                                   FeatureLinkReport? report = null) =>
        _dispatcher.InvokeAsync(() =>
        {
            using var com = new ComScope();

            var part = com.Own(GetTopPart());
            var feature = com.Own(NewEntity(part, Obj3dType.o3d_shellOperation, name));
            var shell = com.Own(feature.GetDefinition()) as ksThinDefinition
                        ?? throw new InvalidOperationException("GetDefinition() оболочки вернул не ksThinDefinition.");
            // Faces are selected into the definition's array before the side parameters are set.
            SelectFaces(part, faceIndices, com, shell.array(), "оболочки");
            // There are four combinations. Inward with thickness puts it in the second value, with
            // thin2 set. Outward with thickness puts it in the first value, with thin1 set.
            // Without a positive thickness, both values are 0 and only the side flag changes.
            switch (outward, hasThickness: HasPositive(thickness))
            {
                case (outward: false, hasThickness: false):
                    shell.SetSideParam(true, thin1: false, thin2: false, value1: 0, value2: 0);
                    break;
                case (outward: false, hasThickness: true):
                    shell.SetSideParam(true, thin1: false, thin2: true, value1: 0, value2: thickness.Value);
                    break;
                case (outward: true, hasThickness: false):
                    shell.SetSideParam(true, thin1: true, thin2: false, value1: 0, value2: 0);
                    break;
                default:
                    shell.SetSideParam(true, thin1: true, thin2: false, value1: thickness.Value, value2: 0);
                    break;
            }

            if (!feature.Create())
                throw new InvalidOperationException("Create() оболочки вернул FALSE.");

            // The thickness is linked even when HasPositive was false for it.
            LinkCreatedFeature(part, feature, [("Толщина оболочки", thickness)], report);
            return RegisterOwned(feature, com);
        }, ct);

    /// <summary>
    /// Builds a stiffening rib from a sketch. The thickness and angle come from ParameterInput, and
    /// side picks where the rib grows.
    /// </summary>
    public Task<string> RibAsync(string sketchId, ParameterInput thickness, string side = "up", bool symmetric = true, ParameterInput angle = default, string? name = null,
                                 CancellationToken ct = default, FeatureLinkReport? report = null) =>
        _dispatcher.InvokeAsync(() =>
        {
            using var com = new ComScope();

            // The side is validated before any COM object or feature is created, so an invalid
            // side leaves the part untouched.
            SketchGeometry.RequireSide(side);
            var part = com.Own(GetTopPart());
            var sketchEntry = RequireSketch(sketchId);
            // The sketch is closed first, because it is then given to the rib as its profile.
            CloseSketchCore(sketchId, sketchEntry);
            var feature = com.Own(NewEntity(part, Obj3dType.o3d_ribOperation, name));
            var rib = com.Own(feature.GetDefinition()) as ksRibDefinition
                      ?? throw new InvalidOperationException("GetDefinition() ребра вернул не ksRibDefinition.");

            rib.SetDirectionType(NormalToSketchDirection);
            rib.angle = angle.Value;
            rib.draftAngle = angle.Value;
            // Any accepted side other than "up" sets sideType to true. The symmetric flag is
            // passed straight through, together with the full thickness as depth.
            rib.SetSideParameters(symmetric, sideType: side != "up", depth: thickness.Value);

            var sketches = com.Own(rib.SketchArray()) as ksSketchEntityCollection
                           ?? throw new InvalidOperationException("SketchArray() вернул не ksSketchEntityCollection.");
            sketches.Add(sketchEntry.Entity);

            if (!feature.Create())
                throw new InvalidOperationException("Create() ребра вернул FALSE.");

            LinkCreatedFeature(part, feature, RibLinks(thickness, symmetric, angle), report);
            return RegisterOwned(feature, com);
        }, ct);

    /// <summary>
    /// Works like the wall part of ThinLinks. A symmetric rib splits the thickness into two halves,
    /// with expressions wrapped in parentheses before dividing by 2. The draft-angle link is always
    /// added.
    /// </summary>
    private static (string Label, ParameterInput Input)[] RibLinks(ParameterInput thickness, bool symmetric, ParameterInput angle)
    {
        var links = new List<(string Label, ParameterInput Input)>(3);
        if (symmetric)
        {
            var half = thickness.IsExpression
                ? thickness with { Expression = "(" + thickness.Expression + ")/2", Value = thickness.Value / 2 }
                : thickness with { Value = thickness.Value / 2 };
            links.Add(("Толщина стенки 1", half));
            links.Add(("Толщина стенки 2", half));
        }
        else
        {
            links.Add(("Толщина стенки 1", thickness));
        }
        links.Add(("Угол уклона", angle));
        return links.ToArray();
    }

    // Кинематическая операция: профиль из эскиза движется вдоль траектории-эскиза (PathPartArray).
    public Task<string> SweepAsync(string profileSketchId, string pathSketchId, bool cut = false,
                                   string? name = null, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            // The same sketch cannot serve as both profile and path. This is checked before any
            // sketch is closed or any entity is created.
            if (profileSketchId == pathSketchId)
                throw new ArgumentException("Профиль и траектория должны быть разными эскизами.", nameof(pathSketchId));

            var profileEntry = RequireSketch(profileSketchId);
            var pathEntry = RequireSketch(pathSketchId);
            // Both sketches are closed before the scope exists and before the feature definition
            // refers to them.
            CloseSketchCore(profileSketchId, profileEntry);
            CloseSketchCore(pathSketchId, pathEntry);

            using var com = new ComScope();

            var part = com.Own(GetTopPart());
            // The cut flag selects both the object type and the definition interface cast below.
            // The two must agree, or the cast throws.
            var objType = cut ? Obj3dType.o3d_cutEvolution : Obj3dType.o3d_bossEvolution;
            var feature = com.Own(NewEntity(part, objType, name));

            ksEntityCollection pathArray;
            if (cut)
            {
                var evolution = com.Own(feature.GetDefinition()) as ksCutEvolutionDefinition
                                ?? throw new InvalidOperationException("GetDefinition() кинематического выреза вернул не ksCutEvolutionDefinition.");
                evolution.cut = true;
                evolution.SetSketch(profileEntry.Entity);
                pathArray = com.Own(evolution.PathPartArray()) as ksEntityCollection
                            ?? throw new InvalidOperationException("PathPartArray() вернул не ksEntityCollection.");
                // Both branches set the same shift type and turn thin-wall mode off. The resulting
                // sweep is solid in both cases.
                evolution.sketchShiftType = 0;
                evolution.SetThinParam(false, 0, 0, 0);
            }
            else
            {
                var evolution = com.Own(feature.GetDefinition()) as ksBossEvolutionDefinition
                                ?? throw new InvalidOperationException("GetDefinition() кинематической операции вернул не ksBossEvolutionDefinition.");
                evolution.SetSketch(profileEntry.Entity);
                pathArray = com.Own(evolution.PathPartArray()) as ksEntityCollection
                            ?? throw new InvalidOperationException("PathPartArray() вернул не ksEntityCollection.");
                evolution.sketchShiftType = 0;
                evolution.SetThinParam(false, 0, 0, 0);
            }

            // The path sketch is the only entry in the path array.
            pathArray.Add(pathEntry.Entity);

            if (!feature.Create())
                throw new InvalidOperationException("Create() кинематической операции вернул FALSE (начало траектории не на плоскости профиля или несовместимая геометрия?).");

            return RegisterOwned(feature, com);
        }, ct);

    // Операция по сечениям (`ksBossLoftDefinition`/`ksCutLoftDefinition`): сечения — эскизы в заданном порядке.
    public Task<string> LoftAsync(IReadOnlyList<string> sketchIds, bool closed = false, bool cut = false,
                                  string? name = null, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            // Lofts through the sketches in the order given. Closed asks for the last section to
            // be joined back to the first.
            ArgumentNullException.ThrowIfNull(sketchIds);
            // Duplicate ids are removed before counting. ["a", "a", "b"] therefore gives two
            // sections, and ["a", "a"] is rejected as a single section.
            var ids = sketchIds.Distinct().ToList();
            if (ids.Count < 2)
                throw new ArgumentException("Нужно минимум 2 сечения для операции по сечениям.", nameof(sketchIds));

            // Every sketch is resolved before any is closed, so an unknown id throws before any
            // sketch is changed.
            var entries = ids.Select(RequireSketch).ToList();
            for (var i = 0; i < ids.Count; i++)
                CloseSketchCore(ids[i], entries[i]);

            using var com = new ComScope();

            var part = com.Own(GetTopPart());
            var objType = cut ? Obj3dType.o3d_cutLoft : Obj3dType.o3d_bossLoft;
            var feature = com.Own(NewEntity(part, objType, name));

            ksEntityCollection sections;
            if (cut)
            {
                var loft = com.Own(feature.GetDefinition()) as ksCutLoftDefinition
                           ?? throw new InvalidOperationException("GetDefinition() выреза по сечениям вернул не ksCutLoftDefinition.");
                loft.cut = true;
                sections = com.Own(loft.Sketchs()) as ksEntityCollection
                           ?? throw new InvalidOperationException("Sketchs() вернул не ksEntityCollection.");
                // Both branches pass the same loft flags and turn thin-wall mode off. Only the
                // definition type and the cut flag differ.
                loft.SetLoftParam(closed, false, true);
                loft.SetThinParam(false, 0, 0, 0);
            }
            else
            {
                var loft = com.Own(feature.GetDefinition()) as ksBossLoftDefinition
                           ?? throw new InvalidOperationException("GetDefinition() операции по сечениям вернул не ksBossLoftDefinition.");
                sections = com.Own(loft.Sketchs()) as ksEntityCollection
                           ?? throw new InvalidOperationException("Sketchs() вернул не ksEntityCollection.");
                loft.SetLoftParam(closed, false, true);
                loft.SetThinParam(false, 0, 0, 0);
            }

            foreach (var entry in entries)
                sections.Add(entry.Entity);

            if (!feature.Create())
            {
                // Причину отказа ищем по каждому сечению; непрочитанное сечение помечается отдельно.
                var scans = entries.Select((entry, i) => TryScanSection(ids[i], i + 1, entry) ?? LoftSectionScan.Unread(ids[i], i + 1)).ToList();
                // The scans are numbered from 1 in section order. Sections that cannot be read are
                // marked as unread instead of being left out, and LoftSectionCheck builds the
                // diagnosis from them.
                throw new InvalidOperationException("Create() операции по сечениям вернул FALSE." + LoftSectionCheck.Diagnose(scans, cut));
            }

            return RegisterOwned(feature, com);
        }, ct);

    /// <summary>
    /// Repeats the given features along a coordinate axis. It produces count instances spaced step
    /// apart.
    /// </summary>
    public Task<string> LinearPatternAsync(IReadOnlyList<string> featureIds, CoordinateAxis axis,
                                           ParameterInput count, ParameterInput step, bool geometric = false,
                                           string? name = null, CancellationToken ct = default,
                                           FeatureLinkReport? report = null) =>
        _dispatcher.InvokeAsync(() =>
        {
            using var com = new ComScope();

            var part = com.Own(GetTopPart());
            var pattern = com.Own(NewEntity(part, Obj3dType.o3d_meshCopy, name));
            var linear = com.Own(pattern.GetDefinition()) as ksLinearPatternDefinition
                         ?? throw new InvalidOperationException("GetDefinition() массива по сетке вернул не ksLinearPatternDefinition.");

            // The axis enum value is cast directly to the API's short code, and the direction is
            // always normal.
            linear.SetDirectionParam(geometric, axisType: (short)axis, directionType: (short)Direction_Type.dtNormal);
            // PatternCount runs here, after the entity already exists. A non-integer count or a
            // count below 2 throws at this point.
            linear.SetInstanceParam(countInstance: PatternCount(count), step: step.Value);

            var elements = com.Own(linear.GetOperationArray()) as ksEntityCollection
                           ?? throw new InvalidOperationException("GetOperationArray() массива по сетке вернул не ksEntityCollection.");
            AddFeaturesToArray(part, featureIds, com, elements);

            if (!pattern.Create())
                throw new InvalidOperationException("Create() массива по сетке вернул FALSE.");

            LinkCreatedFeature(part, pattern, PatternLinks("Количество по оси", count, "Шаг по оси", step), report);
            return RegisterOwned(pattern, com);
        }, ct);

    /// <summary>
    /// Turns a numeric count into a whole number of instances. For example, 3.0000000001 gives 3,
    /// 2.5 is rejected because it is 0.5 away from an integer, and 1 fails the minimum of 2.
    /// </summary>
    private static int PatternCount(ParameterInput count)
    {
        var value = Math.Round(count.Value);
        // A tolerance of 1e-9 accepts results of expressions that are off only by floating-point
        // rounding.
        if (Math.Abs(count.Value - value) > 1e-9)
            throw new ArgumentException(
                $"count «{count}» = {count.Value.ToString("G6", CultureInfo.InvariantCulture)} — число экземпляров должно быть целым.",
                nameof(count));
        SketchGeometry.RequireMin((int)value, 2, nameof(count));
        return (int)value;
    }

    // Количество связывается с параметром только тогда, когда задано выражением.
    private static (string Label, ParameterInput Input)[] PatternLinks(
        string countNote, ParameterInput count, string stepNote, ParameterInput step) =>
        count.IsExpression
            ? [(countNote, count), (stepNote, step)]
            : [(stepNote, step)];

    /// <summary>
    /// Repeats the features around an axis. The step is the angle between neighbouring instances.
    /// </summary>
    public Task<string> CircularPatternAsync(IReadOnlyList<string> featureIds, CoordinateAxis axis,
                                             ParameterInput count, ParameterInput step, bool reverse = false,
                                             bool geometric = false, string? name = null, CancellationToken ct = default,
                                             FeatureLinkReport? report = null) =>
        _dispatcher.InvokeAsync(() =>
        {
            using var com = new ComScope();

            var part = com.Own(GetTopPart());
            var pattern = com.Own(NewEntity(part, Obj3dType.o3d_circularCopy, name));
            var circular = com.Own(pattern.GetDefinition()) as ksCircularPatternDefinition
                           ?? throw new InvalidOperationException("GetDefinition() кругового массива вернул не ksCircularPatternDefinition.");
            // Turns the pattern into a single-row circular pattern, so only the first-direction
            // settings below apply.
            circular.pattern1d = true;

            // step.Value is passed both as the angle here and as step1 below. The reverse flag
            // flips the direction of rotation.
            circular.SetDirectionParam(reverse, geometric, ang: step.Value, axis: (short)axis);
            circular.SetInstanceParam(numberIn1: PatternCount(count), step1: step.Value);

            var elements = com.Own(circular.GetOperationArray()) as ksEntityCollection
                           ?? throw new InvalidOperationException("GetOperationArray() кругового массива вернул не ksEntityCollection.");
            AddFeaturesToArray(part, featureIds, com, elements);

            if (!pattern.Create())
                throw new InvalidOperationException("Create() кругового массива вернул FALSE.");

            LinkCreatedFeature(part, pattern, PatternLinks("Количество элементов", count, "Угол между элементами", step), report);
            return RegisterOwned(pattern, com);
        }, ct);

    // Зеркальная копия выбранных элементов детали относительно базовой плоскости.
    public Task<string> MirrorOperationAsync(IReadOnlyList<string> featureIds, BasePlane plane,
                                             string? name = null, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            // Mirrors only the listed features about a base plane.
            using var com = new ComScope();

            var part = com.Own(GetTopPart());
            var mirror = com.Own(NewEntity(part, Obj3dType.o3d_mirrorOperation, name));
            var def = com.Own(mirror.GetDefinition()) as ksMirrorDefinition
                      ?? throw new InvalidOperationException("GetDefinition() зеркалирования вернул не ksMirrorDefinition.");
            def.plane = (short)plane;
            // This mirror is not set to copy the source operations.
            def.srcCopyOperation = false;
            var operations = com.Own(def.GetOperationArray()) as ksEntityCollection
                             ?? throw new InvalidOperationException("GetOperationArray() зеркалирования вернул не ksEntityCollection.");
            AddFeaturesToArray(part, featureIds, com, operations);

            if (!mirror.Create())
                throw new InvalidOperationException("Create() зеркалирования вернул FALSE.");

            return RegisterOwned(mirror, com);
        }, ct);

    // Зеркальная копия всей детали.
    public Task<string> MirrorBodyAsync(BasePlane plane, string? name = null, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            using var com = new ComScope();

            var part = com.Own(GetTopPart());
            var mirror = com.Own(NewEntity(part, Obj3dType.o3d_mirrorAllOperation, name));
            var def = com.Own(mirror.GetDefinition()) as ksMirrorPartDefinition
                      ?? throw new InvalidOperationException("GetDefinition() зеркалирования детали вернул не ksMirrorPartDefinition.");
            def.plane = (short)plane;
            // MirrorElementsAll selects what the whole-part mirror covers. No feature list is
            // needed.
            def.SetElementsArray(MirrorElementsAll);

            if (!mirror.Create())
                throw new InvalidOperationException("Create() зеркалирования детали вернул FALSE.");

            return RegisterOwned(mirror, com);
        }, ct);

    // Уклон выбранных граней относительно нейтральной базовой плоскости.
    public Task<string> DraftAsync(IReadOnlyList<int> faceIndices, BasePlane neutralPlane,
                                   ParameterInput angle, bool outward = false, string? name = null,
                                   CancellationToken ct = default, FeatureLinkReport? report = null) =>
        _dispatcher.InvokeAsync(() =>
        {
            using var com = new ComScope();

            var part = com.Own(GetTopPart());
            var feature = com.Own(NewEntity(part, Obj3dType.o3d_incline, name));
            var draft = com.Own(feature.GetDefinition()) as ksDraftDefinition
                        ?? throw new InvalidOperationException("GetDefinition() уклона вернул не ksDraftDefinition.");
            // Faces are selected into the draft's own array before the draft parameters and the
            // neutral plane are set.
            SelectFaces(part, faceIndices, com, draft.Array(), "уклона");
            // The angle is applied as given and is not checked for sign or range, unlike fillet
            // and chamfer sizes.
            draft.SetDraftParam(ByNormal: false, Conical: false,
                                Angle: angle.Value, DraftOutward: outward, ButtonHandle: true);
            // The base plane enum is turned into a selected plane object of this part, which
            // serves as the neutral plane.
            draft.SetPlane(neutralPlane.Select(part));

            if (!feature.Create())
                throw new InvalidOperationException("Create() уклона вернул FALSE.");

            LinkCreatedFeature(part, feature, [("Угол уклона", angle)], report);
            return RegisterOwned(feature, com);
        }, ct);

    public Task<string> DeleteAsync(string id, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() => DeleteCore(id), ct);

    /// <summary>
    /// Deletes several handles in a single dispatcher call and returns one result line per distinct
    /// handle, plus the number actually deleted.
    /// </summary>
    public Task<BatchDeleteResult> DeleteManyAsync(IReadOnlyList<string> ids, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            ArgumentNullException.ThrowIfNull(ids);
            // Ids are deduplicated by ordinal comparison. They are then deleted in descending
            // OrderKey order, with ties broken by descending ordinal id, so the same input always
            // gives the same order.
            var ordered = ids.Distinct(StringComparer.Ordinal)
                             .OrderByDescending(BuildHandles.OrderKey)
                             .ThenByDescending(i => i, StringComparer.Ordinal)
                             .ToList();
            // The emptiness check runs after deduplication. It rejects only an empty list, since
            // any non-empty list still has at least one id after deduplication.
            if (ordered.Count == 0)
                throw new ArgumentException("Нужен хотя бы один хендл для удаления.", nameof(ids));

            var lines = new List<string>(ordered.Count);
            var deleted = 0;
            foreach (var id in ordered)
            {
                // An id that is neither a sketch nor a feature is reported in its result line and
                // skipped. It does not stop the batch and is not counted.
                if (!_sketches.ContainsKey(id) && !_features.ContainsKey(id))
                {
                    lines.Add(id + " — " + UnknownText(id, null));
                    continue;
                }
                try
                {
                    // Only the exception types listed are caught per id, so one failed deletion
                    // does not abort the rest. Any other exception ends the whole batch.
                    lines.Add(DeleteCore(id));
                    deleted++;
                }
                catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException
                                               or COMException or InvalidComObjectException)
                {
                    lines.Add(id + " — удалить не удалось: " + ex.Message);
                }
            }
            // The deleted count includes only ids where DeleteCore returned normally.
            return new BatchDeleteResult(deleted, lines);
        }, ct);
}
