/*
 * Turns sketch entities already drawn through the KOMPAS 2D API into a constrained, dimensioned
 * profile. JoinEndpoints merges coincident ends of segments and arcs into union-find clusters. It
 * adds tangency where a joint is already smooth and returns the joints that RigidPoints and
 * BothEndsFilleted later read. PointIndex maps an anchor to the point numbers that constraints
 * use. Linear, angular, radial and diametral dimensions are created in the sketch's symbols
 * container, and each COM object they create is appended to the caller's owned list.
 * DriveWithVariable fixes a dimension and attaches a sketch variable to it; BindSketchVariables
 * later writes values or expressions into those variables through the sketch's tree feature,
 * rebuilds the part and reads the results back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kompas.Mcp.Core.Interop;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;
using KompasAPI7;

namespace Kompas.Mcp.Core.Modeling
{
    /// <summary>
    /// Параметрическая модель детали.
    /// </summary>
    public sealed partial class PartModeler : IDisposable
    {
        // Номер точки объекта эскиза для ограничения: у дуги начало — 1, конец — 2;
        // у отрезка начало — 0, конец — 1; окружность, точка и кривая целиком — 0.
        static int PointIndex(IReadOnlyList<SketchEntity> entities, SketchAnchor a)
        {
            // Example: an arc's End gives 2 and its Start gives 1; a line's End gives 1 and its
            // Start gives 0. A Curve anchor, a missing point, a circle or a point always gives 0.
            // Splines follow the arc numbering, the same numbering JoinEndpoints records for arc
            // ends.
            var kind = entities[a.Entity].Kind;
            return a.Point is not { } p || p == SketchPointKind.Curve
                || kind == SketchEntityKind.Circle || kind == SketchEntityKind.Point ? 0
                : kind is SketchEntityKind.Arc or SketchEntityKind.Arc3Points or SketchEntityKind.Spline
                    ? (p == SketchPointKind.Start ? 1 : p == SketchPointKind.End ? 2 : 0)
                : p == SketchPointKind.End ? 1 : 0;
        }

        // Точки группы, которые отодвигаются общими размерами: по одной на каждый узел
        // соединений группы (кроме узлов со скруглением) и по одной на каждую свободную
        // кривую или точку группы.
        static IEnumerable<(IDrawingObject obj, int index)> RigidPoints(
            IReadOnlyList<SketchEntity> entities, IDrawingObject[][] objs, int[] groups,
            int group, List<Joint> joints)
        {
            // Clusters that touch any fillet entity; their nodes are left out, so only unfilleted
            // corners are returned.
            var free = joints.Where(j => entities[j.Entity].FilletOf != null)
                .Select(j => j.Cluster).ToHashSet();
            // Gives one point per cluster, taken from the first joint of the group met in list
            // order.
            var seen = new HashSet<int>();
            foreach (var j in joints)
                if (groups[j.Entity] == group && !free.Contains(j.Cluster) && seen.Add(j.Cluster))
                    yield return (j.Obj, j.Index);
            // Entities that SketchDimensions.IsCurve accepts, plus sketch points, contribute point
            // 0 of their first drawing object; fillet arcs are excluded.
            for (var i = 0; i < entities.Count; i++)
                if (groups[i] == group && entities[i].FilletOf == null
                    && (SketchDimensions.IsCurve(entities[i]) || entities[i].Kind == SketchEntityKind.Point))
                    yield return (objs[i][0], 0);
        }

        /// <summary>
        /// Only the line-kind entities among the fillet neighbours of the group.
        /// </summary>
        static IEnumerable<int> FilletNeighbourLines(
            IReadOnlyList<SketchEntity> entities, int[] groups, int group) =>
            FilletNeighbours(entities, groups, group).Where(n => entities[n].Kind == SketchEntityKind.Line);

        /// <summary>
        /// FilletOf.First and Second are entity indices; Distinct keeps a line shared by two
        /// fillets from appearing twice.
        /// </summary>
        static IEnumerable<int> FilletNeighbours(IReadOnlyList<SketchEntity> entities, int[] groups, int group) =>
            entities.Where((e, i) => groups[i] == group && e.FilletOf != null)
                .SelectMany(e => new[] { e.FilletOf!.First, e.FilletOf.Second }).Distinct();

        /// <summary>
        /// A joint counts when its cluster also holds a fillet entity's end.
        /// </summary>
        static bool BothEndsFilleted(IReadOnlyList<SketchEntity> entities, List<Joint> joints, int n)
        {
            var filleted = joints.Where(j => entities[j.Entity].FilletOf != null)
                .Select(j => j.Cluster).ToHashSet();
            // Two or more such joints means both ends of entity n run into fillets, e.g. a line
            // between two rounded corners.
            return joints.Count(j => j.Entity == n && filleted.Contains(j.Cluster)) >= 2;
        }

        // Сшивает совпадающие концы отрезков и дуг ограничением «совпадение точек»;
        // гладкий стык получает ещё и касание, почти гладкий — подсказку в near.
        static List<Joint> JoinEndpoints(IReadOnlyList<SketchEntity> entities, IDrawingObject[][] objs,
            List<(IDrawingObject, IDrawingObject)> tangents,
            List<(IDrawingObject, IDrawingObject, string)>? near = null)
        {
            // The index stored here uses the PointIndex numbering: segments 0/1, arcs and splines
            // 1/2; entity is the source index into entities.
            var ends = new List<(double x, double y, IDrawingObject obj, int index, int entity)>();
            // Every drawing object of an entity contributes its two ends, so an entity drawn as
            // several segments gives several pairs.
            for (var i = 0; i < entities.Count; i++)
                foreach (var obj in objs[i])
                    if (SketchDimensions.SegmentCount(entities[i]) > 0)
                    {
                        var s = (ILineSegment)obj;
                        ends.Add((s.X1, s.Y1, obj, 0, i));
                        ends.Add((s.X2, s.Y2, obj, 1, i));
                    }
                    else if (entities[i].Kind is SketchEntityKind.Arc or SketchEntityKind.Arc3Points or SketchEntityKind.Spline)
                    {
                        var a = (IArc)obj;
                        ends.Add((a.X1, a.Y1, obj, 1, i));
                        ends.Add((a.X2, a.Y2, obj, 2, i));
                    }

            // Coordinates closer than this on both axes count as the same point.
            var tol = JoinTolerance;
            // Union-find over ends: each end starts as its own root.
            var parent = Enumerable.Range(0, ends.Count).ToArray();
            // Path compression: each visited node is re-pointed at the root.
            int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
            for (var a = 0; a < ends.Count; a++)
                for (var b = a + 1; b < ends.Count; b++)
                {
                    // The two ends of one object are never joined to each other.
                    if (ReferenceEquals(ends[a].obj, ends[b].obj)) continue;
                    // Per-axis box test, not a Euclidean distance.
                    if (Math.Abs(ends[a].x - ends[b].x) > tol || Math.Abs(ends[a].y - ends[b].y) > tol) continue;
                    // Skips pairs already connected through other ends. Example: ends A, B and C
                    // meet at one point; A–B and A–C get merge constraints, then B–C is skipped,
                    // so two constraints are made instead of three.
                    if (Find(a) == Find(b)) continue;
                    // Joins the two roots; the merge constraint below is applied to every pair
                    // that passes this check.
                    parent[Find(a)] = Find(b);

                    Constrain(ends[a].obj, ksConstraintTypeEnum.ksCMergePoints, "совпадение точек",
                        ends[a].index, ends[b].obj, ends[b].index);
                    // Tangency is tested at a's end coordinates; kink is filled even when the
                    // joint is not smooth, so the hint below can use it.
                    if (TangentIfTouching(ends[a].obj, ends[b].obj, ends[a].x, ends[a].y, out var kink))
                        tangents.Add((ends[a].obj, ends[b].obj));
                    else if (near != null)
                    {
                        // Only joints that are not already tangent can get a near-tangent hint;
                        // the hint is recorded only when SketchDimensions returns non-null.
                        var hint = SketchDimensions.NearTangentHint(ends[a].entity, ends[b].entity, kink,
                            ends[a].x, ends[a].y);
                        if (hint != null) near.Add((ends[a].obj, ends[b].obj, hint));
                    }
                }
            // Roots are read after every union, so all ends of one node share the same Cluster
            // value.
            return ends.Select((e, i) => new Joint(Obj: e.obj, Index: e.index, Entity: e.entity, Cluster: Find(i)))
                .ToList();
        }

        // Касание ставится только там, где стык двух дуг или отрезка с дугой уже гладкий;
        // угол излома возвращается в любом случае, когда его можно посчитать.
        static bool TangentIfTouching(IDrawingObject a, IDrawingObject b, double x, double y, out double? kink)
        {
            // Stays null for pairs that are neither arc–arc nor segment–arc, e.g. two lines.
            kink = null;
            if (a is IArc first && b is IArc second)
            {
                // (-ry, rx) is the first arc's radius vector turned 90°, i.e. its tangent
                // direction at the joint; it is compared with the second arc's radius vector
                // there.
                var rx = x - first.Xc;
                var ry = y - first.Yc;
                kink = SketchDimensions.JointKinkDegrees(-ry, rx, x - second.Xc, y - second.Yc);
                if (!SketchDimensions.IsTangentJoint(-ry, rx, x - second.Xc, y - second.Yc, second.Radius))
                    return false;
                Constrain(a, ksConstraintTypeEnum.ksCTangentToCurve, "касание двух дуг", 0, b);
                return true;
            }

            // The segment–arc case is accepted in either order; seg and arc are normalised so the
            // same test serves both.
            ILineSegment? seg = null;
            IArc? arc = null;
            if (a is ILineSegment lineA && b is IArc arcB) (seg, arc) = (lineA, arcB);
            else if (b is ILineSegment lineB && a is IArc arcA) (seg, arc) = (lineB, arcA);
            if (seg == null || arc == null) return false;

            // The segment's direction is compared with the arc's radius vector at the joint point.
            kink = SketchDimensions.JointKinkDegrees(seg.X2 - seg.X1, seg.Y2 - seg.Y1, x - arc.Xc, y - arc.Yc);
            if (!SketchDimensions.IsTangentJoint(seg.X2 - seg.X1, seg.Y2 - seg.Y1, x - arc.Xc, y - arc.Yc, arc.Radius))
                return false;
            Constrain(seg, ksConstraintTypeEnum.ksCTangentToCurve, "касание отрезка и дуги", 0, arc);
            return true;
        }

        /// <summary>
        /// Creates one parametric constraint on obj and throws with the given description when
        /// KOMPAS refuses it. The constraint object is released in finally, including on that
        /// throw.
        /// </summary>
        private static void Constrain(IDrawingObject obj, ksConstraintTypeEnum type, string what,
            int index = 0, IDrawingObject? partner = null, int partnerIndex = 0, IDrawingObject? axis = null)
        {
            var k = ((IDrawingObject1)obj).NewConstraint();
            try
            {
                k.ConstraintType = type;
                k.Index = index;
                // PartnerIndex is set only together with a partner; for single-object constraints
                // it stays unset.
                if (partner != null) { k.Partner = partner; k.PartnerIndex = partnerIndex; }
                if (axis != null) k.Axis = axis;
                if (!k.Create()) throw new InvalidOperationException($"КОМПАС не наложил ограничение «{what}» ({type}).");
            }
            finally { ReleaseCom(k); }
        }

        /// <summary>
        /// Dimensions the segment's own end points, so the result associates with that segment.
        /// </summary>
        private static IDrawingObject SegmentDimension(ISymbols2DContainer symbols, ILineSegment seg,
            SketchDimensionKind kind, List<object> owned)
        {
            return LinearDimension(symbols, (seg.X1, seg.Y1), (seg.X2, seg.Y2), kind, owned);
        }

        private static IDrawingObject LinearDimension(ISymbols2DContainer symbols,
            (double x, double y) p1, (double x, double y) p2, SketchDimensionKind kind, List<object> owned)
        {
            // Both the collection and the new dimension go into owned; the caller is left to
            // release them.
            var col = symbols.LineDimensions;
            owned.Add(col);
            var dim = col.Add() ?? throw new InvalidOperationException("LineDimensions.Add вернул null.");
            owned.Add(dim);

            // Положение размерной линии задаётся до Update: горизонтальный размер — над
            // отрезком, вертикальный — справа от него, выровненный — по нормали.
            var (x1, y1) = p1;
            var (x2, y2) = p2;
            // Clamping to JoinTolerance keeps the divisions below finite for a zero-length pair.
            var len = Math.Max(Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)), JoinTolerance);
            // Example: a 40 mm span gives offset 8; a 10 mm span gives len/5 = 2, raised to the 5
            // mm floor.
            var offset = Math.Max(5.0, len / 5);
            var mx = (x1 + x2) / 2;
            var my = (y1 + y2) / 2;
            // Example: (0,0)–(10,0) horizontal places the text at (5,5). An aligned (0,0)–(0,10)
            // uses the left normal: (0 − 10/10·5, 5 + 0) = (−5,5).
            var (ox, oy) = kind switch
            {
                SketchDimensionKind.Horizontal => (mx, Math.Max(y1, y2) + offset),
                SketchDimensionKind.Vertical => (Math.Max(x1, x2) + offset, my),
                _ => (mx - (y2 - y1) / len * offset, my + (x2 - x1) / len * offset)
            };

            dim.X3 = ox;
            dim.Y3 = oy;
            dim.X1 = x1;
            dim.Y1 = y1;
            dim.X2 = x2;
            dim.Y2 = y2;
            dim.Orientation = kind switch
            {
                SketchDimensionKind.Horizontal => ksLineDimensionOrientationEnum.ksLinDHorizontal,
                SketchDimensionKind.Vertical => ksLineDimensionOrientationEnum.ksLinDVertical,
                _ => ksLineDimensionOrientationEnum.ksLinDParallel
            };
            // Update must succeed before Associate so the dimension exists with its points in
            // place.
            if (!dim.Update()) throw new InvalidOperationException("ILineDimension.Update вернул FALSE.");
            // At least two merge-point constraints means both measured points were bound to sketch
            // geometry; fewer means a point fell on empty space.
            if (!((IDrawingObject1)dim).Associate() || CountConstraints(dim, ksConstraintTypeEnum.ksCMergePoints) < 2)
                throw new InvalidOperationException(
                    "размер не привязался к обеим точкам — в этом месте нет точки отрезка, окружности или дуги.");
            return dim;
        }

        private static IDrawingObject AngleDimension(ISymbols2DContainer symbols, ILineSegment first,
            ILineSegment second, double target, List<object> owned)
        {
            // The vertex is where the infinite lines cross, so the segments need not touch.
            var vertex = Intersection(first, second)
                ?? throw new InvalidOperationException("отрезки параллельны — угла между ними нет.");
            // The second ray runs from the vertex toward the farther end of the second segment.
            return AngleDimension(symbols, first, second, vertex, Away(second, vertex), target, owned);
        }

        // Угол между отрезком и осью: вершина — пересечение прямой отрезка с осью,
        // луч оси берётся в сторону середины отрезка.
        private static IDrawingObject AxisAngleDimension(ISymbols2DContainer symbols, ILineSegment first,
            IDrawingObject axis, (double x, double y) dir, double target, List<object> owned)
        {
            // Solves for the point where first's line crosses the axis line, which passes through
            // the origin along dir. When they are parallel, t is 0 and the vertex is first's
            // start.
            var dx = first.X2 - first.X1;
            var dy = first.Y2 - first.Y1;
            var cross = dx * dir.y - dy * dir.x;
            var t = Math.Abs(cross) < 1e-12 ? 0.0 : (-first.X1 * dir.y + first.Y1 * dir.x) / cross;
            (double x, double y) vertex = (first.X1 + t * dx, first.Y1 + t * dy);
            var mx = (first.X1 + first.X2) / 2 - vertex.x;
            var my = (first.Y1 + first.Y2) / 2 - vertex.y;
            // The axis ray is flipped, if needed, to point toward the segment's midpoint.
            var sign = mx * dir.x + my * dir.y >= 0 ? 1 : -1;
            var length = Math.Max(Math.Abs(mx), Math.Abs(my)) * 2;
            return AngleDimension(symbols, first, axis, vertex, ((dir.x * sign, dir.y * sign), length), target, owned);
        }

        // Размерная дуга ставится на биссектрисе между лучами, на половине длины
        // более короткого из них (но не ближе 3 мм к вершине).
        private static IDrawingObject AngleDimension(ISymbols2DContainer symbols, ILineSegment first,
            IDrawingObject second, (double x, double y) vertex, ((double x, double y) dir, double length) away2,
            double target, List<object> owned)
        {
            // dir1 and dir2 are unit vectors, so their sum points along the bisector.
            var (dir1, len1) = Away(first, vertex);
            var (dir2, len2) = away2;
            var bx = dir1.x + dir2.x;
            var by = dir1.y + dir2.y;
            var norm = Math.Sqrt(bx * bx + by * by);
            // Opposite rays (a straight angle) cancel out; the perpendicular to dir1 is used
            // instead.
            if (norm < 1e-9)
            {
                bx = -dir1.y;
                by = dir1.x;
                norm = 1.0;
            }
            // Example: rays of 20 and 4 mm give 4/2 = 2, which is raised to the 3 mm floor.
            var radius = Math.Max(3.0, Math.Min(len1, len2) / 2);

            var col = symbols.AngleDimensions;
            owned.Add(col);
            var dim = col.Add(DrawingObjectTypeEnum.ksDrADimension)
                ?? throw new InvalidOperationException("AngleDimensions.Add вернул null.");
            owned.Add(dim);
            dim.BaseObject1 = first;
            dim.BaseObject2 = second;
            // Targets up to 90° measure the smaller angle between the objects, larger targets the
            // larger one.
            dim.DimensionType = target <= 90
                ? ksAngleDimTypeEnum.ksADMinAngle
                : ksAngleDimTypeEnum.ksADMaxAngle;
            // The text point on the bisector selects which of the angles the dimension shows.
            dim.X3 = vertex.x + bx / norm * radius;
            dim.Y3 = vertex.y + by / norm * radius;
            if (!dim.Update()) throw new InvalidOperationException("IAngleDimension.Update вернул FALSE.");
            return dim;
        }

        // Направление от вершины к дальнему концу отрезка и расстояние до него.
        private static ((double x, double y) dir, double length) Away(ILineSegment s, (double x, double y) v)
        {
            // The farther endpoint is taken, so a vertex that sits on one end of the segment still
            // yields a usable ray.
            var d1 = Math.Sqrt((s.X1 - v.x) * (s.X1 - v.x) + (s.Y1 - v.y) * (s.Y1 - v.y));
            var d2 = Math.Sqrt((s.X2 - v.x) * (s.X2 - v.x) + (s.Y2 - v.y) * (s.Y2 - v.y));
            var (ex, ey, d) = d2 >= d1 ? (s.X2, s.Y2, d2) : (s.X1, s.Y1, d1);
            return (((ex - v.x) / d, (ey - v.y) / d), d);
        }

        // Точка пересечения прямых, на которых лежат отрезки; null — если они параллельны.
        private static (double x, double y)? Intersection(ILineSegment a, ILineSegment b)
        {
            // Parametric form: the result is a.X1 + t·(a direction), with t found by Cramer's rule
            // against b.
            var ax = a.X2 - a.X1;
            var ay = a.Y2 - a.Y1;
            var bx = b.X2 - b.X1;
            var by = b.Y2 - b.Y1;
            var det = ax * by - ay * bx;
            // Near-zero determinant means parallel or collinear lines, reported as null.
            if (Math.Abs(det) < 1e-12) return null;
            var t = ((b.X1 - a.X1) * by - (b.Y1 - a.Y1) * bx) / det;
            return (a.X1 + t * ax, a.Y1 + t * ay);
        }

        private static int CountConstraints(IDrawingObject obj, ksConstraintTypeEnum type)
        {
            // A result that is not an object array counts as no constraints.
            if (((IDrawingObject1)obj).Constraints is not object[] all) return 0;
            try
            {
                return all.Count(c => c is IParametriticConstraint k && k.ConstraintType == type);
            }
            finally
            {
                // Every element of the returned array is released, matching or not.
                foreach (var c in all) ReleaseCom(c);
            }
        }

        private static IDrawingObject CircularDimension(ISymbols2DContainer symbols, IDrawingObject curve,
            bool diameter, List<object> owned)
        {
            // Diameter and radius dimensions use separate collections; both reference the same
            // curve as BaseObject.
            if (diameter)
            {
                var col = symbols.DiametralDimensions;
                owned.Add(col);
                var dim = col.Add() ?? throw new InvalidOperationException("DiametralDimensions.Add вернул null.");
                owned.Add(dim);
                dim.BaseObject = curve;
                if (!dim.Update()) throw new InvalidOperationException("IDiametralDimension.Update вернул FALSE.");
                return dim;
            }

            var radials = symbols.RadialDimensions;
            owned.Add(radials);
            var radial = radials.Add() ?? throw new InvalidOperationException("RadialDimensions.Add вернул null.");
            owned.Add(radial);
            radial.BaseObject = curve;
            if (!radial.Update()) throw new InvalidOperationException("IRadialDimension.Update вернул FALSE.");
            return radial;
        }

        // Делает размер управляющим: фиксирует его и заводит для него переменную эскиза;
        // возвращает имя этой переменной.
        private static string DriveWithVariable(IDrawingObject dim)
        {
            try
            {
                // Fixing happens first; a refusal here is rethrown as a redundant-dimension
                // message with the original as inner exception.
                Constrain(dim, ksConstraintTypeEnum.ksCFixedDim, "фиксированный размер");
            }
            catch (InvalidOperationException e)
            {
                throw new InvalidOperationException(
                    "КОМПАС отверг размер как ЛИШНИЙ — эта величина уже следует из других размеров и ограничений (сшитые концы, касание отрезка с дугой, горизонтальность/вертикальность, опора). Уберите этот размер или тот, из которого он следует.",
                    e);
            }

            // A second constraint links the fixed dimension to a new sketch variable, whose name
            // KOMPAS assigns and is read back.
            var k = ((IDrawingObject1)dim).NewConstraint();
            try
            {
                k.ConstraintType = ksConstraintTypeEnum.ksCDimWithVariable;
                if (!k.Create())
                    throw new InvalidOperationException("КОМПАС не создал размер с переменной (ksCDimWithVariable).");
                // A blank or unreadable name is rejected, since BindSketchVariables finds
                // variables only by this name.
                var name = (ComHelper.SafeStr(() => k.Variable) ?? "").Trim();
                if (name.Length == 0)
                    throw new InvalidOperationException("размер с переменной создан, но имя переменной не читается.");
                return name;
            }
            finally { ReleaseCom(k); }
        }

        // Записывает значения и выражения размеров в переменные эскиза, перестраивает
        // деталь и возвращает для каждого размера имя переменной и её итоговое значение.
        private IReadOnlyList<(string variable, double? value)> BindSketchVariables(ksEntity sketch,
            IReadOnlyList<SketchDimension> dims, string[] variables)
        {
            // variables is parallel to dims: variables[i] belongs to dims[i], and constraint
            // entries are skipped throughout.
            ksPart? part = null;
            ksDocument3D? doc = null;
            ksFeature? feature = null;
            try
            {
                part = GetTopPart();
                doc = ActiveDoc3D();
                feature = ComHelper.As<ksFeature>(sketch.GetFeature())
                    ?? throw new InvalidOperationException(
                        "Эскиз закрыт, но его узел дерева не получен — размеры остались литералами.");

                for (var i = 0; i < dims.Count; i++)
                {
                    if (dims[i].IsConstraint) continue;
                    var dim = dims[i];
                    var index = i;
                    // "R" with the invariant culture writes the number so it parses back to the
                    // same double, e.g. 12.5 becomes "12.5".
                    var text = dim.Value.IsExpression
                        ? dim.Value.Expression
                        : dim.Value.Value.ToString("R", CultureInfo.InvariantCulture);
                    WithSketchVariable(feature, variables[index], v =>
                    {
                        v.Expression = text;
                        // The read-back is accepted if it equals the text exactly or, for plain
                        // numbers, parses within a relative 1e-5. Example: a value of 100 allows
                        // ±0.001, while 0.5 still allows ±1e-5 because of the Max(1, …).
                        var got = (ComHelper.SafeStr(() => v.Expression) ?? "").Trim();
                        var sameNumber = !dim.Value.IsExpression
                            && double.TryParse(got, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                            && Math.Abs(number - dim.Value.Value) <= 1e-5 * Math.Max(1.0, Math.Abs(dim.Value.Value));
                        if (!sameNumber && !string.Equals(got, text, StringComparison.Ordinal))
                            throw new InvalidOperationException(
                                $"КОМПАС не принял выражение «{text}» для размера {dim.Describe(index)} (переменная {variables[index]}): осталось «{got}».");
                        // The return value is unused; WithSketchVariable simply needs a result
                        // type.
                        return 0;
                    });
                }

                // Variables are recalculated first, then the document is rebuilt from them; either
                // failure throws.
                if (!part.RebuildModel())
                    throw new InvalidOperationException(
                        "Размеры эскиза связаны, но пересчёт переменных отказал (RebuildModel = FALSE).");
                if (!doc.RebuildDocument())
                    throw new InvalidOperationException("Размеры эскиза связаны, но деталь по ним не перестроилась.");

                var result = new (string variable, double? value)[dims.Count];
                // Constraint entries come back as ("", null). A value that is non-finite or throws
                // on read also becomes null rather than failing the whole binding.
                for (var j = 0; j < dims.Count; j++)
                    result[j] = dims[j].IsConstraint
                        ? ("", null)
                        : (variables[j], WithSketchVariable<double?>(feature, variables[j], v =>
                        {
                            try
                            {
                                var value = v.value;
                                return double.IsFinite(value) ? value : (double?)null;
                            }
                            catch
                            {
                                return null;
                            }
                        }));
                return result;
            }
            finally
            {
                // Released in reverse order of acquisition, also when an exception escapes.
                ReleaseCom(feature);
                ReleaseCom(doc);
                ReleaseCom(part);
            }
        }

        private static T WithSketchVariable<T>(ksFeature feature, string name, Func<ksVariable, T> action)
        {
            // Linear scan matching trimmed names by ordinal comparison; the first match runs the
            // action and ends the search.
            var vars = ComHelper.As<ksVariableCollection>(feature.VariableCollection)
                ?? throw new InvalidOperationException("У узла эскиза нет коллекции переменных.");
            try
            {
                for (int count = vars.GetCount(), i = 0; i < count; i++)
                {
                    var v = ComHelper.As<ksVariable>(vars.GetByIndex(i));
                    if (v == null) continue;
                    try
                    {
                        // Each variable is released after its check, including the matched one
                        // once action returns, so action must not keep v.
                        if (string.Equals((ComHelper.SafeStr(() => v.name) ?? "").Trim(), name, StringComparison.Ordinal))
                            return action(v);
                    }
                    finally { ReleaseCom(v); }
                }
            }
            finally { ReleaseCom(vars); }
            // Reached only when no variable in the collection has the name.
            throw new InvalidOperationException("Переменной размера «" + name + "» у узла эскиза нет.");
        }
    }
}
