using System.Runtime.InteropServices;
using Kompas.Mcp.Core.Interop;
using Kompas6API5;
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Modeling;

public sealed partial class PartModeler
{
    /// <summary>Выбранное ребро и его подпись для сообщений: «[3]» или «[0] (10, 0, 5)».</summary>
    private sealed record PickedEdge(ksEntity Entity, string Label);

    /// <summary>
    /// Поиск ребра детали по точке на нём: перебираются все рёбра (номера — как в list_edges), у каждого
    /// по его кривой ищется ближайшая к точке точка. Ребро выбирается, если оно ближе
    /// <see cref="Tolerance"/> и второго ребра на том же расстоянии нет; иначе ответ называет ближайшее.
    /// </summary>
    internal static class EdgePicker
    {
        /// <summary>Допуск попадания точки на ребро, мм.</summary>
        public const double Tolerance = 0.1;

        /// <summary>Расстояния, отличающиеся меньше этого, считаются равными (точка на стыке рёбер), мм.</summary>
        public const double Tie = 1e-6;

        /// <summary>Сколько равных шагов по параметру кривой перебирается до уточнения.</summary>
        private const int Samples = 64;

        /// <summary>Сколько шагов золотого сечения уточняют ближайшую точку.</summary>
        private const int Refinements = 60;

        /// <summary>
        /// Итог поиска. <see cref="Entity"/> — найденное ребро (им владеет вызывающий) или <c>null</c>;
        /// <see cref="NearestIndex"/> — номер ближайшего ребра (−1 — рёбер нет);
        /// <see cref="RivalIndex"/> — второе ребро на том же расстоянии; <see cref="NearestDistance"/> — мм.
        /// </summary>
        public sealed record Result(ksEntity? Entity, int NearestIndex, int? RivalIndex, double NearestDistance);

        /// <summary>Ребро детали в точке (<paramref name="x"/>, <paramref name="y"/>, <paramref name="z"/>).</summary>
        public static Result Pick(ksPart part, double x, double y, double z)
        {
            var edges = ComHelper.As<ksEntityCollection>(part.EntityCollection((short)Obj3dType.o3d_edge))
                        ?? throw new InvalidOperationException("Не удалось получить коллекцию рёбер.");
            try
            {
                var target = new Point3d(x, y, z);
                var best = -1;
                int? rival = null;
                var bestDistance = double.PositiveInfinity;
                var count = edges.GetCount();
                for (var i = 0; i < count; i++)
                {
                    // Edges whose curve cannot be read are skipped rather than failing the search.
                    if (EdgeDistance(edges, i, target) is not { } distance) continue;
                    if (distance < bestDistance - Tie)
                        (best, bestDistance, rival) = (i, distance, null);
                    else if (Math.Abs(distance - bestDistance) <= Tie)
                        rival ??= i;
                }

                if (best < 0) return new Result(null, -1, null, double.PositiveInfinity);
                // A point equally near two edges cannot choose between them, even within tolerance.
                if (bestDistance > Tolerance || rival is not null) return new Result(null, best, rival, bestDistance);
                // The winner is fetched again by index: the wrappers inside the loop were released.
                var entity = ComHelper.As<ksEntity>(edges.GetByIndex(best))
                             ?? throw new InvalidOperationException($"Ребро [{best}] не приводится к ksEntity.");
                return new Result(entity, best, null, bestDistance);
            }
            finally
            {
                ComHelper.Release(edges);
            }
        }

        /// <summary>Расстояние от точки до ребра <paramref name="index"/>; <c>null</c> — кривая ребра не читается.</summary>
        private static double? EdgeDistance(ksEntityCollection edges, int index, Point3d target)
        {
            object? raw = null, definition = null, curveRaw = null;
            try
            {
                raw = edges.GetByIndex(index);
                if (raw is not ksEntity entity) return null;
                definition = entity.GetDefinition();
                if (definition is not ksEdgeDefinition edge) return null;
                curveRaw = edge.GetCurve3D();
                if (curveRaw is not ksCurve3D curve) return null;
                var distance = ClosestDistance(
                    t => curve.GetPoint(t, out var px, out var py, out var pz) ? new Point3d(px, py, pz) : null,
                    curve.GetParamMin(), curve.GetParamMax(), target);
                return double.IsFinite(distance) ? distance : null;
            }
            catch (COMException)
            {
                return null;
            }
            finally
            {
                ComHelper.Release(curveRaw);
                ComHelper.Release(definition);
                ComHelper.Release(raw);
            }
        }

        /// <summary>
        /// Наименьшее расстояние от <paramref name="target"/> до кривой <paramref name="at"/> на отрезке
        /// параметра [<paramref name="min"/>; <paramref name="max"/>]: равный перебор, затем золотое
        /// сечение вокруг лучшего шага. Кривая не отдала ни одной точки — бесконечность.
        /// </summary>
        internal static double ClosestDistance(Func<double, Point3d?> at, double min, double max, Point3d target)
        {
            double Distance(double t) =>
                at(t) is { } p ? SketchAuxPlane.Distance(p, target) : double.PositiveInfinity;

            if (!double.IsFinite(min) || !double.IsFinite(max) || max < min) return double.PositiveInfinity;
            var step = (max - min) / Samples;
            var bestT = min;
            var best = double.PositiveInfinity;
            for (var k = 0; k <= Samples; k++)
            {
                var t = min + k * step;
                var d = Distance(t);
                if (d < best) (best, bestT) = (d, t);
            }
            if (!double.IsFinite(best) || step == 0) return best;

            // The nearest point lies within one step of the best sample; the golden-section search
            // narrows that bracket without leaving the parameter range.
            var lo = Math.Max(min, bestT - step);
            var hi = Math.Min(max, bestT + step);
            var ratio = (Math.Sqrt(5) - 1) / 2;
            var a = hi - ratio * (hi - lo);
            var b = lo + ratio * (hi - lo);
            var da = Distance(a);
            var db = Distance(b);
            for (var i = 0; i < Refinements; i++)
            {
                if (da <= db)
                {
                    (hi, b, db) = (b, a, da);
                    a = hi - ratio * (hi - lo);
                    da = Distance(a);
                }
                else
                {
                    (lo, a, da) = (a, b, db);
                    b = lo + ratio * (hi - lo);
                    db = Distance(b);
                }
            }
            return Math.Min(best, Math.Min(da, db));
        }
    }
}
