// Заглушка интероп-сборки Kompas6Constants3D, часть цвета и отделки (src/Appearance).
// Значения написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants3D;

/// <summary>Вид карты текстуры.</summary>
public enum ksTextureTypeEnum
{
    /// <summary>Рисунок.</summary>
    ksTextureMap = 0,

    /// <summary>Рельеф.</summary>
    ksTextureRelief = 1,

    /// <summary>Вырез.</summary>
    ksTextureCutout = 2,
}

/// <summary>Откуда цвет объекта; src приводит к нему числа: 0 — свой, 1 — от владельца, 2 — от источника.</summary>
public enum ksUseColorEnum
{
}

/// <summary>Тип трёхмерного объекта API5; номера — те же, что у <see cref="Obj3dType"/>.</summary>
public enum ksObj3dTypeEnum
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
    o3d_planePerpendicular = 11,
    o3d_axis2Planes = 74,
    o3d_axis2Points = 75,
    o3d_axisConeFace = 76,
    o3d_axisEdge = 77,
    ko_E_BLOCK = 301,
    ko_E_CYLINDER = 302,
    ko_E_SPHERE = 303,
    ko_E_CONE = 304,
}

/// <summary>Какой компонент документа взять.</summary>
public enum Part_Type
{
    /// <summary>Вершинный компонент.</summary>
    pTop_Part = -1,
}
