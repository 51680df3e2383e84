// Заглушка интероп-сборки Kompas6Constants3D, часть правки тел (src/Editing).
// Значения написаны по вызывающему коду, а не по сборке производителя.
namespace Kompas6Constants3D;

/// <summary>Вид булевой операции.</summary>
public enum ksBooleanType
{
    /// <summary>Объединение.</summary>
    TYPE_UNION = 0,

    /// <summary>Вычитание.</summary>
    TYPE_DIFFERENCE = 1,

    /// <summary>Пересечение.</summary>
    TYPE_INTERSECTION = 2,
}

/// <summary>Способ масштабирования тел.</summary>
public enum ksScalingTypeEnum
{
    /// <summary>Один коэффициент на все оси.</summary>
    SCALING_TYPE_BY_SCALE_FACTOR = 0,

    /// <summary>Свой коэффициент по каждой оси.</summary>
    SCALING_TYPE_BY_SCALE_FACTORS = 1,
}
