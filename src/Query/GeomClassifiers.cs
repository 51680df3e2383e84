/*
 * Classifies a face or edge by asking its definition a fixed sequence of shape predicates, and the
 * first true answer decides the type. Any predicate that throws is swallowed and treated as false,
 * so the check falls through to the next one.
 */
using Kompas6API5;

namespace Kompas.Mcp.Core.Query;

/// <summary>Тип грани и ребра по ksFaceDefinition/ksEdgeDefinition. Проверка, бросившая исключение, пропускается;
/// нераспознанная геометрия — «other».</summary>
internal static class GeomClassifiers
{
    internal static string FaceType(ksFaceDefinition d)
    {
        // The order is significant: a definition that reports both planar and NURBS is returned as
        // "plane".
        try { if (d.IsPlanar()) return "plane"; } catch { }
        try { if (d.IsCylinder()) return "cylinder"; } catch { }
        try { if (d.IsCone()) return "cone"; } catch { }
        try { if (d.IsSphere()) return "sphere"; } catch { }
        try { if (d.IsTorus()) return "torus"; } catch { }
        try { if (d.IsNurbsSurface()) return "nurbs"; } catch { }
        return "other";
    }

    internal static string EdgeType(ksEdgeDefinition d)
    {
        // The same first-match rule applies here: a definition reporting both circle and arc gets
        // "circle".
        try { if (d.IsLineSeg()) return "line"; } catch { }
        try { if (d.IsCircle()) return "circle"; } catch { }
        try { if (d.IsArc()) return "arc"; } catch { }
        try { if (d.IsEllipseArc()) return "ellipse_arc"; } catch { }
        try { if (d.IsEllipse()) return "ellipse"; } catch { }
        try { if (d.IsNurbs()) return "nurbs"; } catch { }
        return "other";
    }
}
