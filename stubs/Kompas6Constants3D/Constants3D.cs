// Заглушка интероп-сборки Kompas6Constants3D: только перечисления и значения, которые вызывает src.
// Значения написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants3D;

/// <summary>Тип трёхмерного объекта.</summary>
public enum Obj3dType
{
    o3d_face = 1,
    o3d_edge = 2,
    o3d_vertex = 3,
    o3d_planeXOY = 4,
    o3d_planeXOZ = 5,
    o3d_planeYOZ = 6,
    o3d_axisOX = 71,
    o3d_axisOY = 72,
    o3d_axisOZ = 73,
    o3d_pointCS = 7,
    o3d_planeOffset = 8,
    o3d_planeAngle = 9,
    o3d_plane3Points = 10,
    o3d_sketch = 20,
    o3d_bossExtrusion = 25,
    o3d_cutExtrusion = 26,
    o3d_bossRotated = 27,
    o3d_cutRotated = 28,
    o3d_bossEvolution = 29,
    o3d_cutEvolution = 30,
    o3d_bossLoft = 31,
    o3d_cutLoft = 32,
    o3d_fillet = 34,
    o3d_chamfer = 35,
    o3d_shellOperation = 36,
    o3d_ribOperation = 37,
    o3d_incline = 38,
    o3d_meshCopy = 40,
    o3d_circularCopy = 41,
    o3d_mirrorOperation = 42,
    o3d_mirrorAllOperation = 43,
    o3d_primitiveBlock = 301,
    o3d_primitiveCylinder = 302,
    o3d_primitiveSphere = 303,
    o3d_primitiveCone = 304,
    o3d_importedBody = 900,
}
