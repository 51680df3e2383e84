/*
 * Builds a plane through three existing model vertices and opens a sketch on it, running inside
 * the dispatcher. PickVertex snaps each requested point to the nearest vertex, and the plane is
 * then defined from those vertices and created. SketchOnOwnedPlane opens the sketch and, if that
 * fails, removes the plane again through TryDeleteFromTree. ReadSketchFrame reads the new sketch's
 * origin and normal for the result, returning null rather than failing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;
using Kompas.Mcp.Core.Interop;

namespace Kompas.Mcp.Core.Modeling;

public sealed partial class PartModeler
{
    /// <summary><c>AddByThreePoints</c>: плоскость через три вершины + эскиз на ней, `Plane3PointsDefinition`.</summary>
    public Task<AuxPlaneSketch> OpenSketchOnThreePointsAsync(
        System.Collections.Generic.IReadOnlyList<Point3d> points, string? name = null, CancellationToken ct = default) =>
        _dispatcher.InvokeAsync(() =>
        {
            // Inputs are checked and the name normalized before any COM object is fetched, so
            // invalid input leaves nothing to release.
            SketchAuxPlane.ValidatePoints(points);
            var sketchName = FeatureName.Normalize(name, nameof(name));

            using var scope = new ComScope();
            var part = scope.Own(GetTopPart());
            ksEntity?[] vertices = { null, null, null };
            ksEntity? plane = null;
            // Set only after the sketch exists; until then the finally below releases the plane on
            // any failure.
            var entityAdopted = false;
            var indexes = new int[3];
            try
            {
                for (var i = 0; i < 3; i++)
                {
                    (vertices[i], indexes[i]) = PickVertex(part, points[i], i);
                    // Two points that snap to the same vertex cannot define a plane, so each new
                    // index is compared with all earlier ones. For example, indexes 4, 9, 4 fail
                    // at i = 2, j = 0.
                    for (var j = 0; j < i; j++)
                    {
                        if (indexes[j] == indexes[i])
                            throw new ArgumentException(
                                $"planePoints: точки [{j}] и [{i}] попали в одну и ту же вершину — нужны три разные.",
                                "planePoints");
                    }
                }

                plane = NewEntity(part, Obj3dType.o3d_plane3Points, null);
                // AddByThreePoints Point1/2/3: задать ДО Create() всех троих.
                Kompas6API5.ksPlane3PointsDefinition? plane3Points = null;
                try
                {
                    plane3Points = ComHelper.As<Kompas6API5.ksPlane3PointsDefinition>(plane.GetDefinition())
                                   ?? throw new InvalidOperationException(
                                       "GetDefinition() плоскости вернул не ksPlane3PointsDefinition.");
                    for (var i = 0; i < 3; i++)
                    {
                        // SetPoint numbers points from 1, hence i + 1. vertices[i] is non-null
                        // here because PickVertex either returns an entity or throws.
                        if (!plane3Points.SetPoint(i + 1, vertices[i]!))
                            throw new InvalidOperationException($"КОМПАС не принял вершину [{i}] точкой плоскости.");
                    }

                    if (!plane.Create())
                        throw new InvalidOperationException("Плоскость через три вершины не построена (Create() = FALSE).");
                }
                finally
                {
                    ComHelper.Release(plane3Points);
                }

                // If sketch creation fails, SketchOnOwnedPlane removes the plane from the tree,
                // and the finally still releases this reference. Once it succeeds, the finally no
                // longer releases the plane.
                var sketch = SketchOnOwnedPlane(part, plane, sketchName!);
                entityAdopted = true;
                return new AuxPlaneSketch(sketch, ReadSketchFrame(_sketches[sketch].Entity));
            }
            finally
            {
                if (!entityAdopted) ComHelper.Release(plane);
                foreach (var o in vertices) ComHelper.Release(o);
            }
        }, ct);

    /// <summary>Эскиз на плоскости, построенной под текущий вызов; при сбое плоскость удаляется из дерева.</summary>
    private string SketchOnOwnedPlane(ksPart part, ksEntity planeEntity, string sketchName, SketchPlane? plane = null)
    {
        try
        {
            return CreateSketchOn(part, planeEntity, sketchName, planeEntity, plane);
        }
        catch (Exception ex)
        {
            // If the plane was deleted, the original exception is rethrown unchanged. Otherwise it
            // is wrapped so the message says the plane stayed in the tree, with the original kept
            // as the inner exception.
            if (TryDeleteFromTree(planeEntity))
                throw;
            throw new InvalidOperationException(
                ex.Message + " Плоскость, построенная под этот эскиз, осталась в дереве: удалить её не удалось " +
                "(DeleteObject = FALSE) — снесите её feature_delete по индексу из describe_model(sections=tree).",
                ex);
        }
    }

    /// <summary>Удалить объект из дерева и перестроить документ; <c>false</c> — удалить не удалось.</summary>
    private bool TryDeleteFromTree(ksEntity entity)
    {
        ksDocument3D? document = null;
        try
        {
            document = ActiveDoc3D();
            var deleted = document.DeleteObject(entity);
            // The document is rebuilt even when DeleteObject returned false; only DeleteObject's
            // result decides the return value.
            document.RebuildDocument();
            return deleted;
        }
        catch
        {
            return false;
        }
        finally
        {
            ComHelper.Release(document);
        }
    }

    /// <summary>Вершина модели, ближайшая к точке, и её индекс. Допуск — 0.1 мм: дальше — отказ,
    /// который называет ближайшую вершину и расстояние до неё.</summary>
    private static (ksEntity Entity, int Index) PickVertex(ksPart part, Point3d point, int position)
    {
        const double tolerance = 0.1;
        var collection = ComHelper.As<ksEntityCollection>(part.EntityCollection((short)Obj3dType.o3d_vertex))
                         ?? throw new InvalidOperationException("Не удалось получить коллекцию вершин модели.");
        try
        {
            var count = collection.GetCount();
            if (count == 0)
                throw new InvalidOperationException(
                    "У модели нет вершин — плоскость через три вершины строить не по чему.");

            var best = -1;
            var bestDistance = double.MaxValue;
            var bestPoint = default(Point3d);
            // Linear scan over every vertex, keeping the nearest; the strict < keeps the lowest
            // index on ties. With distances 0.3, 0.05, 0.05, vertex 1 wins.
            for (var i = 0; i < count; i++)
            {
                object? raw = null;
                ksVertexDefinition? vertex = null;
                try
                {
                    raw = collection.GetByIndex(i);
                    if (raw is not ksEntity entity) continue;
                    vertex = ComHelper.As<ksVertexDefinition>(entity.GetDefinition());
                    if (vertex == null || !vertex.GetPoint(out var vx, out var vy, out var vz)) continue;

                    var distance = SketchAuxPlane.Distance(point, new Point3d(vx, vy, vz));
                    if (distance < bestDistance) (best, bestDistance, bestPoint) = (i, distance, new Point3d(vx, vy, vz));
                }
                finally
                {
                    ComHelper.Release(vertex);
                    // Each item fetched in the loop is released at the end of its iteration, so
                    // the winner is fetched again by index after the scan.
                    ComHelper.Release(raw);
                }
            }

            if (best < 0)
                throw new InvalidOperationException("Ни одна вершина модели не отдала координаты.");
            // A nearest vertex 0.12 from the point exceeds the 0.1 tolerance and is rejected, with
            // its coordinates and distance given in the message.
            if (bestDistance > tolerance)
                throw new ArgumentException(
                    $"planePoints[{position}] {SketchAuxPlane.Format(point)}: вершины модели в пределах {tolerance} мм нет. " +
                    $"Ближайшая — {SketchAuxPlane.Format(bestPoint)}, в {SketchAuxPlane.Format(bestDistance)} мм. " +
                    $"Точки — это ВЕРШИНЫ (концы рёбер из list_edges).",
                    "planePoints");

            var picked = ComHelper.As<ksEntity>(collection.GetByIndex(best))
                         ?? throw new InvalidOperationException($"Вершина [{best}] не приводится к ksEntity.");
            return (picked, best);
        }
        finally
        {
            ComHelper.Release(collection);
        }
    }

    /// <summary>Начало и нормаль эскиза в осях детали через API7 <c>ISketch.GetPoint3D</c>;
    /// <c>null</c>, если КОМПАС их не отдал.</summary>
    private SketchFrame? ReadSketchFrame(ksEntity sketchEntity)
    {
        object? sketch = null;
        try
        {
            // The API5 sketch entity is converted to an API7 object, and anything that is not
            // ISketch yields no frame.
            sketch = _session.Kompas.TransferInterface(sketchEntity, 2, 0);
            if (sketch is not KompasAPI7.ISketch sketch7) return null;

            // Sketch coordinates (0,0), (1,0) and (0,1) are mapped into part space. The first
            // gives the origin, and the other two give points along the sketch axes, from which
            // SketchNormal derives the normal.
            if (!sketch7.GetPoint3D(0d, 0d, out var ox, out var oy, out var oz)) return null;
            if (!sketch7.GetPoint3D(1d, 0d, out var ux, out var uy, out var uz)) return null;
            if (!sketch7.GetPoint3D(0d, 1d, out var vx, out var vy, out var vz)) return null;

            var origin = new Point3d(ox, oy, oz);
            return new SketchFrame(origin,
                SketchAuxPlane.SketchNormal(origin, new Point3d(ux, uy, uz), new Point3d(vx, vy, vz)));
        }
        catch
        {
            // The frame is optional in the result, so any failure while reading it becomes null
            // rather than failing the whole operation.
            return null;
        }
        finally
        {
            ComHelper.Release(sketch);
        }
    }
}
