// Заглушка интероп-сборки Kompas6Constants3D: только перечисления и значения, которые вызывает src.
// Значения написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants3D;

/// <summary>Тип трёхмерного объекта.</summary>
public enum Obj3dType
{
    o3d_unknown = 0,
    o3d_face = 1,
    o3d_edge = 2,
    o3d_vertex = 3,
}
