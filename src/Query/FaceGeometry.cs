/*
 * Samples a face's underlying surface at the middle of its parameter range to get a normal and a
 * center. It then checks the tessellation mesh to find a point that really lies on the face, and
 * reads an axis and radius for cylinder, cone, torus and sphere surfaces. A COM failure gives a
 * partial or default sample rather than an exception. Every COM object that is fetched is released
 * in a finally block.
 */
using System.Runtime.InteropServices;
using Kompas.Mcp.Core.Interop;
using Kompas6API5;
using Kompas6Constants3D;

namespace Kompas.Mcp.Core.Query;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class FaceGeometry
{
    internal readonly record struct Sample
    {
        public (double X, double Y, double Z)? Normal { get; init; }
        public (double X, double Y, double Z)? Center { get; init; }
        public (double X, double Y, double Z)? PointOnFace { get; init; }
        public FaceAxis? Axis { get; init; }
        public double? Radius { get; init; }
    }

    /// <summary>
    /// Returns default, with every member null, when the surface is missing or not a ksSurface, or
    /// when a COMException escapes sampling.
    /// </summary>
    internal static Sample Read(ksFaceDefinition def)
    {
        object? surfObj = null;
        try
        {
            surfObj = def.GetSurface();
            if (surfObj is not ksSurface surf) return default;

            // Takes the midpoint of each parameter range, so U in [0, 10] gives uMid = 5. On a
            // trimmed face this point can fall outside the face, which is why PointOn checks it.
            double uMid = (surf.GetParamUMin() + surf.GetParamUMax()) / 2.0;
            double vMid = (surf.GetParamVMin() + surf.GetParamVMax()) / 2.0;

            (double X, double Y, double Z)? normal = null;
            if (surf.GetNormal(uMid, vMid, out double nx, out double ny, out double nz))
            {
                // When normalOrientation is false the surface normal is negated, so the result
                // follows the face's orientation.
                if (!def.normalOrientation) { nx = -nx; ny = -ny; nz = -nz; }
                normal = (nx, ny, nz);
            }

            (double X, double Y, double Z)? center =
                surf.GetPoint(uMid, vMid, out double cx, out double cy, out double cz) ? (cx, cy, cz) : null;

            var sample = PointOn(def, surf, normal, center);
            var (axis, radius) = ReadAnalytic(surf);
            return sample with { Axis = axis, Radius = radius };
        }
        catch (COMException)
        {
            return default;
        }
        finally { ComHelper.Release(surfObj); }
    }

    /// <summary>
    /// Starts from the normal and center and only adds PointOnFace. It prefers the center if it
    /// lies on the mesh, then the projection of the largest facet's centroid, then that centroid
    /// itself. Any failure to get or read the tessellation returns the sample without PointOnFace.
    /// </summary>
    private static Sample PointOn(ksFaceDefinition def, ksSurface surf,
        (double X, double Y, double Z)? normal, (double X, double Y, double Z)? center)
    {
        var partial = new Sample { Normal = normal, Center = center };
        object? tessObj = null;
        try
        {
            tessObj = def.GetTessellation();
            if (tessObj is not ksTessellation tess) return partial;
            // The tessellation is refreshed before its points are read, and a failed refresh ends
            // the search.
            try { tess.refresh(); } catch (COMException) { return partial; }

            if (!FaceTessellation.TryReadPoints(tess, out var points, out var triangles)) return partial;

            if (center is { } c && FaceMesh.OnMesh(points, triangles, c))
                return partial with { PointOnFace = c };

            if (FaceMesh.LargestFacetCentroid(points, triangles) is not { } fc) return partial;

            // ksSurface.GetPoint(u,v) on a COM cone/cylinder can latch onto a stray
            // (u,v), yielding a point off the face; the on-face point is taken from
            // the surface projection of the facet centroid.
            try
            {
                if (surf.NearPointProjection(fc.X, fc.Y, fc.Z, out double pu, out double pv, false)
                    && surf.GetPoint(pu, pv, out double px, out double py, out double pz))
                    return partial with { PointOnFace = (px, py, pz) };
            }
            catch (COMException) { }
            // Used when the projection reports failure or throws.
            return partial with { PointOnFace = fc };
        }
        catch (COMException) { return partial; }
        finally { ComHelper.Release(tessObj); }
    }

    /// <summary>
    /// Checks the surface type in a fixed order: cylinder, cone, torus, sphere. Each test runs only
    /// if the earlier ones were false, and an exception in a test counts as false. Any other
    /// surface type gives (null, null).
    /// </summary>
    private static (FaceAxis? Axis, double? Radius) ReadAnalytic(ksSurface surf)
    {
        object? paramObj = null;
        try
        {
            bool isCyl = false, isCone = false, isTorus = false, isSphere = false;
            try { isCyl = surf.IsCylinder(); } catch { }
            if (!isCyl) try { isCone = surf.IsCone(); } catch { }
            if (!isCyl && !isCone) try { isTorus = surf.IsTorus(); } catch { }
            if (!isCyl && !isCone && !isTorus) try { isSphere = surf.IsSphere(); } catch { }
            if (!isCyl && !isCone && !isTorus && !isSphere) return (null, null);

            paramObj = surf.GetSurfaceParam();
            // Only cylinder and sphere parameters supply a radius, so cones and tori get a null
            // radius even when they have an axis.
            double? radius = paramObj switch
            {
                ksCylinderParam cp => cp.radius,
                ksSphereParam sp => sp.radius,
                _ => null,
            };

            // Spheres have no placement here, so a sphere can have a radius but never an axis.
            object? placement = paramObj switch
            {
                ksCylinderParam cp => cp.GetPlacement(),
                ksConeParam cone => cone.GetPlacement(),
                ksTorusParam tp => tp.GetPlacement(),
                _ => null,
            };

            try
            {
                if (placement is not ksPlacement pl) return (null, radius);
                if (!pl.GetOrigin(out double ox, out double oy, out double oz)) return (null, radius);
                // The placement's OZ vector is used as the axis direction.
                if (!pl.GetVector((short)Obj3dType.o3d_axisOZ, out double ax, out double ay, out double az)) return (null, radius);
                double len = Math.Sqrt(ax * ax + ay * ay + az * az);
                // The vector is normalized, so (0, 0, 2) has length 2 and becomes (0, 0, 1). A
                // zero, tiny or non-finite length drops the axis but keeps the radius.
                if (!double.IsFinite(len) || len <= 1e-9) return (null, radius);
                return (new FaceAxis { Point = (ox, oy, oz), Direction = (ax / len, ay / len, az / len) }, radius);
            }
            finally { ComHelper.Release(placement); }
        }
        catch (COMException) { return (null, null); }
        finally { ComHelper.Release(paramObj); }
    }
}
