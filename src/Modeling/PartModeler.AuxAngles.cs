/*
 * Opens a sketch on a plane set at an angle to a base plane, with all COM work queued through the
 * dispatcher, and resolves the axis that plane turns about. AxisEntity turns an AuxPlaneAxis into
 * a COM entity, either a default part axis or a straight edge picked by index, and hands that
 * entity to its caller to release.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Kompas6API5;
using Kompas6Constants3D;
using Kompas.Mcp.Core.Interop;

namespace Kompas.Mcp.Core.Modeling;

public sealed partial class PartModeler
{
    /// <summary>Плоскость под углом к базовой плоскости вокруг оси детали или прямого ребра и эскиз на ней.
    /// Строится на STA.</summary>
    public Task<AuxPlaneSketch> OpenSketchOnAnglePlaneAsync(
        BasePlane basePlane, ParameterInput angle, AuxPlaneAxis axis, string? name = null,
        CancellationToken ct = default, FeatureLinkReport? report = null) =>
        _dispatcher.InvokeAsync(
            () => CreateSketchOnAngledPlane(axis, basePlane, angle, name, report), ct);

    /// <summary>Ось плоскости под углом: базовая ось детали или прямолинейное ребро по индексу.</summary>
    private static ksEntity AxisEntity(ksPart part, AuxPlaneAxis axis)
    {
        // Any kind other than Edge maps to a default axis, and kinds other than X and Y fall
        // through to OZ.
        if (axis.Kind != AuxAxisKind.Edge)
        {
            var type = axis.Kind switch
            {
                AuxAxisKind.X => Obj3dType.o3d_axisOX,
                AuxAxisKind.Y => Obj3dType.o3d_axisOY,
                _ => Obj3dType.o3d_axisOZ,
            };
            return ComHelper.As<ksEntity>(part.GetDefaultEntity((short)type))
                ?? throw new InvalidOperationException($"Не удалось получить базовую ось {axis.Kind}.");
        }

        var entity = SelectEdgeByIndex(part, axis.EdgeIndex);
        ksEdgeDefinition? edge = null;
        try
        {
            edge = ComHelper.As<ksEdgeDefinition>(entity.GetDefinition());
            // A null definition counts as not straight, so a curved edge never becomes the axis.
            if (edge == null || !edge.IsStraight())
                throw new ArgumentException(
                    $"Ребро [{axis.EdgeIndex}] не прямолинейное — осью плоскости под углом служит только прямое ребро " +
                    $"(type=line в list_edges).",
                    "planeAxis");
        }
        catch
        {
            // The edge entity is released only on failure. On success it is returned, and the
            // caller must release it.
            ComHelper.Release(entity);
            throw;
        }
        finally
        {
            ComHelper.Release(edge);
        }
        return entity;
    }
}
