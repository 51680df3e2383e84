// Заглушка интероп-сборки Kompas6Constants, часть построения детали и 2D-рисунка (src/Modeling/PartModeler*).
// Значения — свои числа, написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants;

/// <summary>Какую структуру параметров отдаёт <c>KompasObject.GetParamStruct</c>.</summary>
public enum StructType2DEnum
{
    ko_DocumentParam = 1,
    ko_PlacementParam = 2,
    ko_TextParam = 3,
    ko_TextItemParam = 4,
    ko_TextLineParam = 5,
    ko_EllipseParam = 6,
    ko_RegularPolygonParam = 7,
}

/// <summary>Тип графического документа при создании через API5.</summary>
public enum DocType
{
    /// <summary>Фрагмент.</summary>
    lt_DocFragment = 3,
}

/// <summary>
/// Тип ограничения (связи) объекта эскиза. src передаёт и числа без имени: 14 — радиус дуги между
/// скруглениями, 15 — касание кривых, 16 — симметрия точек относительно оси, 18 — фиксация направления
/// отрезка у скругления; их номера здесь не заняты.
/// </summary>
public enum ksConstraintTypeEnum
{
    /// <summary>Фиксированная точка.</summary>
    ksCFixedPoint = 1,

    /// <summary>Точка на кривой.</summary>
    ksCPointOnCurve = 2,

    /// <summary>Горизонтальность.</summary>
    ksCHorizontal = 3,

    /// <summary>Вертикальность.</summary>
    ksCVertical = 4,

    /// <summary>Точки на одной горизонтали.</summary>
    ksCHorizontalPoints = 5,

    /// <summary>Точки на одной вертикали.</summary>
    ksCVerticalPoints = 6,

    /// <summary>Совпадение точек.</summary>
    ksCMergePoints = 7,

    /// <summary>Перпендикулярность.</summary>
    ksCPerpendicular = 8,

    /// <summary>Касание кривых.</summary>
    ksCTangentToCurve = 9,

    /// <summary>Фиксированный размер.</summary>
    ksCFixedDim = 10,

    /// <summary>Размер с переменной.</summary>
    ksCDimWithVariable = 11,
}
